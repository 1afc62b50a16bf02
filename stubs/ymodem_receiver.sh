#!/usr/bin/env bash
# Stand-in for a device's YMODEM receiver: Debian's lrzsz `rb` behind a socat pty. The library
# opens PORT (a link that socat makes); rb writes the one file it receives into DIR and exits.
# wait-slave holds rb back until PORT is opened (socat checks once a second), and rb's start-up
# delay lets the library clear its input before rb's first 'C'. rb repeats its 'C' only about
# every 11 s, so a client that clears its input too late needs a timeout above that. The
# library's process needs modemlines.so preloaded, as stubs/standins.sh does.
# Usage: stubs/ymodem_receiver.sh PORT DIR
set -eu
cd "$2"
exec socat pty,raw,echo=0,link="$1",wait-slave EXEC:"rb --ymodem --delay-startup 3",pty,raw,echo=0
