/*
 * Holds one calibration setting as a byte buffer, together with the register, units and category
 * it belongs to. The ValueType chosen at construction sets the starting Size, MaxSize and a zero
 * buffer. ValueType then decides how getStringValue turns the bytes into text and how
 * setValue(string) turns text back into bytes. Every setValue overload rewrites Size, but only
 * setValue(byte[]) and the String branch of setValue(string) check MaxSize.
 */
namespace Fenmelin.Modbus
{
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Value is private and keeps bytes in host order as BitConverter produces them; ModbusRegister
    /// instead reverses them to big-endian.
    /// </summary>
    public class ModbusCalibrationItem
    {
        /// Name of Item 
        public string DataName;

        /// Item units
        public string Units;

        /// ModbusRegister
        public ushort Register;

        /// data buffer to assign
        private byte[] Value;

        /// size of assigned data
        public int Size;

        /// maximum size of assigned data
        public int MaxSize;

        /// type of register
        public RegisterType Type;

        /// value format
        public RegisterValueType ValueType;

        /// <summary>
        /// RegisterType only labels the item; nothing in this class branches on it.
        /// </summary>
        public enum RegisterType
        {
            MeasurementCalibration, PartInfo, Calibration, Engineering
        }

        /// <summary>
        /// Float, U16 and U32 are fixed-width numbers, String is raw text up to MaxSize bytes, and
        /// Date and Time are 32-bit counts of seconds.
        /// </summary>
        public enum RegisterValueType
        {
            Float, U16, U32, String, Date, Time
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ModbusCalibrationItem(string dataName, ushort address, RegisterValueType sizeType)
           : this(dataName, address, sizeType, RegisterType.Calibration, String.Empty)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        public ModbusCalibrationItem(string dataName, ushort address, RegisterValueType sizeType, RegisterType type, string units)
            : this(dataName, address, sizeType, type, units, 4) { }

        /// <summary>
        /// Constructor
        /// </summary>
        public ModbusCalibrationItem(string dataName, ushort address, RegisterValueType sizeType, RegisterType type, string units,int maxSize)
        {
            // The first constructor defaults to Calibration with empty units, and the second
            // passes maxSize 4, which only matters for String items.
            this.DataName = dataName;
            // The buffer stays empty only if sizeType is not one of the listed members, since
            // every case below replaces it.
            this.Value = new byte[0];
            this.Register = address;
            this.ValueType = sizeType;
            // Size and MaxSize follow the value format; only String takes the caller's maxSize.
            switch (this.ValueType)
            {
                case RegisterValueType.Float:
                    this.Size = 4;
                    this.MaxSize = 4;
                    this.Value = BitConverter.GetBytes(0.0f);
                    break;

                case RegisterValueType.U16:
                    this.Size = 2;
                    this.MaxSize = 2;
                    this.Value = BitConverter.GetBytes((ushort)0);
                    break;
                case RegisterValueType.Date:
                case RegisterValueType.Time:
                    this.Size = 4;
                    MaxSize = 4;
                    // Zero seconds, which getStringValue shows as 1970-01-01 in UTC or 00:00:00.
                    Value = BitConverter.GetBytes(0);   // epoch date
                    break;
                case RegisterValueType.U32:
                    this.Size = 4;
                    this.MaxSize = 4;
                    this.Value = BitConverter.GetBytes(0);
                    break;

                case RegisterValueType.String:
                    // A String item starts with one zero byte, so getStringValue returns a
                    // one-character string holding NUL until a value is set.
                    this.Size = 1;
                    this.MaxSize = maxSize;
                    this.Value = new byte[1];
                    break;
            }

            this.Units = units;
            this.Type = type;
        }





