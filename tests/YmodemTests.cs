/*
 * Runs YMODEM uploads through ports and a receiver script named by environment variables. It
 * checks a byte-for-byte upload with progress, the status codes for a missing file, a missing port
 * and a silent device, and that writeMsg reaches the far end. It reuses Env from the Modbus client
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Fenmelin.YMODEM;
using Xunit;
using static Fenmelin.Tests.ModbusClientTests;

namespace Fenmelin.Tests
{
    // These run against the stand-ins that stubs/standins.sh starts (see README.md).
    public class YmodemTests
    {
        /// <summary>
        /// Sums every reported step. Interlocked keeps the total correct if reports arrive on
        /// another thread.
        /// </summary>
        private class CountingProgress : IProgress<int>
        {
            public int Total;
            public void Report(int value) { Interlocked.Add(ref Total, value); }
        }

        /// <summary>
        /// Seeding Random with size gives the same file content each time for the same size.
        /// </summary>
        private static string TempFile(int size)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public async Task UploadsAFileByteForByteWithProgress()
        {
            string source = TempFile(3000);
            string received = Directory.CreateDirectory(source + ".received").FullName;
            string port = Path.Combine(received, "port");
            // The script receives the port path and the output directory. The test polls until the
            // port file appears before connecting.
            using (var receiver = Process.Start(Path.Combine(Env("FENMELIN_STUBS"), "ymodem_receiver.sh"), port + " " + received))
            {
                while (!File.Exists(port))
                    Thread.Sleep(50);

                var progress = new CountingProgress();
                var client = new yModemClient(progress, 1);
                Assert.Equal(yModemClient.statusCodes.GOOD, client.Connect(port, 115200, 15000));
                Assert.Equal(yModemClient.statusCodes.GOOD, client.setupCodeFile(source));
                Assert.Equal(yModemClient.statusCodes.GOOD, await client.YmodemSendFile());
                Assert.Equal(yModemClient.statusCodes.GOOD, client.Disconnect());

                Assert.True(receiver.WaitForExit(10000));
                // The receiver writes the file under its original name.
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(received, Path.GetFileName(source))));
                // 3000 bytes must produce a total of at least 3 in progress reports.
                Assert.True(progress.Total >= 3, "progress reported " + progress.Total);
            }
        }

        [Fact]
        public async Task ReportsMissingFileMissingPortAndSilentDevice()
        {
            var client = new yModemClient();
            // A missing file gives FILE_ERR, and a missing device gives PORT_ERR.
            Assert.Equal(yModemClient.statusCodes.FILE_ERR, client.setupCodeFile("/nonexistent/firmware.bin"));
            Assert.Equal(yModemClient.statusCodes.PORT_ERR, client.Connect("/dev/ttyMissing", 115200, 300));

            Assert.Equal(yModemClient.statusCodes.GOOD, client.Connect(Env("FENMELIN_SILENT_PORT"), 115200, 300));
            string held = TempFile(100);
            // Setup still succeeds while another read handle holds the file open.
            using (File.OpenRead(held))
                Assert.Equal(yModemClient.statusCodes.GOOD, client.setupCodeFile(held));
            // The silent port never answers, so the send ends with TIMEOUT.
            Assert.Equal(yModemClient.statusCodes.TIMEOUT, await client.YmodemSendFile());
            client.Disconnect();
        }

        [Fact]
        public void WriteMsgReachesTheOtherEnd()
        {
            using (var peer = new System.IO.Ports.SerialPort(Env("FENMELIN_SILENT_PEER")) { ReadTimeout = 1000 })
            {
                peer.Open();
                peer.DiscardInBuffer();
                var client = new yModemClient();
                Assert.Equal(yModemClient.statusCodes.GOOD, client.Connect(Env("FENMELIN_SILENT_PORT"), 115200, 1000));
                // The peer reads one byte at a time until it has all 9 characters of "debug on\r".
                Assert.Equal(yModemClient.statusCodes.GOOD, client.writeMsg("debug on\r"));
                client.Disconnect();

                var text = "";
                while (text.Length < 9)
                    text += (char)peer.ReadByte();
                Assert.Equal("debug on\r", text);
            }
        }
    }
}
