/*
 * Drives an RTU client against serial ports named by environment variables. It covers connecting,
 * typed reads and writes, raw frames and reply timeouts. One test also reads from the far end of a
 * silent port to check the exact bytes the client sends.
 */
using System;
using System.Linq;
using Fenmelin.Modbus;
using Xunit;

namespace Fenmelin.Tests
{
    // These run against the stand-ins that stubs/standins.sh starts (see README.md).
    public class ModbusClientTests
    {
        /// <summary>
        /// Fails the test with a clear message when the variable is unset, instead of letting a
        /// null port name fail later.
        /// </summary>
        internal static string Env(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            Assert.False(string.IsNullOrEmpty(value), name + " is not set: run the tests through stubs/standins.sh");
            return value;
        }

        /// <summary>
        /// Disconnecting in finally releases the port for the next test even when an assertion
        /// inside use fails.
        /// </summary>
        private static void WithClient(string portVariable, Action<ModbusRTUClient> use)
        {
            var client = new ModbusRTUClient(1, Env(portVariable), 9600, ModbusRTUClient.RtuDataFormat.EightN1);
            Assert.Equal("", client.Connect(1));
            try
            {
                use(client);
            }
            finally
            {
                client.Disconnect();
            }
        }

        [Fact]
        public void ConnectsAndDisconnectsAndReportsAMissingPort()
        {
            var client = new ModbusRTUClient(1, "/dev/ttyMissing", 115200, ModbusRTUClient.RtuDataFormat.EightE1);
            // With 115200 configured, the client reports index 4.
            Assert.Equal(4, client.getBaudRateIndex(null));
            Assert.NotEqual("", client.Connect(1));
            Assert.False(client.IsConnected());
            // Reads on a client that is not connected return null rather than an array.
            Assert.Null(client.ReadRegister<ushort>(6));

            // The same client can be pointed at another port, baud rate and format after a failed
            // connect, then reconnected.
            client.setComport(Env("FENMELIN_MODBUS_PORT"));
            client.setBaudRate(9600);
            client.setDataFormat(ModbusRTUClient.RtuDataFormat.EightN1);
            Assert.Equal("", client.Connect(1));
            Assert.True(client.IsConnected());
            client.Disconnect();
            Assert.False(client.IsConnected());
        }

        [Fact]
        public void ReadsTheValuesTheDeviceHolds()
        {
            WithClient("FENMELIN_MODBUS_PORT", client =>
            {
                // The device holds a float at 0, an int at 2, a uint at 4 and the ushort 1234 at
                // 6.
                Assert.Equal(new[] { 1.5f }, client.ReadRegister<float>(0));
                // After a good read, both the timeout flag and the CRC flag are clear.
                Assert.False(client.ReadTimeout || client.CrcError);
                Assert.Equal(new[] { -2 }, client.ReadRegister<int>(2));
                Assert.Equal(new[] { 0x01020304u }, client.ReadRegister<uint>(4));
                Assert.Equal(new ushort[] { 1234 }, client.ReadRegister<ushort>(6));
                // The raw byte[] form returns D2 04, low byte first, while the wire carries 04 D2,
                // as the SendFrame test below shows.
                Assert.Equal(new byte[] { 0xD2, 0x04 }, client.ReadRegister<byte[]>(6)[0]);
            });
        }

        [Fact]
        public void ReadsDiscreteInputsOnAndOff()
        {
            WithClient("FENMELIN_MODBUS_PORT", client =>
            {
                // Discrete inputs come back as a nullable ushort: input 0 is on and input 1 is
                // off.
                Assert.Equal((ushort?)1, client.ReadDiscreteInput(0));
                Assert.Equal((ushort?)0, client.ReadDiscreteInput(1));
            });
        }

        [Fact]
        public void WrittenValuesReadBack()
        {
            WithClient("FENMELIN_MODBUS_PORT", client =>
            {
                Assert.Equal(1, client.WriteRegister<float>(100, 2.25f));
                // With the extra flag set, a device that replies still yields 1.
                Assert.Equal(1, client.WriteRegister<ushort>(102, 4321, true));
                Assert.Equal(1, client.WriteRegister<uint>(104, 0x0A0B0C0Du));
                Assert.Equal(new[] { 2.25f }, client.ReadRegister<float>(100));
                Assert.Equal(new ushort[] { 4321 }, client.ReadRegister<ushort>(102));
                Assert.Equal(new[] { 0x0A0B0C0Du }, client.ReadRegister<uint>(104));
            });
        }

