using System;
using System.IO.Ports;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Text;

namespace Fenmelin.YMODEM
{
    public class yModemClient
    {
        public enum statusCodes { GOOD, TIMEOUT, NAK, TX_ERR, FILE_ERR, PORT_ERR };
        private const byte ACK = 0x06;          // Acknowledge 
        private const byte NAK = 0x15;          // Negative Acknowledge
        private const byte SOH = 0x01;          // Start Of Header used for YMODEM 128-byte packets 
        private const byte STX = 0x02;          // Start Of Text used for YMODEM 1024-byte packets 
        private const byte EOT = 0x04;          // End of Text
        private const byte CA = 0x18;           // Cancel
        private const byte C = 0x43;            // 'C'
        private const byte ABORT = (byte)'a';   // Abort
        private const int OVERHEAD_BYTES = 5;   // SOH_STX_Packet(1) + CRC16(2) + FrameNumber(1) + FrameNumext(1)
        private SerialPort _client;
        private BinaryReader binReader;
        private string fileName;
        private long fileSize;
        private IProgress<int> progress;
        private int progressIncrement;
        private string binFilePath;
        /// <summary>
        /// Packet 0 uses number 0 and complement 0xFF, and the counters then advance after each
        /// sent packet.
        /// </summary>
        private byte packetNum = 0;                    // current packet number, static value in SOH_STX_packet
        private byte reversePacketNum = 0xFF;          // (static value in SOH_STX_packet) reverse of current Framenumber, checksum check
        /// <summary>
        /// This field is never read here; packets build their own buffers.
        /// </summary>
        byte[] aPacketData = new byte[1024 + OVERHEAD_BYTES + 1];

        public yModemClient()
        {
        }
        public yModemClient(IProgress<int> progress, int progressIncrement)
        {
            this.progress = progress;
            this.progressIncrement = progressIncrement;
        }

        // Initiate the comm port for read/write operations
        public yModemClient.statusCodes Connect(string comPort, int baudRate, int TimeoutMs)
        {
            try
            {
                _client = new SerialPort();
                _client.BaudRate = baudRate;
                _client.ReadTimeout = TimeoutMs;
                _client.WriteTimeout = TimeoutMs;                
                _client.PortName = comPort;
                _client.Open();
            }
            catch (Exception)//catch port errors
            {
                return statusCodes.PORT_ERR;
            }
            return statusCodes.GOOD;
        }

        public yModemClient.statusCodes Disconnect()
        {
            try
            {
                _client.Close();
                //port closed, any further communication over port can not be completed
            }
            catch
            {
                return statusCodes.PORT_ERR;
            }
            return statusCodes.GOOD;
        }

