/*
 * Builds and parses Modbus frames in two wire forms. In TCP form an MBAP header comes before the
 * function code; in RTU form a unit byte comes before it and a CRC-16 follows the data. A frame
 * holds the unit, the function code and, in Data, the bytes after the function code; GetBytes and
 * ParseByteArray use the TCP form. Header words pass through BitConverter or Buffer.BlockCopy in
 * host order and are then byte-swapped, which gives big-endian on a little-endian host. When
 * parsing TCP as a server, the start register and the next word of register requests are also
 * copied out.
 */
namespace Fenmelin.Modbus
{
    using System;
    using System.Linq;

    /// <summary>
    /// Class allows a Modbus Frame    
    /// </summary>
    public class ModbusFrame
    {
        /// <summary>
        /// Covers the MBAP header (transaction, protocol, length, unit) plus the function code, so
        /// Data starts at byte 8 as in TcpMap.
        /// </summary>
        const int TcpOverheadBytes = 8;
        /// <summary>
        /// The unit byte and the function code come before Data in RTU form.
        /// </summary>
        const int RtuOverheadBytes = 2;
        const int CrcBytes = 2;
        const ushort ProtocolIdentifier = 0;

        public ushort TransactionIdentifer;

        public byte UnitIdentifier;

        public FunctionCode FunctionCode;

        public byte[] Data;

        public ushort Crc;

        /// <summary>
        /// Only TcpParseByteArray in server mode sets these; otherwise they stay zero.
        /// </summary>
        public ushort StartRegister;             // register validation value
        public ushort RegisterCount;             // register validation value

        private enum RtuMap
        {
            UnitIdentifier = 0,
            FunctionCode = 1,
            Data = 2
        };

        /// <summary>
        /// Byte offsets into a TCP frame; RegistersCount is the second word of a register request,
        /// two bytes after Data starts.
        /// </summary>
        private enum TcpMap
        {
            TransactionIdentifier = 0,
            ProtocolIdentifier = 2,
            Length = 4,
            UnitIdentifier = 6,
            FunctionCode = 7,
            Data = 8,
            RegistersCount = 10
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public ModbusFrame()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ModbusFrame(int transactionIdentifier, FunctionCode functionCode)
            : this(transactionIdentifier, functionCode, new byte[] { })
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        public ModbusFrame(int transactionIdentifier, FunctionCode functionCode, byte[] data)
        {
            TransactionIdentifer = (ushort)transactionIdentifier;
            FunctionCode = functionCode;
            // Frames built here address unit 1 unless the field is changed afterwards.
            UnitIdentifier = 1;
            Data = data;
        }

        /// <summary>
        /// Return Data bytes
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // Always gives the TCP form; RTU callers must use GetRtuBytes.
            return GetTcpBytes();
        }

        /// <summary>
        /// Picks the encoding from the runtime type name. Numeric values are reversed to big-endian
        /// on a little-endian host, and any unlisted type gives an empty array.
        /// </summary>
        public static byte[] RdeGetBytes(object value)
        {
            byte[] b;
            string rtype = value.GetType().ToString();

            switch (rtype)
            {
                case "System.Byte[]":
                    byte[] v = (byte[])value;
                    // Byte arrays and strings get one extra trailing zero byte, so "AB" becomes 41
                    // 42 00.
                    b = new byte[v.Length + 1];
                    Array.Copy(v, b, v.Length);
                    return b;
                case "System.Single":
                    b = BitConverter.GetBytes((float)value);
                    Array.Reverse(b);
                    return b;
                case "System.Int16":
                    byte[] k = BitConverter.GetBytes((short)value);
                    Array.Reverse(k);
                    return k;
                case "System.UInt16":
                    byte[] u = BitConverter.GetBytes((ushort)value);
                    Array.Reverse(u);
                    return u;
                case "System.UInt32":
                    b = BitConverter.GetBytes((uint)value);
                    Array.Reverse(b);
                    return b;
                case "System.String":
                    v = System.Text.Encoding.Default.GetBytes((string)value);
                    b = new byte[v.Length + 1];
                    Array.Copy(v, b, v.Length);
                    return b;
                case "System.Boolean":
                    // A bool fills one 16-bit register, with high byte 0 and low byte 1 or 0.
                    b = new byte[2] { 0, (bool)value ? (byte)1 : (byte)0 };
                    return b;
                case "System.Single[]":
                    // Each float is reversed within its own 4-byte slot, so { 1.0f } becomes 3F 80
                    // 00 00.
                    b = new byte[((float[])value).Length * 4];
                    Buffer.BlockCopy((float[])value, 0, b, 0, b.Length);
                    for (int i = 0; i < b.Length; i += 4)
                    {
                        Array.Reverse(b, i, 4);
                    }
                    return b;
                default:
                    return new byte[0];
            }
        }