        /// <summary>
        /// returns value of calibration item as a string
        /// </summary>
        /// <returns></returns>
        public string getStringValue()
        {
            try
            {
                switch (this.ValueType)
                {
                    case RegisterValueType.Float:
                        float f = BitConverter.ToSingle(Value, 0);
                        // Invariant culture keeps the decimal point fixed, so the bytes of 1.5f
                        // always print as "1.5".
                        return f.ToString("G", CultureInfo.InvariantCulture);
                    case RegisterValueType.U16:
                        return String.Format("{0}", BitConverter.ToUInt16(Value, 0));
                    case RegisterValueType.U32:
                        return String.Format("{0}", BitConverter.ToUInt32(Value, 0));
                    case RegisterValueType.String:
                        return Encoding.UTF8.GetString(Value);
                    case RegisterValueType.Date:
                        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        epoch = epoch.AddSeconds(BitConverter.ToUInt32(Value, 0));
                        // A count that lands after the year 2100 prints a single space; otherwise
                        // ToShortDateString formats the date in the current culture.
                        return String.Format("{0}", epoch.Year > 2100 ? " " : epoch.ToShortDateString());
                    case RegisterValueType.Time:
                        string result = "";
                        // Example: 3725 seconds gives hh 1, leaves 125, then mm 2 and seconds 5,
                        // so the result is "01:02:05".
                        int seconds = (int)BitConverter.ToUInt32(Value, 0);

                        // Folds whole days away, so exactly 86400 prints as "00:00:00".
                        while (seconds >= 24 * 60 * 60)
                        { seconds -= 24 * 60 * 60; }

                        int hh = seconds / 60 / 60;
                        result += hh > 9 ? hh.ToString() + ":" : "0" + hh.ToString() + ":";
                        seconds %= 60 * 60;
                        int mm = seconds / 60;
                        result += mm > 9 ? mm.ToString() + ":" : "0" + mm.ToString() + ":";
                        seconds %= 60;
                        result += seconds > 9 ? seconds.ToString() : "0" + seconds.ToString();

                        return result;

                    default:
                        return "";
                }

            }
            catch (Exception)
            {
                // A buffer too short for the format makes BitConverter throw, and the caller gets
                // "Error". An example is two bytes stored by setValue(byte[]) on a Float item.
                return "Error";
            }

        }




        /// <summary>
        /// get stored value buffer
        /// </summary>
        /// <returns></returns>
        public byte[] getValue()
        {
            // Returns the stored array itself, so a caller that writes into it changes this item.
            return this.Value;
        }


        /// <summary>
        /// assign a float value to calibration structure
        /// </summary>
        public void setValue(float f)
        {
            // Neither numeric overload checks ValueType or MaxSize; each one always leaves a
            // 4-byte buffer.
            this.Size = 4;
            this.Value = BitConverter.GetBytes(f);
        }

        /// <summary>
        /// assign a uint value to calibration structure
        /// </summary>
        public void setValue(uint b)
        {
            this.Size = 4;
            this.Value = BitConverter.GetBytes(b);
        }



        /// <summary>
        /// assign a byte[] value to calibration structure
        /// </summary>
        public void setValue(byte[] b)
        {
            // An array longer than MaxSize is dropped without notice, and Value and Size keep
            // their old contents.
            if (b.Length > this.MaxSize)
            {
                return;
            }

            this.Size = b.Length;
            // The caller's array is kept, not a copy, so later changes to it show up in getValue
            // and getStringValue.
            this.Value = b;
        }

        /// <summary>
        /// attempts to assign a value based on the RegisterValueType
        /// </summary>
        public void setValue(string s)
        {
            switch (this.ValueType)
            {
                case RegisterValueType.Float:
                    // Float, U16 and U32 text is parsed with the current culture. Text that does
                    // not parse or does not fit makes Parse throw, and Value stays unchanged.
                    this.Value = BitConverter.GetBytes(float.Parse(s));
                    break;
                case RegisterValueType.U16:
                    this.Value = BitConverter.GetBytes(UInt16.Parse(s));
                    break;
                case RegisterValueType.U32:
                    this.Value = BitConverter.GetBytes(UInt32.Parse(s));
                    break;
                case RegisterValueType.String:
                    this.Size = 0;
                    // Keeps the leading run of printable ASCII, from space to tilde, capped at
                    // MaxSize. Example: with MaxSize 4, "AB\tCD" keeps "AB" and Size 2.
                    while (this.Size < s.Length && this.Size < this.MaxSize)
                    {
                        if (s[this.Size] < ' ' || s[this.Size] > '~')
                        {
                            break;
                        }

                        this.Size++;
                    }

                    this.Value = Encoding.ASCII.GetBytes(s.ToCharArray(0, this.Size));
                    break;
                case RegisterValueType.Date:
                    DateTime time = DateTime.Parse(s);
                    // ToUniversalTime converts the parsed time before the seconds are counted, so
                    // text with no zone is read as local time.
                    TimeSpan span = time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    UInt32 dateTime = (UInt32)span.TotalSeconds;   // seconds after 1/1/1970
                    this.Value = BitConverter.GetBytes(dateTime);
                    break;
            }
            // Size is reset from the new buffer in every case, which keeps Size equal to
            // Value.Length.
            this.Size = this.Value.Length;
        }
    }
}