        public yModemClient.statusCodes setupCodeFile(string binFilePath)
        {
            try
            {
                this.binFilePath = binFilePath;
                fileName = Path.GetFileName(binFilePath);
                fileSize = new FileInfo(binFilePath).Length;
                // The stream is owned by binReader and is closed only by YmodemSendFile.
                FileStream binFile = File.Open(binFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                binReader = new BinaryReader(binFile);
            }
            catch
            {
                return statusCodes.FILE_ERR;
            }

            return statusCodes.GOOD;
        }

        // send debug input message to ViDA
        public yModemClient.statusCodes writeMsg(string msg)
        {
            yModemClient.statusCodes status = statusCodes.GOOD;
            if (_client == null || !_client.IsOpen)
                return statusCodes.PORT_ERR;
            try
            {
                byte[] msgData = Encoding.ASCII.GetBytes(msg);
                Write(msgData, 0, msgData.Length);
            }
            catch (IOException)
            {
                status = statusCodes.PORT_ERR;
            }
            catch (Exception)
            {
                // Any non-IO failure, including a write timeout, is reported as TIMEOUT.
                status = statusCodes.TIMEOUT;
            }
                
            return status;
        }

        // Open binary file and send data
        // Source for YMODEM: http://ymodem.sourceforge.net/ymodem.html
        public async Task<statusCodes> YmodemSendFile()
        {
            statusCodes status;
            try
            {
                status = await YmodemSend();
            }
            finally
            {
                // The file is closed whatever the outcome, even when a send throws. setupCodeFile
                // must have succeeded first or binReader is null.
                binReader.Close();
            }
            return status;
        }


        private async Task<statusCodes> YmodemSend()
        {
            byte[] rxBytes = new byte[2];
            byte[] rxByte = new byte[1];
            bool firstResponse = false;
            ushort tries = 0;
            Boolean ack = false;

            updateProgress();
            // Stale input is cleared so an old byte is not taken as the receiver's opening 'C'.
            _client.DiscardInBuffer(); // discard any data stuck in buffer
            statusCodes status = await YmodemReceive(rxByte, new byte[] { C });// Receive C from receiver
            if (status != statusCodes.GOOD) { return status; }     // return if no response from device

            updateProgress(); // callback update for .NET progress
          
            status = YmodemSendInitialPacket(); // send packet0 with filename and filesize
            if (status != statusCodes.GOOD) { return status; }

            // A background loop keeps reporting progress every 300 ms while the receiver handles
            // packet 0, and it ends once firstResponse is set. The task is not awaited.
            Task.Run(() => { 
                while (!firstResponse)
                {
                    System.Threading.Thread.Sleep(300);
                    updateProgress();
                }
                return;
            });
           
          
            status = await YmodemReceive(rxBytes, new byte[] { ACK, C }); // Receive ACK then C from receiver for packet 0
            // This is set before the status check so the progress loop also stops on failure.
            firstResponse = true;
            if (status != statusCodes.GOOD) { return status; } // return if no response from device

            while (binReader.BaseStream.Position != binReader.BaseStream.Length)
                //continue sending packets until end of file
            {
                status = YmodemSendPacket();
                if (status != statusCodes.GOOD) { return status; }

                // Each data packet must get a single ACK before the next one is sent. Any other
                // reply aborts the transfer without a resend.
                status = await YmodemReceive(rxByte, new byte[] { ACK });
                if (status != statusCodes.GOOD)
                {
                    return status;
                }

                updateProgress();

            }
            
            // EOT is sent up to three times. A NAK or timeout counts as a failed try, and one
            // accepted reply ends the loop.
            while (tries < 3)
            {
                sendEOT();// send EOT
                // recieve ack or NAK until C is received
                status = await YmodemReceive(rxByte, new byte[] { ACK, C });

                if (status != statusCodes.GOOD){ tries++; }
                else { ack = true; break;  }
                
            }
            if (!ack) { return status; }

            updateProgress();
            sendFinalPacket();
            status = await YmodemReceive(rxByte, new byte[] { C });
            return status;
        }

        // sends first Packet with filename and length of file
        private statusCodes YmodemSendInitialPacket()
        {
            uint i = 0;
            byte[] FileNameBytes = Encoding.ASCII.GetBytes(fileName); // convert filename to ascii bytes
            byte[] FileSizeBytes = Encoding.ASCII.GetBytes(fileSize.ToString()); // convert file size to ascii bytes
            byte[] packetData = new byte[128 + OVERHEAD_BYTES];

            packetData[i++] = SOH;              // Header
            packetData[i++] = packetNum;
            packetData[i++] = reversePacketNum;

            // Name, zero byte and size must fit the 128 data bytes.
            if (FileNameBytes.Length + 1 + FileSizeBytes.Length > 128)
                return statusCodes.FILE_ERR;

            // Copy filename and length of file into packetData
            Array.Copy(FileNameBytes, 0, packetData, i, FileNameBytes.Length); // copy filename string
            // This advances by the character count of the name; with ASCII encoding that equals
            // the number of bytes copied. The zero byte that follows terminates the name before
            // the size text.
            i += (uint)fileName.Length;
            packetData[i++] = 0x00;
            Array.Copy(FileSizeBytes, 0, packetData, i, FileSizeBytes.Length); // copy filesize string
            i += (uint)FileSizeBytes.Length;

            // Clear remaining bytes
            while (i < packetData.Length-2) 
                packetData[i++] = 0x00;

            // Calculate CRC
            ushort CRC = Cal_CRC16(packetData, 3, i);

            // Attach CRC to end of array
            packetData[i++] = (byte)(CRC >> 8); // CRC byte 1 aka high byte
            packetData[i] = (byte)(CRC & 0xFF); // CRC byte 2 aka low byte

            // Send packet
            try
            {
                Write(packetData, 0, packetData.Length);
                
            }
            catch (Exception)
            {
                return statusCodes.TX_ERR;
            }

            incFrameNums();
            return statusCodes.GOOD;
        }

        private statusCodes YmodemSendPacket()
        {
            uint i = 0;
            ushort CRC;
            byte[] packetData = new byte[1024 + OVERHEAD_BYTES]; // Header(3) + Data(1024) + CRC(2)
            packetData[i++] = STX;              // Header
            packetData[i++] = packetNum;
            packetData[i++] = reversePacketNum;

            // This is cast to int and so assumes the remaining length fits in one.
            int remainingBytes = (int)(binReader.BaseStream.Length - binReader.BaseStream.Position);
            try
            {

                // The last block is still sent as a full 1024-byte packet. For example, 300
                // remaining bytes are followed by 724 bytes of 0xFF padding.
                if (remainingBytes <= 1024)
                {
                    // read raw bits
                    Array.Copy(binReader.ReadBytes(remainingBytes), 0, packetData, i, remainingBytes);
                    i += (uint)remainingBytes;
                    while (i < packetData.Length - 2)
                        packetData[i++] = 0xFF;             // pad remaining data
                }
                else
                {
                    // read raw bits
                    Array.Copy(binReader.ReadBytes(1024), 0, packetData, i, 1024);
                    i += 1024;
                }

                // Calculate CRC for data
                CRC = Cal_CRC16(packetData, 3, i);
                packetData[i++] = (byte)(CRC >> 8);
                packetData[i] = (byte)(CRC & 0xFF);

                // Send packet
                Write(packetData, 0, packetData.Length);
            }
            catch (Exception)
            {
                return statusCodes.TX_ERR;
            }

            incFrameNums();
            return statusCodes.GOOD;
        }

        private void sendEOT()
        {
            byte[] EOTpacket = new byte[] { EOT };
            Write(EOTpacket, 0, 1);
        }

        private void sendFinalPacket()
        {
            uint i = 0;
            ushort CRC;
            byte[] packetData = new byte[128 + OVERHEAD_BYTES];
            packetData[i++] = SOH;              // Header
            // The end-of-batch packet always carries number 0 and complement 0xFF, whatever the
            // current frame counters hold, with an all-zero payload.
            packetData[i++] = 0x00;
            packetData[i++] = 0xFF;

            while (i < packetData.Length-2)
                packetData[i++] = 0x00;

            // Calculate CRC for data
            CRC = Cal_CRC16(packetData, 3, i);
            // The CRC bytes here go low byte first, the reverse of the order used by the initial
            // and data packets.
            packetData[i++] = (byte)(CRC & 0xFF);
            packetData[i] = (byte)(CRC >> 8);
            Write(packetData, 0, packetData.Length);
        }


        // receive response from device and verift with expeced response and handle errors
        private async Task<statusCodes> YmodemReceive(byte[] rxBuffer, byte[] expectedRes)
        {
            int bufSize = rxBuffer.Length;

            // retrieve data for buffer size
            for (int i = 0; i < bufSize; i++)
            {
                try
                {
                    // The blocking ReadByte runs on a pool thread. Any read failure, including the
                    // port timeout set in Connect, is rethrown as TimeoutException so it maps to
                    // TIMEOUT below.
                    await Task.Run(() => 
                    {
                        try
                        {
                            rxBuffer[i] = (byte)_client.ReadByte();
                        }
                        catch
                        {
                            throw new TimeoutException();
                        }
                    });
                    // check for NAK
                    if (rxBuffer[i] == NAK)
                    {
                        return statusCodes.NAK;
                    }
                }
                catch (TimeoutException)
                {
                    return statusCodes.TIMEOUT;
                }
            }
            // verify data against expected results
            for (int i = 0; i < rxBuffer.Length; i++)
            {
                // Every byte must match its expected value in order. A mismatch, such as CA, is
                // reported as NAK.
                if (rxBuffer[i] != expectedRes[i])
                {
                    return statusCodes.NAK;
                }
            }
            return statusCodes.GOOD;
        }

        private void incFrameNums()
        {
            // These byte counters wrap, 255 back to 0 and 0 back to 255, so the number and its
            // complement always add up to 0xFF.
            packetNum++;
            reversePacketNum--;
        }

        private void Write(byte[] writeBuffer, int offset, int count)
        {
            // Writes to a port that is null or closed are silently dropped; writeMsg checks the
            // port first and reports PORT_ERR.
            if (_client != null && _client.IsOpen)
            {
                _client.Write(writeBuffer, offset, count);
            }
        }

        private ushort UpdateCRC16(uint crc_in, byte b)
        {
            uint crc_out = crc_in;
            // Bit 8 is set as a sentinel: each loop shifts one data bit, most significant first,
            // into the CRC, and the loop stops once the sentinel reaches bit 16, that is after
            // exactly eight shifts.
            uint i = (uint)(b | 0x100);
            do
            {
                crc_out <<= 1;
                i <<= 1;
                if ((i & 0x100) != 0) { crc_out++; }
                // A carry out of bit 15 means the divisor applies, so the polynomial 0x1021 is
                // XORed in and the value stays within 16 bits.
                if ((crc_out & 0x10000) != 0) { crc_out ^= 0x1021; }
            }
            while ((i & 0x10000) == 0);
            return (ushort)(crc_out & 0xFFFF);
        }

        private ushort Cal_CRC16(byte[] data, uint startIdx, uint endIdx)
        {
            uint crc = 0;
            for (uint i = startIdx; i < endIdx; i++)
                crc = UpdateCRC16(crc, data[i]);
            crc = UpdateCRC16(crc, 0);
            crc = UpdateCRC16(crc, 0);
            return (ushort)(crc & 0xFFFF);
        }

        // Update progress bar
        private void updateProgress()
        {
            if (this.progress != null)
            {
                this.progress.Report(this.progressIncrement);
            }
        }


    }
}