        /// <summary>
        /// Return Data bytes in Rtu format
        /// </summary>
        public byte[] GetRtuBytes()
        {
            // Layout is unit, function code, Data, then two CRC bytes.
            byte[] output = new byte[RtuOverheadBytes + Data.Length + CrcBytes];
            Buffer.BlockCopy(Data, 0, output, RtuOverheadBytes, Data.Length);
            output[(int)RtuMap.UnitIdentifier] = UnitIdentifier;
            output[(int)RtuMap.FunctionCode] = (byte)FunctionCode;
            // The CRC covers every byte before its own two and is stored low byte first, which is
            // the order RtuParseByteArray reads it back in on a little-endian host.
            ushort crc = ModRTU_CRC(output, output.Length - CrcBytes);
            output[output.Length - 1] = (byte)(crc >> 8);
            output[output.Length - 2] = (byte)(crc & 0x00FF);

            return output;
        }


        /// <summary>
        /// Return Data bytes in Tcp format
        /// </summary>
        public byte[] GetTcpBytes()
        {
            byte[] output = new byte[TcpOverheadBytes + Data.Length];

            // The MBAP length counts from the unit byte onward, so 4 data bytes give a length of
            // 6.
            ushort length = (ushort)(output.Length - (int)TcpMap.UnitIdentifier);

            // BlockCopy writes each ushort in host order; the loop below swaps the three header
            // words.
            Buffer.BlockCopy(new ushort[] { TransactionIdentifer }, 0, output, (int)TcpMap.TransactionIdentifier, 2);
            Buffer.BlockCopy(new ushort[] { ProtocolIdentifier }, 0, output, (int)TcpMap.ProtocolIdentifier, 2);
            Buffer.BlockCopy(new ushort[] { length }, 0, output, (int)TcpMap.Length, 2);

            Buffer.BlockCopy(Data, 0, output, TcpOverheadBytes, Data.Length);
            output[(int)TcpMap.UnitIdentifier] = UnitIdentifier;
            output[(int)TcpMap.FunctionCode] = (byte)FunctionCode;

            // Runs for i = 0, 2 and 4, covering transaction, protocol and length. The unit and
            // function code are single bytes and need no swap.
            for (int i = (int)TcpMap.TransactionIdentifier; i < (int)TcpMap.Length + 2; i += 2)
            {
                byte t = output[i];
                output[i] = output[i + 1];
                output[i + 1] = t;
            }

            return output;
        }


        /// <summary>
        /// Create new Frame entity
        /// </summary>
        public static ModbusFrame ParseByteArray(byte[] data, int length)
        {
            // The two-argument form parses as a server.
            return TcpParseByteArray(data, length, true);
        }

        /// <summary>
        /// Create new Frame entity allow client or server form
        /// </summary>
        public static ModbusFrame ParseByteArray(byte[] data, int length, bool isServer)
        {
            return TcpParseByteArray(data, length, isServer);
        }

