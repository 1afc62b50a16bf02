/*
 * Checks how ModbusRegister decodes a block of bytes by the type of each register's default value.
 * It also checks that sorting orders registers by start address, that an unsupported default type
 * is refused, and that values exported to XML import back unchanged. For byte[] and string
 * registers, the imported value is a byte array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Fenmelin.Modbus;
using Xunit;

namespace Fenmelin.Tests
{
    public class ModbusRegisterTests
    {
        /// <summary>
        /// The type of value chooses the decoding, and length is the register span.
        /// </summary>
        private static ModbusRegister Register(string name, int start, int length, object value)
        {
            return new ModbusRegister(name, start, length, value, RegisterDatalogType.Data);
        }

        [Fact]
        public void GetValuesDecodesABlockReadInRegisterOrder()
        {
            // The list is built out of order on purpose, so that Sort is what puts it in address
            // order.
            var registers = new List<ModbusRegister>
            {
                Register("flag", 8, 1, false),
                Register("text", 6, 4, ""),
                Register("serial", 4, 2, 0u),
                Register("offset", 3, 1, (short)0),
                Register("count", 2, 1, (ushort)0),
                new ModbusRegister("gain", 0, 0f),
            };
            registers.Sort();
            Assert.Equal(new[] { 0, 2, 3, 4, 6, 8 }, registers.Select(r => r.StartRegister));

            // Each value sits at byte offset 2 × StartRegister. For example, the uint at register
            // 4 starts at byte 8, and the flag at register 8 starts at byte 16.
            byte[] block =
            {
                0x3F, 0xC0, 0x00, 0x00,     // float 1.5
                0x04, 0xD2,                 // ushort 1234
                0xFF, 0xFE,                 // short -2
                0x01, 0x02, 0x03, 0x04,     // uint 0x01020304
                0x41, 0x42, 0x00, 0x00,     // "AB"
                0x00, 0x01,                 // true
            };
            // The result maps each register to its decoded value. Trailing zero bytes of the text
            // are dropped, leaving "AB".
            var values = ModbusRegister.GetValues(registers, block, 0);

            Assert.Equal(new object[] { 1.5f, (ushort)1234, (short)-2, 0x01020304u, "AB", true }, registers.Select(r => values[r]));
            // GetBytes produces the same big-endian bytes the block holds for that uint.
            Assert.Equal(block.Skip(8).Take(4), ModbusRegister.GetBytes(0x01020304u));
        }

        [Fact]
        public void UnknownDefaultValueTypeThrows()
        {
            // An int default value is not a supported type, and the constructor throws a plain
            // Exception.
            Assert.Throws<Exception>(() => Register("bad", 0, 2, 5));
        }

        [Fact]
        public void ExportedValuesImportBack()
        {
            var doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("registers"));
            var exported = new List<Tuple<ModbusRegister, object>>
            {
                Tuple.Create(new ModbusRegister("gain", 0, 0f), (object)2.5f),
                Tuple.Create(Register("count", 2, 1, (ushort)0), (object)(ushort)1234),
                Tuple.Create(Register("offset", 3, 1, (short)0), (object)(short)-2),
                Tuple.Create(Register("serial", 4, 2, 0u), (object)4000000000u),
                Tuple.Create(Register("table", 6, 2, new byte[0]), (object)new byte[] { 1, 20, 255 }),
            };
            // Each export adds one child node under root, tagged with channel 1.
            foreach (var e in exported)
                e.Item1.ExportValue(root, 1, e.Item2);
            var name = Register("name", 10, 8, "");
            // This overload takes no channel.
            name.ExportValue(root, "FM-100");

            var nodes = root.ChildNodes.Cast<XmlNode>().ToList();
            Assert.Equal("1", nodes[0].Attributes["channel"].Value);
            for (int i = 0; i < exported.Count; i++)
            {
                // Importing returns the register instance it was given, paired with the value read
                // from the node.
                var imported = ModbusRegister.ImportValue(nodes[i], exported[i].Item1);
                Assert.Same(exported[i].Item1, imported.Item1);
                Assert.Equal(exported[i].Item2, imported.Item2);
            }
            // A string register imports back as its ASCII bytes, not as a string.
            Assert.Equal(System.Text.Encoding.ASCII.GetBytes("FM-100"), ModbusRegister.ImportValue(nodes[5], name).Item2);
        }
    }
}
