/*
 * Frame type for reading holding registers. It has static helpers that work out the register span
 * covering a set of registers and encode a start and length as request data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fenmelin.Modbus
{
    class ReadHoldingRegisters : ModbusFrame
    {
        public static int getLength(List<ModbusRegister> registersToRead)
        {
            var start = registersToRead.Select(s => s.StartRegister).Min();
            // The span runs from the lowest start to the highest end. For example, registers at 10
            // with length 2 and at 14 with length 1 give 15 - 10 = 5.
            var length = registersToRead.Select(s => s.StartRegister + s.Length).Max() - start;

            return length;
        }

        public ReadHoldingRegisters() { }
        private static byte[] getData(int start, int length)
        {
            byte[] buffer = new byte[4];
            // On a little-endian host, reversing puts each value high byte first, filling bytes 0
            // to 1 with the start and bytes 2 to 3 with the length.
            Array.Copy(BitConverter.GetBytes((ushort)start).Reverse().ToArray(), buffer, 2);
            Array.Copy(BitConverter.GetBytes((ushort)length).Reverse().ToArray(), 0, buffer, 2, 2);
            return buffer;
        }
    }
}