        /// <summary>
        /// Create new Frame entity in Tcp format
        /// </summary>
        public static ModbusFrame TcpParseByteArray(byte[] data, int length, bool isServer)
        {
            // Must be a minimum of 8 bytes
            if (length < TcpOverheadBytes || data.Length < TcpOverheadBytes)
                return null;

            // All requests are required to have the protocol identifier set to zero
            if (BitConverter.ToUInt16(data, (int)TcpMap.ProtocolIdentifier) != ProtocolIdentifier)
                return null;

            // Short input or a non-zero protocol word already returned null. That word needs no
            // byte swap because zero reads the same in either order.
            ModbusFrame frame = new ModbusFrame();

            // One two-byte scratch buffer is reused for each big-endian word.
            byte[] arr = new byte[2];

            Buffer.BlockCopy(data, (int)TcpMap.TransactionIdentifier, arr, 0, 2);
            Array.Reverse(arr);
            frame.TransactionIdentifer = BitConverter.ToUInt16(arr, 0);

            Buffer.BlockCopy(data, (int)TcpMap.Length, arr, 0, 2);
            Array.Reverse(arr);
            // Example: a read request with MBAP length 6 gives dataLength 4, which holds the start
            // register word and the count word.
            int dataLength = BitConverter.ToUInt16(arr, 0) - 2; // 2 bytes pertain to unit identifier and function code

            // The declared length must fit within the bytes actually received
            if (dataLength < 0 || dataLength > Math.Min(length, data.Length) - TcpOverheadBytes)
                return null;

            frame.UnitIdentifier = data[(int)TcpMap.UnitIdentifier];

            frame.FunctionCode = (FunctionCode)data[(int)TcpMap.FunctionCode];

            frame.Data = new byte[dataLength];
            // The register fields are read only when the start word is present; the second word
            // also needs at least four data bytes.
            if (isServer && frame.Data.Length >= 2)
            {
                switch (frame.FunctionCode)
                {
                    case FunctionCode.ReadHoldingRegisters:
                    case FunctionCode.ReadInputRegister:
                    case FunctionCode.WriteSingleRegister:
                    case FunctionCode.WriteMultipleRegisters:
                    case FunctionCode.ReadWriteMultipleRegisters:
                        // Reads bytes 8 and 9 of the raw input, so 00 64 gives StartRegister 100.
                        Buffer.BlockCopy(data, (int)TcpMap.Data, arr, 0, 2);
                        Array.Reverse(arr);
                        frame.StartRegister = BitConverter.ToUInt16(arr, 0);
                        break;
                }

                switch (frame.FunctionCode)
                {
                    case FunctionCode.ReadHoldingRegisters:
                    case FunctionCode.ReadInputRegister:
                    case FunctionCode.WriteSingleRegister:
                    case FunctionCode.WriteMultipleRegisters:
                    case FunctionCode.ReadWriteMultipleRegisters:
                        if (frame.Data.Length >= 4)
                        {
                            Buffer.BlockCopy(data, (int)TcpMap.RegistersCount, arr, 0, 2);
                            Array.Reverse(arr);
                            frame.RegisterCount = BitConverter.ToUInt16(arr, 0);
                        }
                        break;
                }
            }

            // Data gets exactly dataLength bytes, and anything received beyond the declared length
            // is ignored.
            Buffer.BlockCopy(data, (int)TcpMap.Data, frame.Data, 0, dataLength);

            return frame;
        }

        /// <summary>
        /// Unlike TCP parsing, this never returns null; problems show up as FunctionCode Timeout or
        /// ReadError.
        /// </summary>
        public static ModbusFrame RtuParseByteArray(byte[] data, int length)
        {
            ModbusFrame frame = new ModbusFrame();

            // The shortest accepted frame is 6 bytes, a one-byte read reply; shorter input is
            // reported as Timeout, not as an error.
            if (length < 6)        // minimum frame length
            {
                frame.FunctionCode = FunctionCode.Timeout;
                return frame;
            }

            frame.UnitIdentifier = data[(int)RtuMap.UnitIdentifier];

            frame.FunctionCode = (FunctionCode)data[(int)RtuMap.FunctionCode];


            // Function codes above ReadInputRegister, but for ReadWriteMultipleRegisters, are taken
            // as 4 data bytes; read and read/write replies use the byte count in data[2] plus that
            // byte itself.
            int requestedLength = frame.FunctionCode > FunctionCode.ReadInputRegister && frame.FunctionCode != FunctionCode.ReadWriteMultipleRegisters ? 4 : data[(int)RtuMap.Data] + 1;       // plus data[2] for read data length response (bytes)

            // Example: a read reply with byte count 4 needs 2 + 5 + 2 = 9 bytes; if fewer are
            // available, the result is ReadError.
            if ((int)RtuMap.Data + requestedLength + CrcBytes > Math.Min(length, data.Length))
            {
                frame.FunctionCode = FunctionCode.ReadError;
                return frame;
            }

            frame.Data = new byte[requestedLength];

            Buffer.BlockCopy(data, (int)RtuMap.Data, frame.Data, 0, frame.Data.Length);

            byte[] arr = new byte[CrcBytes];
            Buffer.BlockCopy(data, (int)RtuMap.Data + frame.Data.Length, arr, 0, CrcBytes);
            // The CRC is read low byte first through BitConverter, the same order GetRtuBytes
            // writes on a little-endian host.
            frame.Crc = BitConverter.ToUInt16(arr, 0);

            // On a mismatch, Data is kept but the function code becomes ReadError.
            if (ModRTU_CRC(data, (int)RtuMap.Data + frame.Data.Length) != frame.Crc)
                frame.FunctionCode = FunctionCode.ReadError;

            return frame;
        }

        /// <summary>
        /// Modbus CRC-16: start at 0xFFFF, XOR each byte into the low bits, then shift right 8
        /// times, XORing 0xA001 whenever the bit shifted out is 1. Only the first len bytes count.
        /// </summary>
        static ushort ModRTU_CRC(byte[] buf, int len)
        {
            ushort crc = 0xFFFF;
            int pos;
            int i = 0;
            for (pos = 0; pos < len; pos++)
            {
                crc ^= buf[pos];
                i = 8;
                while (i != 0)
                {
                    if ((crc & 1) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                    i--;
                }
            }

            return crc;
        }
    }
}
