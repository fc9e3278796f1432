/*
 * Checks the wire format of the serializer and gateway framing through round trips and fixed byte
 * expectations. A request is encoded and compared against hand-built big-endian bytes. A hex
 * answer is decoded into nested fields and then re-encoded to the same string. A struct with every
 * bit width is sent through bytes and back while the process time zone is switched. Frame encoding
 * is checked only on its last four bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Classes;
using Serializer;
using TempReportCore.UnitTests;
using Xunit;

namespace TempReportCore.Tests
{
    /// <summary>
    /// xUnit never runs tests in the same named collection in parallel, which matters because one
    /// test here changes the process-wide TZ variable.
    /// </summary>
    [Collection("Gateway")]
    public class ProtocolTests
    {
        private static readonly DateTime Epoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The bit codings that no answer of the library reads yet, a one-bit byte, and a date left unset
        /// </summary>
        public class OddBits : SerializedStuct
        {
            [SerializedType(Coding.Bits1)]
            public byte Flag { get; set; }

            [SerializedType(Coding.Bits5)]
            public byte Five { get; set; }

            [SerializedType(Coding.Bits6)]
            public byte Six { get; set; }

            [SerializedType(Coding.Bits7)]
            public byte Seven { get; set; }

            [SerializedType(Coding.DateTime01012001)]
            public DateTime Unset { get; set; }
        }

        [Fact]
        public void SelfTestsOfTheLibraryPass()
        {
            // The library runs its own checks, and this fact passes if that call throws nothing.
            UnitTestEngine.startTest();
        }

        [Fact]
        public void RequestSerializesCommandGroupSerialAndSecondsSince2001()
        {
            DateTime time = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            byte[] bytes = new SetNodeTimeRequest() { Group = 2, NodeSerialID = 0x0A0B0C, NewDateTime = time }.ToBytes();

            // The cast truncates fractional seconds. The expected bytes put the command and group
            // first, then the serial 0x0A0B0C as three big-endian bytes, then these seconds as
            // four big-endian bytes.
            uint seconds = (uint)(time - Epoch).TotalSeconds;
            Assert.Equal(new byte[] { (byte)CommandType.SetDateTime, 2, 0x0A, 0x0B, 0x0C,
                (byte)(seconds >> 24), (byte)(seconds >> 16), (byte)(seconds >> 8), (byte)seconds }, bytes);
        }

        [Fact]
        public void AnswerDecodesNestedStructsBitsAndNullDateAndEncodesBack()
        {
            uint seconds = 800000000;
            // Fields are big-endian hex, so 0BB8 is the 3000 asserted for Bvolt. Format X8 writes
            // 800000000 as eight uppercase digits.
            string hex = "3002" + "0BB8" + "000104D307" + "FF00000000" + "FF00000000" + "0003" + "89"
                + seconds.ToString("X8") + "00000000";

            GetNodeStatusAnswer answer = SerializedStuct.fromString<GetNodeStatusAnswer>(hex);

            Assert.Equal(2, answer.LogStat);
            Assert.Equal(3000, answer.Bvolt);
            Assert.Equal(DataFormat.TEMP_M100_P309, answer.Sensor1.Format);
            Assert.Equal("T 23.5°C", answer.Sensor1.FormatedValue);
            Assert.Equal(MeasurementPeriod._1_Min, answer.Sensor1.Period);
            Assert.False(answer.Sensor2.isExist);
            Assert.Equal(3, answer.Pages);
            Assert.Equal(MeasurementPeriod._5_Min, answer.ReportDescription.ReportPeriod);
            Assert.True(answer.ReportDescription.IsDatalogReportEnabled);
            // ToUniversalTime lets the check hold whether the decoded time comes back as local or
            // UTC.
            Assert.Equal(Epoch.AddSeconds(seconds), answer.NodeTime.ToUniversalTime());
            Assert.Null(answer.InfoTimeStamp);
            // Equality with the input shows the encoding keeps both case and field order.
            Assert.Equal(hex, answer.ToString());
        }

        [Fact]
        public void EveryBitCodingAndAnUnsetDateRoundTripWestOfUtc()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            // Clearing the cache makes TimeZoneInfo.Local read the new zone, which has a negative
            // UTC offset.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Each value is within its width: 21 is at most 31, 42 is at most 63, and 99 is at
                // most 127. Unset keeps DateTime.MinValue.
                byte[] bytes = new OddBits() { Flag = 1, Five = 21, Six = 42, Seven = 99 }.ToBytes();
                OddBits back = SerializedStuct.fromBytes<OddBits>(bytes);

                Assert.Equal(new byte[] { 1, 21, 42, 99 }, new[] { back.Flag, back.Five, back.Six, back.Seven });
                Assert.Equal(DateTime.MinValue, back.Unset);
            }
            finally
            {
                // A null saved value removes TZ again, and the second cache clear lets later code
                // see the restored zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void LanFrameEscapesACrcThatEndsInAnEscapeByte()
        {
            // Skip(4) leaves only the frame tail, where each one-byte payload yields a different
            // escape code after 0x1B.
            Assert.Equal(new byte[] { 0x1B, 0x04, 0x1B, 0x03 }, EthernetGatewayFactory.EncodeMessage(new List<byte>() { 131 }).Skip(4));
            Assert.Equal(new byte[] { 0x1B, 0x06, 0x1B, 0x03 }, EthernetGatewayFactory.EncodeMessage(new List<byte>() { 176 }).Skip(4));
        }
    }
}
