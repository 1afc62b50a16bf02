/*
 * Opens a serial port with the chosen port name, baud rate and data format, builds Modbus RTU read
 * and write frames, sends each one through SendFrame and decodes the reply bytes into typed
 * values. Connect must run before any read or write. Until it does, SendFrame returns null,
 * ReadRegister returns null and WriteRegister reports failure. Every frame shares the client's
 * Address, default reply timeout and a stopwatch that keeps at least 1 ms between sends.
 * ReadRegister also updates the public ReadTimeout and CrcError flags, and Connect and the port's
 * error event write their messages into dataError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Diagnostics;

namespace Fenmelin.Modbus
{
    public class ModbusRTUClient
    {
        /// <summary>
        /// These fields are only read when Connect builds the SerialPort. Parity, data bits and
        /// stop bits are derived from sDataFormat by setDataFormat.
        /// </summary>
        private int sBaud;
        private RtuDataFormat sDataFormat;
        private Parity sParity;
        private int sBits;
        private StopBits sStopBits;

        public TimeSpan Timeout
        {
            get { return _defaultTimeout; }
            set { _defaultTimeout = value; }
        }

        /// <summary>
        /// Only ReadRegister sets these, and only when SendFrame returns a frame. After a null
        /// reply they keep their previous values.
        /// </summary>
        public bool ReadTimeout = false;
        public bool CrcError = false;

        private SerialPort _client;
        private int Address = 1;
        private string sComPort = "COM1";
        private string FirmwareVersion = "";

        /// <summary>
        /// Four bytes, which is two 16-bit registers, make up each float, int or uint value that
        /// ReadRegister decodes.
        /// </summary>
        private int DATA_PACKETSIZE = 4;
        /// <summary>
        /// Empty after a successful Connect. Otherwise it holds Connect's message or the name of
        /// the last serial error event type.
        /// </summary>
        public string dataError = "";
        /// <summary>
        /// Two seconds unless the constructor with a timeout overrides it. SendFrame waits this
        /// long for a reply when no timeout is passed in.
        /// </summary>
        private TimeSpan _defaultTimeout= new TimeSpan(0, 0, 2);
        /// <summary>
        /// Started by the constructor and restarted by each SendFrame, so sends are spaced at least
        /// 1 ms apart.
        /// </summary>
        private Stopwatch _CommunicationGate = new Stopwatch();

        /// <summary>
        /// Each name gives data bits, parity letter and stop bits; setDataFormat maps these onto
        /// the SerialPort settings.
        /// </summary>
        public enum RtuDataFormat
        {
            EightN1,
            EightN2,
            EightE1,
            EightO1
        }

        /// <summary>
        /// Neither constructor opens the port; call Connect afterwards.
        /// </summary>
        public ModbusRTUClient(int rtuAddress, string comPort, int baud, RtuDataFormat format)
        {
            ctorHelper(rtuAddress, comPort, baud, format);
        }

        public ModbusRTUClient(int rtuAddress, string comPort, int baud, RtuDataFormat format, TimeSpan timeout)
        {
            // This is set before ctorHelper runs, and ctorHelper never touches the timeout, so the
            // value passed in stays in force.
            _defaultTimeout = timeout;
            ctorHelper(rtuAddress, comPort, baud, format);
        }

        private void ctorHelper(int rtuAddress, string comPort, int baud, RtuDataFormat format)
        {
            sComPort = comPort;
            Address = rtuAddress;
            sBaud = baud;
            setDataFormat(format);
            // Because the stopwatch is already running, even the first SendFrame goes through the
            // 1 ms gate.
            _CommunicationGate.Start();
        }

        public bool IsConnected()
        {
            try
            {
                // A null port or an exception from IsOpen both count as not connected.
                return _client != null ? _client.IsOpen : false;
            }
            catch
            {
                return false;
            }
        }

        public bool TestConnection()
        {
            return true;
        }
       
        public string GetFWVersion()
        {
            return FirmwareVersion;
        }
        
        public void SetFWVersion(string fwstr)
        {
            FirmwareVersion = fwstr;
        }

        public string GetAddress()
        {
            return Convert.ToString(Address);
        }

        public int GetAddressInt()
        {
            return Address;
        }

        public int getBaudRate()
        {
            return sBaud;
        }

        /// <summary>
        /// Maps the five supported rates to indices 0 to 4; a null rate uses the current sBaud. For
        /// example 57600 gives 3, while an unlisted rate such as 4800 gives 0, the same as 9600.
        /// </summary>
        public int getBaudRateIndex(int? rate)
        {
            if (rate == null)
                rate = sBaud;

            switch (rate)
            {
                case 9600: return 0;
                case 19200: return 1;
                case 38400: return 2;
                case 57600: return 3;
                case 115200: return 4;
            }
            return 0;
        }

        public RtuDataFormat getDataFormat ()
        {
            return sDataFormat;
        }

        public string getComPort()
        {
            return sComPort;
        }

        public void setComport(string com)
        {
            sComPort = com;
        }

        public void setBaudRate(int baudRate)
        {
            sBaud = baudRate;
        }

        /// <summary>
        /// This changes only the stored settings. An open port keeps its old parity and stop bits
        /// until Connect reopens it. Every format uses 8 data bits.
        /// </summary>
        public void setDataFormat(RtuDataFormat format)
        {
            sDataFormat = format;
            switch (format)
            {
                case RtuDataFormat.EightN1:
                    sParity = Parity.None;
                    sBits = 8;
                    sStopBits = StopBits.One;
                    break;
                case RtuDataFormat.EightN2:
                    sParity = Parity.None;
                    sBits = 8;
                    sStopBits = StopBits.Two;
                    break;
                case RtuDataFormat.EightE1:
                    sParity = Parity.Even;
                    sBits = 8;
                    sStopBits = StopBits.One;
                    break;
                case RtuDataFormat.EightO1:
                    sParity = Parity.Odd;
                    sBits = 8;
                    sStopBits = StopBits.One;
                    break;
            }
        }

        public void setRTUaddress(int addressRTU)
        {
            Address = addressRTU;
        }       

        /// <summary>
        /// Closes any existing port, then opens a new one with the current settings. It returns an
        /// empty string on success or an error message on failure. The 200 ms read and write
        /// timeouts apply to single Write and ReadByte calls, while the wait for a whole reply is
        /// controlled by SendFrame's timeout.
        /// </summary>
        public string Connect(int address)
        {
            Address = address;

            dataError = "";
            Disconnect();
            _client = new SerialPort(sComPort, sBaud, sParity, sBits, sStopBits);
            _client.Handshake = Handshake.None;
            _client.ReadTimeout = 200;
            _client.WriteTimeout = 200;
            // The handler runs on the port's event thread and overwrites dataError at any time
            // after Connect.
            _client.ErrorReceived += new SerialErrorReceivedEventHandler(HandleError);
            try
            {
                _client.Open();
            }
            catch (UnauthorizedAccessException)
            {
                dataError = "Denied port access.  Please check COM port is correct or not already in use.";
            }
            catch (ArgumentException)
            {
                dataError = "Invalid settings. Please check device communication settings.";
            }
            catch (InvalidOperationException)
            {
                dataError = "COM Port is already open.";
            }
            catch (System.IO.IOException)
            {
                dataError = "COM Port could not be opened. Please check COM port is correct.";
            }

            // Any caught exception leaves a message here. The failed port is then closed and
            // dropped, so IsConnected returns false.
            if (dataError.Length > 2)
            {
                _client.Close();
                _client = null;
            }

            return dataError;

        }

        private void HandleError(object sender, SerialErrorReceivedEventArgs e)
        {
            dataError = e.EventType.ToString();
        }

        /// <summary>
        /// int.Parse throws on a non-numeric string, and the error text from Connect is discarded.
        /// </summary>
        public void Connect(string address)
        {
            Connect(int.Parse(address));
        }

        /// <summary>
        /// Exceptions from Close are swallowed, and _client is nulled either way.
        /// </summary>
        public void Disconnect()
        {
            if (_client != null)
            {
                try
                {
                    _client.Close();
                }
                catch { }
            }
            _client = null;

        }

        /// <summary>
        /// Reads one discrete input with function 0x02. It returns null when not connected or when
        /// nothing was decoded.
        /// </summary>
        public ushort? ReadDiscreteInput(ushort address)
        {
            var result = ReadRegister<byte>(address, 1, true);
            if (result == null || result.Count < 1)
                return null;

            return (ushort)result[0];
        }

        /// <summary>
        /// The 32-bit types need two registers each, and every other type reads one.
        /// </summary>
        public List<T> ReadRegister<T>(ushort register)
        {
            if (typeof(T) == typeof(float) || typeof(T) == typeof(int) || typeof(T) == typeof(uint))
                return ReadRegister<T>(register, 2);
            else
                return ReadRegister<T>(register, 1);
        }

        public List<T> ReadRegister<T>(ushort register, ushort count)
        {
            return ReadRegister<T>(register, count, false);
        }

        /// <summary>
        /// Returns null when not connected. It returns an empty list when there is no reply, the
        /// reply has no data, or T is not one of the six handled types. Decoding starts at index 1
        /// of the reply data, skipping Data[0].
        /// </summary>
        private List<T> ReadRegister<T>(ushort register, ushort count, bool isDiscreteInput)
        {
            List<T> buffer = new List<T>();
            if (!IsConnected())
                return null;

            // 9 is the frame's transaction id. The data is start register then count, each high
            // byte first.
            var command = new ModbusFrame(9, isDiscreteInput ? FunctionCode.ReadDiscreteInput : FunctionCode.ReadHoldingRegisters);
            command.UnitIdentifier = (byte)Address;
            command.Data = new byte[] { (byte)(register >> 8 & 0xFF), (byte)(register & 0xFF), (byte)(count >> 8 & 0xFF), (byte)(count & 0xFF) };

            var result = SendFrame(command);
            if (result != null)
            {
                // The flags follow the function code of each reply that arrives.
                ReadTimeout = (result.FunctionCode == FunctionCode.Timeout);
                CrcError = (result.FunctionCode == FunctionCode.ReadError);
                if (result.Data != null)
                {
                    byte[] bytes = new byte[DATA_PACKETSIZE];
                    if (typeof(T) == typeof(float))
                    {
                        List<float> final = new List<float>();
                        // Each 4-byte group is reversed so that BitConverter on a little-endian
                        // host reads the high-byte-first wire order. For example, 3F 80 00 00
                        // becomes 1.0f. With 9 data bytes, i takes the values 1 and 5 and yields
                        // two values. A trailing group shorter than 4 bytes is ignored.
                        for (int i = 1; i + DATA_PACKETSIZE <= result.Data.Length; i += DATA_PACKETSIZE)
                        {
                            bytes = new byte[DATA_PACKETSIZE];
                            Buffer.BlockCopy(result.Data, i, bytes, 0, DATA_PACKETSIZE);
                            Array.Reverse(bytes);
                            final.Add(BitConverter.ToSingle(bytes, 0));
                        }
                        return final.ConvertAll(s => (T)(object)s);
                    }
                    else if (typeof(T) == typeof(int))
                    {
                        List<int> final = new List<int>();
                        for (int i = 1; i + DATA_PACKETSIZE <= result.Data.Length; i += DATA_PACKETSIZE)
                        {
                            bytes = new byte[DATA_PACKETSIZE];
                            Buffer.BlockCopy(result.Data, i, bytes, 0, DATA_PACKETSIZE);
                            Array.Reverse(bytes);
                            final.Add(BitConverter.ToInt32(bytes, 0));
                        }
                        return final.ConvertAll(s => (T)(object)s);
                    }
                    else if (typeof(T) == typeof(uint))
                    {
                        List<uint> final = new List<uint>();
                        for (int i = 1; i + DATA_PACKETSIZE <= result.Data.Length; i += DATA_PACKETSIZE)
                        {
                            bytes = new byte[DATA_PACKETSIZE];
                            Buffer.BlockCopy(result.Data, i, bytes, 0, DATA_PACKETSIZE);
                            Array.Reverse(bytes);
                            final.Add(BitConverter.ToUInt32(bytes, 0));
                        }
                        return final.ConvertAll(s => (T)(object)s);
                    }
                    else if (typeof(T) == typeof(ushort))
                    {
                        List<ushort> final = new List<ushort>();
                        // This path uses 2-byte steps, giving one ushort per register. For
                        // example, bytes 01 2C give 300.
                        for (int i = 1; i + 2 <= result.Data.Length; i += 2)
                        {
                            bytes = new byte[2];
                            Buffer.BlockCopy(result.Data, i, bytes, 0, 2);
                            Array.Reverse(bytes);
                            final.Add(BitConverter.ToUInt16(bytes, 0));
                        }
                        return final.ConvertAll(s => (T)(object)s);
                    }
                    else if (typeof(T) == typeof(byte[]))
                    {
                        // All bytes after index 0 are reversed as a single block, so a
                        // multi-register payload comes out with its last byte first. Data with
                        // only one byte gives an empty list.
                        List<byte[]> final = new List<byte[]>();
                        if (result.Data.Length > 1)
                        {
                            bytes = new byte[result.Data.Length - 1];
                            Buffer.BlockCopy(result.Data, 1, bytes, 0, result.Data.Length - 1);
                            Array.Reverse(bytes);
                            final.Add(bytes);
                        }
                        return final.ConvertAll(s => (T)(object)s);
                    }
                    else if (typeof(T) == typeof(byte))
                    {
                        List<byte> bytelist = new List<byte>();
                        // A 2-byte reply takes the byte after index 0. Any other length takes
                        // Data[0].
                        bytelist.Add(result.Data.Length == 2 ? result.Data[1] : result.Data[0]);
                        return bytelist.ConvertAll(s => (T)(object)s);
                    }
                }
            }
            return buffer;
        }

        /// <summary>
        /// Returns 0 for no reply, a closed port, Timeout or WriteError, and 1 otherwise.
        /// </summary>
        public int? WriteRegister<T>(ushort register, T value)
        {
            // The transaction id is 1, and SendFrame stamps the client's address afterwards. A
            // null response, meaning no reply or not connected, returns 0.
            var response = SendFrame(new WriteHoldingRegister(1, register, ModbusFrame.RdeGetBytes(value)));
            if (response == null || (response.FunctionCode.Equals(FunctionCode.Timeout) || response.FunctionCode.Equals(FunctionCode.WriteError)))
                return 0;
            return 1;
        }

        /// <summary>
        /// Same as the other overload, except that no reply returns -1 so callers can tell it apart
        /// from an error reply. The bool argument is not read.
        /// </summary>
        public int? WriteRegister<T>(ushort register, T value, bool tryingToBootload)
        {
            var response = SendFrame(new WriteHoldingRegister(1, register, ModbusFrame.RdeGetBytes(value)));
            if (response == null)
                return -1;
            if (response != null && (response.FunctionCode.Equals(FunctionCode.Timeout) || response.FunctionCode.Equals(FunctionCode.WriteError)))
                return 0;
            return 1;
        }        

        /// <summary>
        /// Stamps the client's Address into the frame before sending. The overload that takes a
        /// timeout sends whatever UnitIdentifier the frame already carries.
        /// </summary>
        public ModbusFrame SendFrame(ModbusFrame command)
        {
            command.UnitIdentifier = (byte)Address;
            return SendFrame(command, _defaultTimeout);
        }

        /// <summary>
        /// Returns null when the port is closed, when no complete reply arrives before the
        /// deadline, or when anything throws. A null timeout falls back to _defaultTimeout.
        /// </summary>
        public ModbusFrame SendFrame(ModbusFrame command, TimeSpan? timeout)
        {
            ModbusFrame result = null;

            if (_client == null || !_client.IsOpen)
                return null;

            // Spins until at least 1 ms has passed since the previous send, then restarts the
            // stopwatch for the next call.
            if (_CommunicationGate.IsRunning)
            {
                do
                {
                } while (_CommunicationGate.ElapsedMilliseconds < 1);
                _CommunicationGate.Restart();
            }

            try
            {
                // command.Data needs at least two bytes. A shorter array throws here, and the
                // catch makes the call return null.
                byte _resp1 = command.Data[0];
                byte _resp2 = command.Data[1];
                ushort recreg = BitConverter.ToUInt16(new byte[] { _resp2, _resp1 }, 0);

                var send = command.GetRtuBytes();
                _client.Write(send, 0, send.Length);

                // The deadline is measured from the end of the write, using the wall clock.
                DateTime timeOutTime = DateTime.Now.Add(timeout ?? _defaultTimeout);
                var data = new byte[1024];
                bool incomplete = true;
                bool header_rx = false;
                int numbytes = 0;
                // The default of 8 matches a write-multiple echo: address, function, two start
                // bytes, two count bytes and two CRC bytes.
                int numbytes_expected = 8;
                while (incomplete && DateTime.Now < timeOutTime)
                {
                    if (_client.BytesToRead > 0)
                    {
                        var _resp = (byte)_client.ReadByte();
                        // Bytes that arrive before the first one equal to the unit identifier are
                        // dropped. From then on, every byte is kept.
                        if (header_rx || _resp == command.UnitIdentifier)
                        {
                            header_rx = true;

                            data[numbytes] = _resp;

                            // An exception reply (bit 7 of the function code set) is 5 bytes; read
                            // and read/write replies carry a byte count.
                            if(numbytes == 2)
                                numbytes_expected = (data[1] & 0x80) != 0 ? 5 : (command.FunctionCode <= FunctionCode.ReadInputRegister || command.FunctionCode == FunctionCode.ReadWriteMultipleRegisters) ? _resp + 5 : 8;

                            // numbytes_expected is fixed when the byte at index 2 arrives. A read
                            // reply with byte count 4 needs 9 bytes: address, function, count,
                            // four data bytes and two CRC bytes.
                            numbytes++;

                            if (numbytes >= numbytes_expected)
                                incomplete = false;
                        }
                    }
                }
                // A partial frame left at the deadline is discarded, and result stays null.
                if (!incomplete)
                    result = ModbusFrame.RtuParseByteArray(data, numbytes);
            }
            catch { }
            return result;
        }
    }
}