        [Fact]
        public void SendFrameReturnsTheParsedReply()
        {
            WithClient("FENMELIN_MODBUS_PORT", client =>
            {
                // The request reads one register from address 6. The reply data is a byte count of
                // 2 followed by 04 D2, which is 1234.
                var reply = client.SendFrame(new ModbusFrame(1, FunctionCode.ReadHoldingRegisters, new byte[] { 0, 6, 0, 1 }));
                Assert.Equal(FunctionCode.ReadHoldingRegisters, reply.FunctionCode);
                Assert.Equal(new byte[] { 2, 0x04, 0xD2 }, reply.Data);

                // Read 6..7 and write 108: the reply carries a byte count like a read.
                reply = client.SendFrame(new ModbusFrame(1, FunctionCode.ReadWriteMultipleRegisters, new byte[] { 0, 6, 0, 2, 0, 108, 0, 1, 2, 0, 9 }));
                Assert.Equal(FunctionCode.ReadWriteMultipleRegisters, reply.FunctionCode);
                // Four bytes for registers 6 and 7: 1234, then 0.
                Assert.Equal(new byte[] { 4, 0x04, 0xD2, 0, 0 }, reply.Data);

                // A register the device does not hold: its five-byte exception reply is not dropped.
                Assert.NotNull(client.SendFrame(new ModbusFrame(1, FunctionCode.ReadHoldingRegisters, new byte[] { 0x10, 0, 0, 1 })));
            });
        }

        [Fact]
        public void SendFrameWaitsForTheTimeoutItIsGiven()
        {
            // This port never answers, so every SendFrame here runs until its timeout and returns
            // null.
            WithClient("FENMELIN_SILENT_PORT", client =>
            {
                var request = new ModbusFrame(1, FunctionCode.ReadHoldingRegisters, new byte[] { 0, 0, 0, 1 });
                var watch = System.Diagnostics.Stopwatch.StartNew();
                Assert.Null(client.SendFrame(request));
                var defaultWait = watch.Elapsed;
    
                watch.Restart();
                Assert.Null(client.SendFrame(request, TimeSpan.FromMilliseconds(100)));
                // The 100 ms wait must be under a quarter of the default wait. For example, a
                // default of one second allows up to 250 ms.
                Assert.True(watch.Elapsed.Ticks * 4 < defaultWait.Ticks, watch.Elapsed + " against the default " + defaultWait);
            });
        }

        [Fact]
        public void WriteRegisterSendsAWriteFrameAndTheBootloadFormGivesMinusOneWithoutReply()
        {
            using (var peer = new System.IO.Ports.SerialPort(Env("FENMELIN_SILENT_PEER")) { ReadTimeout = 1000 })
            {
                peer.Open();
                peer.DiscardInBuffer();
                // The peer is the other end of the silent port, so it reads whatever the client
                // writes. The client waits only 200 ms for a reply.
                var client = new ModbusRTUClient(1, Env("FENMELIN_SILENT_PORT"), 9600, ModbusRTUClient.RtuDataFormat.EightN1, TimeSpan.FromMilliseconds(200));
                client.Connect(1);
                // With the flag set, no reply gives -1. Without it, no reply gives 0.
                Assert.Equal(-1, client.WriteRegister<float>(100, 1.5f, true));
                Assert.Equal(0, client.WriteRegister<float>(100, 1.5f));
                client.Disconnect();

                // Each write frame is 13 bytes: seven header bytes, four data bytes and a two-byte
                // CRC. Read may return fewer bytes than asked, so the loop repeats until all 13
                // arrive.
                var sent = new byte[13];
                for (int n = 0; n < sent.Length; )
                    n += peer.Read(sent, n, sent.Length - n);
                // Unit, function 16, start 100, count 2, byte count 4, then 1.5f; the CRC follows.
                Assert.Equal(new byte[] { 1, 0x10, 0, 100, 0, 2, 4, 0x3F, 0xC0, 0, 0 }, sent.Take(11));
            }
        }
    }
}
