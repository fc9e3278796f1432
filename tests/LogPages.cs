/*
 * Builds in-memory log pages for the offline parser tests, with no logger or gateway involved.
 * Page adds a header and zero padding to 256 bytes, Special frames a message with escapes, and
 * Mission combines these into one page. Temperatures and Humidities hold the readings the tests
 * expect to decode from that page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TempReportCore.Tests
{
    /// <summary>
    /// Builds log pages as a logger writes them: log id, page number, then special messages and data records
    /// </summary>
    public static class LogPages
    {
        /// <summary>
        /// Kept in UTC, so tests compare parsed dates with it directly and call ToLocalTime where
        /// the library works in local time.
        /// </summary>
        public static readonly DateTime Start = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);

        public static byte[] Page(int number, params byte[][] messages)
        {
            // Header 1, 0, 0, then the page number cut to a byte. More than 256 bytes of messages
            // would make the padding size negative, and the array creation would throw.
            List<byte> page = new List<byte>() { 1, 0, 0, (byte)number };
            page.AddRange(messages.SelectMany(m => m));
            return page.Concat(new byte[256 - page.Count]).ToArray();
        }

        public static byte[] Special(params byte[] content)
        {
            List<byte> message = new List<byte>() { 0x1B, 0x01 };
            // Escaping keeps a zero inside the content from ending the message. For example,
            // content 05 00 1B gives 1B 01 05 1B 02 1B 04 00.
            message.AddRange(content.SelectMany(b => b == 0 ? new byte[] { 0x1B, 0x02 } : b == 0x1B ? new byte[] { 0x1B, 0x04 } : new[] { b }));
            message.Add(0);
            return message.ToArray();
        }

        public static byte[] Text(byte type, string text)
        {
            return Special(new[] { type }.Concat(Encoding.UTF8.GetBytes(text)).ToArray());
        }

        public static byte[] Seconds(DateTime time)
        {
            // Whole seconds since the fixed DateTime in the code, written big-endian. For example,
            // 300 s (0x12C) gives 00 00 01 2C.
            uint s = (uint)(time - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return new[] { (byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8), (byte)s };
        }

        /// <summary>
        /// A mission started at Start: sensor 1 temperature every minute, sensor 2 humidity every 5 minutes, with
        /// records of every DENC and DLEN kind: 15 readings of sensor 1 (last at +14 min) and 2 of sensor 2
        /// </summary>
        public static byte[] Mission()
        {
            return Page(0,
                Special(new byte[] { 0x01 }.Concat(Seconds(Start)).Concat(new byte[] { 0, 0xFF, 7, 1, 9, 2, 0, 0xFF }).ToArray()),
                Text(0x09, "Cold room"),
                Text(0x08, "Line A\nShift 2"),
                new byte[] { 0x40, 0x41, 0xBF },
                new byte[] { 0x41, 0x41, 0xBF, 2 },
                new byte[] { 0x42, 0x41, 0xBF, 0xF9, 0xAA },
                new byte[] { 0x49, 0x41, 0xC0, 0, 3 },
                new byte[] { 0x50, 0x02, 0x01, 0xC7 },
                new byte[] { 0x50, 0x03, 0x01, unchecked((byte)~0xC8) },
                Special(new byte[] { 0x14 }.Concat(Seconds(Start.AddMinutes(14))).Concat(new byte[] { 0xFF, 0xFF, 0, 0, 0x02, 0x1C, 0xFF, 0xFF }).ToArray()));
        }

        public static readonly double[] Temperatures = { 21.5, 21.5, 21.5, 21.5, 21.6, 21.7, 21.7, 21.6, 21.6, 21.6, 21.6, 21.6, 21.6, 21.6, 21.6 };
        public static readonly double[] Humidities = { 45.5, 45.6 };

        public static byte[] Corrupt()
        {
            // Page 1 with a second record that the parser rejects. DataLog throws
            // CorruptedLogException for it, and the count helpers give 0.
            return Page(1, new byte[] { 0x40, 0x41, 0xBF }, new byte[] { 0x40, 0x40, 0x00 });
        }
    }
}
