/*
 * Checks that ModbusFrame builds RTU bytes with a trailing CRC and rejects corrupted or cut-short
 * replies. It also checks that TCP bytes carry a big-endian header that the parser reads back,
 * including the start register and count taken from the data.
 */
using System.Linq;
using Fenmelin.Modbus;
using Xunit;

namespace Fenmelin.Tests
{
    public class ModbusFrameTests
    {
        [Fact]
        public void RtuFramesCarryTheModbusCrcAndRepliesAreChecked()
        {
            var request = new ModbusFrame(1, FunctionCode.ReadHoldingRegisters, new byte[] { 0, 0, 0, 2 });
            // Unit 1, function 3, start 0, count 2, then two CRC bytes.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x02, 0xC4, 0x0B }, request.GetRtuBytes());

            byte[] reply = new ModbusFrame(1, FunctionCode.ReadHoldingRegisters, new byte[] { 4, 0x00, 0x0A, 0x00, 0x0B }).GetRtuBytes();
            // The parsed Data holds only the payload, without the unit, function or CRC bytes.
            var parsed = ModbusFrame.RtuParseByteArray(reply, reply.Length);
            Assert.Equal(FunctionCode.ReadHoldingRegisters, parsed.FunctionCode);
            Assert.Equal(new byte[] { 4, 0x00, 0x0A, 0x00, 0x0B }, parsed.Data);

            // Flipping a CRC byte makes the CRC check fail, which is reported as ReadError.
            reply[reply.Length - 1] ^= 0xFF;
            Assert.Equal(FunctionCode.ReadError, ModbusFrame.RtuParseByteArray(reply, reply.Length).FunctionCode);
            // The reply is 9 bytes: unit, function, five data bytes and CRC. Cut to 7 bytes it
            // reads as ReadError; cut to 5 it reads as Timeout.
            Assert.Equal(FunctionCode.ReadError, ModbusFrame.RtuParseByteArray(reply, 7).FunctionCode);
            Assert.Equal(FunctionCode.Timeout, ModbusFrame.RtuParseByteArray(reply, 5).FunctionCode);
        }

        [Fact]
        public void TcpFramesLayOutABigEndianHeaderThatTheServerFormReadsBack()
        {
            var frame = new ModbusFrame(0x1234, FunctionCode.WriteMultipleRegisters, new byte[] { 0x00, 0x10, 0x00, 0x02 });
            byte[] bytes = frame.GetBytes();
            // Transaction 0x1234, protocol 0, length 6 (unit, function and four data bytes), unit
            // 01, then the function and data.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10, 0x00, 0x10, 0x00, 0x02 }, bytes);
            Assert.Equal(bytes, frame.GetTcpBytes());

            var parsed = ModbusFrame.ParseByteArray(bytes, bytes.Length);
            Assert.Equal(0x1234, parsed.TransactionIdentifer);
            Assert.Equal(FunctionCode.WriteMultipleRegisters, parsed.FunctionCode);
            // The start register and count come from the data bytes 0x0010 and 0x0002.
            Assert.Equal(0x10, parsed.StartRegister);
            Assert.Equal(2, parsed.RegisterCount);
            Assert.Equal(new byte[] { 0x00, 0x10, 0x00, 0x02 }, parsed.Data);

            // Seven bytes, the header alone, give null.
            Assert.Null(ModbusFrame.TcpParseByteArray(bytes, 7, true));
            // This byte makes the protocol identifier 1, and the frame is then refused.
            bytes[3] = 1;
            Assert.Null(ModbusFrame.TcpParseByteArray(bytes, bytes.Length, false));
        }
    }
}
