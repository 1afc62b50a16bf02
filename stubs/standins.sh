#!/usr/bin/env bash
# Starts the stand-ins that the Modbus and YMODEM jobs need on a machine with no serial port
# and no device, runs the given command beside them, then stops what it started:
# - modemlines.so, built from modemlines.c and preloaded, stands in for a port's modem lines
#   so that Mono's SerialPort opens a pty;
# - a socat pty pair whose device end modbus_device.py serves (the Modbus device);
# - a socat pty pair with nothing answering at its far end (a silent device).
# The command gets FENMELIN_MODBUS_PORT, FENMELIN_SILENT_PORT, FENMELIN_SILENT_PEER (the far
# end of the silent pair) and FENMELIN_STUBS (this folder, for ymodem_receiver.sh).
# Usage: stubs/standins.sh COMMAND [ARGS...]
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
run=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait; rm -rf "$run"' EXIT

gcc -shared -fPIC -o "$run/modemlines.so" "$stubs/modemlines.c" -ldl
for pair in modbus silent; do
    socat pty,raw,echo=0,link="$run/$pair-A" pty,raw,echo=0,link="$run/$pair-B" & pids+=($!)
    until [ -e "$run/$pair-A" ] && [ -e "$run/$pair-B" ]; do sleep 0.1; done
done
/usr/bin/python3 "$stubs/modbus_device.py" "$run/modbus-B" & pids+=($!)
# The device is ready once it holds its end open.
until ls -l /proc/"${pids[-1]}"/fd 2>/dev/null | grep -q "$(readlink "$run/modbus-B")"; do sleep 0.1; done

export FENMELIN_STUBS=$stubs FENMELIN_MODBUS_PORT=$run/modbus-A
export FENMELIN_SILENT_PORT=$run/silent-A FENMELIN_SILENT_PEER=$run/silent-B
LD_PRELOAD=$run/modemlines.so "$@"
