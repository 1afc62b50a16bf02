#!/usr/bin/python3
"""Stand-in for a Modbus RTU device: Debian's pymodbus serving, as unit 1, holding registers
and discrete inputs on the device end of a socat pty pair.

Usage: modbus_device.py PORT [BAUD]
"""
import sys

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartSerialServer
from pymodbus.transaction import ModbusRtuFramer

# What the device holds when it starts, big-endian as registers are:
holding = [
    0x3FC0, 0x0000,  # 0: float 1.5
    0xFFFF, 0xFFFE,  # 2: int -2
    0x0102, 0x0304,  # 4: uint 0x01020304
    1234,            # 6: ushort 1234
]
holding += [0] * (200 - len(holding))  # from 100 on: room for writes
inputs = [1, 0] + [0] * 14             # discrete input 0 on, 1 off

device = ModbusSlaveContext(
    di=ModbusSequentialDataBlock(0, inputs),
    hr=ModbusSequentialDataBlock(0, holding),
    zero_mode=True,
)
StartSerialServer(
    context=ModbusServerContext(slaves=device, single=True),
    framer=ModbusRtuFramer,
    port=sys.argv[1],
    baudrate=int(sys.argv[2]) if len(sys.argv) > 2 else 9600,
)
