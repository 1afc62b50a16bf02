/*
 * Builds a write-multiple-registers (0x10) frame. Its data is the start register high byte first,
 * the register count, the byte count, then the value bytes.
 */
using System;
using System.Linq;
using System.Text;

namespace Fenmelin.Modbus
{
    class WriteHoldingRegister : ModbusFrame
    {
        public WriteHoldingRegister(int transactionId, int start, byte[] data) :
            base(transactionId, FunctionCode.WriteMultipleRegisters, getData((ushort)start, data)) { }


        private static byte[] getData(ushort start, byte[] value)
        {
            byte[] buffer = new byte[value.Length + 5];

            byte[] startBytes = BitConverter.GetBytes(start);
            Array.Reverse(startBytes);
            Array.Copy(startBytes, buffer, 2);

            buffer[2] = 0;
            // For example, four value bytes give a 9-byte buffer: two start bytes, 0 and 2 as the
            // register count, 4 as the byte count, then the four value bytes.
            buffer[3] = (byte)(value.Length / 2);
            buffer[4] = (byte)(value.Length);
            Array.Copy(value, 0, buffer, 5, value.Length);

            return buffer;
        }
    }
}
