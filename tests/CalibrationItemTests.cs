/*
 * Checks that a calibration item shows each value format as text after it is set. It also checks
 * how setting raw bytes of the wrong length affects the item.
 */
using System;
using Fenmelin.Modbus;
using Xunit;
using static Fenmelin.Modbus.ModbusCalibrationItem;

namespace Fenmelin.Tests
{
    public class CalibrationItemTests
    {
        /// <summary>
        /// Builds a PartInfo item of the given type, sets it from text and returns the text it
        /// shows.
        /// </summary>
        private static string ShownAfter(RegisterValueType type, string text, int maxSize = 4)
        {
            var item = new ModbusCalibrationItem("item", 0, type, RegisterType.PartInfo, "", maxSize);
            item.setValue(text);
            return item.getStringValue();
        }

        [Fact]
        public void EachFormatShowsTheValueItWasSet()
        {
            Assert.Equal("1.5", ShownAfter(RegisterValueType.Float, "1.5"));
            Assert.Equal("65535", ShownAfter(RegisterValueType.U16, "65535"));
            Assert.Equal("4000000000", ShownAfter(RegisterValueType.U32, "4000000000"));
            // Noon keeps the same calendar day in UTC for any time zone within 12 hours.
            Assert.Equal(new DateTime(2024, 3, 15).ToShortDateString(), ShownAfter(RegisterValueType.Date, "2024-03-15 12:00"));
            // A maxSize of 5 cuts "SN-12345" to its first five characters.
            Assert.Equal("SN-12", ShownAfter(RegisterValueType.String, "SN-12345", 5));
            // The shown text stops at the tab, leaving "AB".
            Assert.Equal("AB", ShownAfter(RegisterValueType.String, "AB\tCD", 8));

            var time = new ModbusCalibrationItem("uptime", 0, RegisterValueType.Time);
            time.setValue(3725u);
            // 3725 seconds is 1 h, 2 min and 5 s.
            Assert.Equal("01:02:05", time.getStringValue());
            time.setValue(86400u);
            // 86400 seconds, one full day, shows as 00:00:00.
            Assert.Equal("00:00:00", time.getStringValue());
            time.setValue(BitConverter.GetBytes(60u));
            Assert.Equal("00:01:00", time.getStringValue());
        }

        [Fact]
        public void OversizedBufferIsRefusedAndShortBufferShowsError()
        {
            var item = new ModbusCalibrationItem("count", 0, RegisterValueType.U32);
            item.setValue(7u);
            // Five bytes exceed the four-byte U32, so the value stays 7 and Size stays 4.
            item.setValue(new byte[5]);
            Assert.Equal("7", item.getStringValue());
            Assert.Equal(4, item.Size);

            // Two bytes are too few, and the item shows "Error" instead of a number.
            item.setValue(new byte[2]);
            Assert.Equal("Error", item.getStringValue());
        }
    }
}
