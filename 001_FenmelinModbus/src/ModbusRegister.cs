/*
 * Describes one Modbus register block: name, register numbers, length, channel, export and datalog
 * tags, and a default value whose runtime type picks the encoding. Instances sort by
 * StartRegister. GetValues walks a big-endian read buffer one register at a time and passes each
 * block's position to GetValue; GetBytes encodes values in the same byte order. ExportValue and
 * ImportValue move values to and from XML register elements with name, address and value
 * attributes. Every type dispatch compares the full type name as a string.
 */
namespace Fenmelin.Modbus
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    public class ModbusRegister : IComparable
    {
        /// <summary>
        /// Only StartRegister is compared, so two registers with the same start are equal for
        /// sorting. The argument must be a ModbusRegister or the cast throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            ModbusRegister other = (ModbusRegister)obj;

            if (this.StartRegister == other.StartRegister)
            {
                return 0;
            }

            if (this.StartRegister < other.StartRegister)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }

        #region known types

        /// <summary>
        /// The constructor rejects any default value whose full type name is not in this set.
        /// </summary>
        public static readonly HashSet<string> KnownTypes = new HashSet<string> {
            "System.Byte[]",
            "System.Single",
            "System.UInt16",
            "System.UInt32",
            "System.String",
            "System.Boolean",
            "System.Int16",
            "Fenmelin.Modbus.Uncal",
            "Fenmelin.Modbus.Event",
            "Fenmelin.Modbus.IvPoint"
        };

        #endregion

        public readonly int Channel; // pv channel
        public readonly string Name; // name 
        /// <summary>
        /// Position used by GetValues in a read buffer; it equals Address unless the full
        /// constructor receives an override.
        /// </summary>
        public readonly int StartRegister;
        /// <summary>
        /// GetValue treats this as a count of 16-bit registers for byte arrays but as a byte count
        /// for strings.
        /// </summary>
        public readonly int Length;
        public readonly object DefaultValue;
        public readonly Type Type;
        /// <summary>
        /// The number written to XML and returned by the int cast.
        /// </summary>
        public readonly int Address;
        public readonly HashSet<RegisterExportType> ExportTypes;
        public readonly HashSet<RegisterDatalogType> DatalogTypes;

        public readonly string Units;


        /// <summary>
        /// The float constructors use 2 registers, channel 1 and no export tags.
        /// </summary>
        public ModbusRegister(string name, int startRegister, float defaultValue)
            : this(name, startRegister, 2, defaultValue, 1, null, new HashSet<RegisterExportType>(), new HashSet<RegisterDatalogType>())
        { }

        public ModbusRegister(string name, int startRegister, float defaultValue, string units)
            : this(name, startRegister, 2, defaultValue, 1, null, new HashSet<RegisterExportType>(), new HashSet<RegisterDatalogType>())
        {
            // Set after the chained constructor has already set Units to an empty string.
            Units = units;
        }



        /// <summary>
        /// datalogType comes before exportTypes here because only the last parameter can be params.
        /// </summary>
        public ModbusRegister(string name, int startRegister, int length, object defaultValue, RegisterDatalogType[] datalogType, params RegisterExportType[] exportTypes)
            : this(name, startRegister, length, defaultValue, 1, null, new HashSet<RegisterExportType>(exportTypes), new HashSet<RegisterDatalogType>(datalogType))
        { }


        public ModbusRegister(string name, int startRegister, int length, object defaultValue, params RegisterDatalogType[] datalogType)
        : this(name, startRegister, length, defaultValue, 1, datalogType)
        { }


        public ModbusRegister(string name, int startRegister, int length, object defaultValue, int channel, params RegisterDatalogType[] datalogType)
            : this(name, startRegister, length, defaultValue, channel, null, new HashSet<RegisterExportType>(), new HashSet<RegisterDatalogType>(datalogType))
        { }



        public ModbusRegister(string name, int startRegister, int length, object defaultValue, int channel, int? startRegisterOveride, HashSet<RegisterExportType> exportTypes, HashSet<RegisterDatalogType> datalogTypes)
        {
            Units = "";
            this.Channel = channel;
            this.Name = name;
            this.Address = startRegister;
            // Example: startRegister 200 with override 10 keeps Address 200 but reads the value at
            // register 10 in GetValues.
            this.StartRegister = startRegisterOveride ?? startRegister;
            this.Length = length;
            this.DefaultValue = defaultValue;
            // The encoding follows the default's runtime type, so a plain 0 is an Int32 and is
            // rejected, while (ushort)0 is accepted.
            this.Type = defaultValue.GetType();

            this.ExportTypes = exportTypes;
            this.DatalogTypes = datalogTypes ?? new HashSet<RegisterDatalogType>();
            // An empty or null datalog set becomes one holding NA, so DatalogTypes is never empty
            // after construction.
            if (this.DatalogTypes.Count <= 0)
                DatalogTypes.Add(RegisterDatalogType.NA);
            if (!KnownTypes.Contains(this.Type.ToString()))
                throw new Exception("Type '" + this.Type.ToString() + "' is not implemented!");
        }

        public static Dictionary<ModbusRegister, object> GetValues(List<ModbusRegister> registers, byte[] data, int offset)
        {
            Dictionary<ModbusRegister, object> result = new Dictionary<ModbusRegister, object>();

            // ToDictionary throws on duplicate StartRegister values and Min throws on an empty
            // list, so the list must be non-empty and its starts distinct.
            Dictionary<int, ModbusRegister> registerStarts = registers.ToDictionary(s => s.StartRegister);

            int min = registers.Select(s => s.StartRegister).Min();

            // The loop covers register numbers from min up to min plus the count from
            // ReadHoldingRegisters.getLength.
            int rrLength = ReadHoldingRegisters.getLength(registers) + min;       // total length of full register read

            for (int i = min; i < rrLength; i++)
            {
                if (registerStarts.ContainsKey(i))
                {
                    ModbusRegister r = registerStarts[i];
                    result[r] = r.GetValue(data, offset);
                }

                // Each register number advances two bytes, so register i is read at offset + 2 ×
                // (i − min). Example: registers 100 and 102 with offset 0 are read at bytes 0 and
                // 4.
                offset += 2;
            }

            return result;
        }

        /// <summary>
        /// Same encoding as ModbusFrame.RdeGetBytes, except that float arrays fall to the default
        /// and give an empty array.
        /// </summary>
        public static byte[] GetBytes(object value)
        {
            byte[] b;
            string rtype = value.GetType().ToString();

            switch (rtype)
            {
                case "System.Byte[]":
                    byte[] v = (byte[])value;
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
                    // Example: 0x12345678 becomes 12 34 56 78 on a little-endian host.
                    b = BitConverter.GetBytes((uint)value);
                    Array.Reverse(b);
                    return b;
                case "System.String":
                    v = System.Text.Encoding.Default.GetBytes((string)value);
                    b = new byte[v.Length + 1];
                    Array.Copy(v, b, v.Length);
                    return b;
                case "System.Boolean":
                    // A bool fills one register, with the high byte zero.
                    b = new byte[2] { 0, (bool)value ? (byte)1 : (byte)0 };
                    return b;
                default:
                    return new byte[0];
            }
        }

        /// <summary>
        /// Decodes this register's type at offset and undoes the big-endian order. The numeric
        /// cases return null when too few bytes remain, and any type without a case also gives
        /// null.
        /// </summary>
        public object GetValue(byte[] data, int offset)
        {
            object result = null;
            byte[] b = null;
            string rtype = Type.ToString();

            switch (rtype)
            {
                case "System.Byte[]":
                    // Length counts registers here, so Length 3 takes 6 bytes, or fewer if data
                    // ends early.
                    result = data.Skip(offset).Take(Length * 2).ToArray();
                    break;
                case "System.Single":
                    if (data.Length < offset + 4) return null;
                    b = new byte[4];
                    Array.Copy(data, offset, b, 0, 4);
                    Array.Reverse(b);
                    result = BitConverter.ToSingle(b, 0);
                    break;
                case "System.Int16":
                    if (data.Length < offset + 2) return null;
                    b = new byte[2];
                    Array.Copy(data, offset, b, 0, 2);
                    Array.Reverse(b);
                    result = BitConverter.ToInt16(b, 0);
                    break;
                case "System.UInt16":
                    if (data.Length < offset + 2) return null;
                    b = new byte[2];
                    Array.Copy(data, offset, b, 0, 2);
                    Array.Reverse(b);
                    result = BitConverter.ToUInt16(b, 0);
                    break;
                case "System.UInt32":
                    if (data.Length < offset + 4) return null;
                    b = new byte[4];
                    Array.Copy(data, offset, b, 0, 4);
                    Array.Reverse(b);
                    result = BitConverter.ToUInt32(b, 0);
                    break;
                case "System.String":
                    // Length is a byte count here, and the text stops at the first 0 or 255 byte,
                    // so 41 42 00 43 gives "AB".
                    byte[] stringBuffer = new byte[Length];
                    Array.Copy(data, offset, stringBuffer, 0, Length);
                    byte[] str = stringBuffer.TakeWhile(value => value > 0 && value < 255).ToArray();
                    result = System.Text.Encoding.Default.GetString(str);
                    break;
                case "System.Boolean":
                    // The value is the low byte, after the high byte at offset.
                    result = BitConverter.ToBoolean(data, offset + 1);
                    break;
            }
            return result;
        }

        /// <summary>
        /// The cast yields Address, not StartRegister.
        /// </summary>
        public static explicit operator int(ModbusRegister v)
        {
            return v.Address;
        }

        /// <summary>
        /// Appends a register element with name, address, channel and value, and returns xml itself
        /// rather than the new element. Byte arrays are written as comma-separated decimals; other
        /// values use ToString.
        /// </summary>
        public XmlNode ExportValue(XmlNode xml, int pvChannel, object value)
        {
            XmlElement node = xml.OwnerDocument.CreateElement("register");
            XmlAttribute att = xml.OwnerDocument.CreateAttribute("name");
            att.Value = Name;
            node.SetAttributeNode(att);

            att = xml.OwnerDocument.CreateAttribute("address");
            att.Value = Address.ToString();
            node.SetAttributeNode(att);

            att = xml.OwnerDocument.CreateAttribute("channel");
            att.Value = pvChannel.ToString();
            node.SetAttributeNode(att);

            att = xml.OwnerDocument.CreateAttribute("value");
            if (Type.ToString() == "System.Byte[]")
            {
                byte[] arr = (byte[])value;
                att.Value = String.Join(",", arr);
            }
            else
            {
                att.Value = value.ToString();
            }
            node.SetAttributeNode(att);

            xml.AppendChild(node);

            return xml;
        }

        /// <summary>
        /// Like the other overload but without a channel attribute, and the caller supplies the
        /// value already formatted.
        /// </summary>
        public XmlNode ExportValue(XmlNode xml, string value)
        {
            XmlElement node = xml.OwnerDocument.CreateElement("register");

            XmlAttribute att = xml.OwnerDocument.CreateAttribute("name");
            att.Value = Name;
            node.SetAttributeNode(att);

            att = xml.OwnerDocument.CreateAttribute("address");
            att.Value = Address.ToString();
            node.SetAttributeNode(att);

            att = xml.OwnerDocument.CreateAttribute("value");
            att.Value = value;
            node.SetAttributeNode(att);

            xml.AppendChild(node);

            return xml;
        }

        public static Tuple<ModbusRegister, object> ImportValue(XmlNode node, ModbusRegister reg)
        {
            object o = null;
            // A node without a value attribute makes the indexer return null, so this line throws.
            string att = node.Attributes["value"].Value;
            switch (reg.Type.ToString())
            {
                case "System.String":
                    // String registers come back as ASCII bytes, not as a string.
                    o = System.Text.Encoding.ASCII.GetBytes(att);
                    break;
                case "System.Byte[]":
                    // Parses the comma-separated decimals that ExportValue writes, e.g. "1,2".
                    o = att.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(byte.Parse).ToArray();
                    break;
                case "System.Int16":
                    short a;
                    // Text that fails to parse gives null instead of throwing, and TryParse uses
                    // the current culture. Types with no case, such as Boolean, also give null.
                    if (short.TryParse(att, out a))
                    {
                        o = a;
                    }
                    else
                    {
                        o = null;
                    }
                    break;

                case "System.UInt16":
                    ushort b;
                    if (ushort.TryParse(att, out b))
                    {
                        o = b;
                    }
                    else
                    {
                        o = null;
                    }
                    break;
                case "System.UInt32":
                    uint c;
                    if (uint.TryParse(att, out c))
                    {
                        o = c;
                    }
                    else
                    {
                        o = null;
                    }
                    break;
                case "System.Single":
                    float d;
                    if (float.TryParse(att, out d))
                    {
                        o = d;
                    }
                    else
                    {
                        o = null;
                    }
                    break;
            }

            return new Tuple<ModbusRegister, object>(reg, o);
        }
    }
}
