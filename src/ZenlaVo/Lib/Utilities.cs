/*
 * Groups static helpers used across the program: decoding packed integers and bit groups, MD5
 * digests, DES encryption with Base64 wrapping, hex parsing and dumps, duration text,
 * Unix-millisecond time conversion, install-path lookup in the registry, and HTTP requests routed
 * through a proxy chosen from application settings. Most helpers keep no state; the shared state
 * is the cached number format and the default proxy captured on the first GetProxy call. BitSplit
 * reads bits directly, while BitSplit_Old treats the bytes as one BigNumber and divides it
 * repeatedly, which pads the first value instead of the last. Methods marked with the Test
 * attribute check ZenlavoInt2Int and BitSplit against fixed vectors.
 */
using System;
using System.Net;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace ZenlaVo.Lib
{
    public static class Utilities
    {
        public const int ALARM_HIGH = 1;
        public const int ALARM_LOW = 0;

        public delegate double AnonymousDelegate();
        /// <summary>
        /// Inside Utilities this delegate hides System.Action, so an unqualified Action in this
        /// class names this parameterless void delegate.
        /// </summary>
        public delegate void Action();

        /// <summary>
        /// Runs the delegate on the calling thread and returns its value; exceptions thrown by it
        /// reach the caller unchanged.
        /// </summary>
        public static double GetDelegateDoubleResult(AnonymousDelegate function)
        {
            return function();
        }

        /// <summary>
        /// Lazily yields consecutive copies of bArray, each intBufforLengt bytes long except
        /// possibly the last, which holds the remainder; an empty array yields nothing. Because it
        /// is an iterator, no work or exception happens until enumeration.
        /// </summary>
        public static IEnumerable<byte[]> ArraySplit(byte[] bArray, int intBufforLengt)
        {
            int i = bArray.Length,
                x = 0;

            byte[] dest = null;
            // Full-size chunks are emitted only while more bytes remain beyond the chunk: for 10
            // bytes and size 4 this yields [0..3] and [4..7] and stops at x = 2; for 8 bytes it
            // yields only [0..3], leaving the last full chunk to the remainder branch.
            for (; i > ((x + 1) * intBufforLengt); x++)
            {
                dest = new byte[intBufforLengt];
                Array.Copy(bArray, x * intBufforLengt, dest, 0, intBufforLengt);
                yield return dest;
            }

            // r is what the loop left over, from 1 to intBufforLengt bytes for a non-empty array:
            // 10 - 2*4 = 2 in the first example, 8 - 1*4 = 4 in the second.
            int r = i - x * intBufforLengt;
            if (r > 0)
            {
                dest = new byte[r];
                Array.Copy(bArray, x * intBufforLengt, dest, 0, r);

                yield return dest;
            }
        }

        /// <summary>
        /// Returns the install folder from the InstallPath value under the local-machine key,
        /// falling back to the built-in default when the key or value is absent; either way the
        /// result ends in a backslash so callers can append names to it.
        /// </summary>
        public static string getViewerPath()
        {
            String def = @"C:\T-TECW\";
            String rtn = def;

            Microsoft.Win32.RegistryKey root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
            if (root != null)
            {
                Microsoft.Win32.RegistryKey hkey = root.OpenSubKey(@"SOFTWARE\Temperature Technology\T-TECW");
                if (hkey != null)
                {
                    rtn = (String)hkey.GetValue("InstallPath");
                    if (rtn == null)
                        rtn = def;
                    else
                        rtn += "\\";
                    hkey.Close();
                }
                // The local-machine root is closed whether or not the subkey existed.
                root.Close();
            }

            return rtn;
        }

        /// <summary>
        /// Builds &lt;viewer path&gt;\Logs\&lt;serial&gt;, e.g. the default path with serial 1234
        /// gives C:\T-TECW\Logs\1234.
        /// </summary>
        public static string getLogsPath(int serial)
        {
            return Path.Combine(Path.Combine(getViewerPath(), "Logs"), serial.ToString());
        }

        /// <summary>
        /// Lazily creates one shared copy of the invariant number format with '.' as decimal
        /// separator and returns the same instance on every later call, so a caller that changes it
        /// changes it for all callers.
        /// </summary>
        public static NumberFormatInfo getNumberInfo()
        {
            if (_numberFormat == null)
            {
                _numberFormat = (NumberFormatInfo)(CultureInfo.InvariantCulture.NumberFormat.Clone());
                _numberFormat.NumberDecimalSeparator = ".";
            }
            return _numberFormat;
        }

        /// <summary>
        /// Picks the largest unit that divides the duration exactly: 7200 gives (2, "hrs"), 120
        /// gives (2, "min"), 90 gives (90, "sec") because 90 is not a whole number of minutes. Zero
        /// and negative values fall through to seconds.
        /// </summary>
        public static KeyValuePair<int, string> TranslateSeconds(int amountOfSeconds)
        {
            if (amountOfSeconds >= 3600 && amountOfSeconds % 3600 == 0)
                return new KeyValuePair<int, string>(amountOfSeconds / 3600, "hrs");
            else if (amountOfSeconds >= 60 && amountOfSeconds % 60 == 0)
                return new KeyValuePair<int, string>(amountOfSeconds / 60, "min");
            else
                return new KeyValuePair<int, string>(amountOfSeconds, "sec");
        }

        /// <summary>
        /// Same unit choice as TranslateSeconds but with one-letter suffixes: 7200 gives (2, "h"),
        /// 90 gives (90, "s").
        /// </summary>
        public static KeyValuePair<int, string> TranslateSecondsMin(int amountOfSeconds)
        {
            if (amountOfSeconds >= 3600 && amountOfSeconds % 3600 == 0)
                return new KeyValuePair<int, string>(amountOfSeconds / 3600, "h");
            else if (amountOfSeconds >= 60 && amountOfSeconds % 60 == 0)
                return new KeyValuePair<int, string>(amountOfSeconds / 60, "m");
            else
                return new KeyValuePair<int, string>(amountOfSeconds, "s");
        }

        /// <summary>
        /// The logger uses a custom int which must be translated to a regular int.
        /// The highest bit is the sign: 1 is plus, 0 is minus.
        /// </summary>
        public static int ZenlavoInt2Int(int bits, int zenlavoInt)
        {
            // Reads the top bit of the bits-wide field as the sign. For bits = 8 and input 255:
            // sign = 1, result = 255 - 128 = 127; for input 127: sign = 0, result stays 127 and is
            // negated to -127.
            int sign = (zenlavoInt >> (bits - 1)) & 0x1;
            // Clearing only the sign bit leaves the magnitude; bits above the field are not
            // masked, so the input must already fit in bits bits. A clear sign with zero magnitude
            // still gives 0.
            int result = zenlavoInt - (sign << (bits - 1));
            if (sign != 1)
                result *=-1;

            return result;
        }

        /// <summary>
        /// Checks both signs and zero for field widths 2, 3 and 8, including that 128 in an 8-bit
        /// field (sign set, magnitude 0) decodes to 0.
        /// </summary>
        [TempReportCore.UnitTests.Test]
        public static void ZenlavoInt2IntTest()
        {
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(1, ZenlavoInt2Int(2, 3));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(-1, ZenlavoInt2Int(2, 1));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(0, ZenlavoInt2Int(2, 2));

            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(3, ZenlavoInt2Int(3, 7));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(-3, ZenlavoInt2Int(3, 3));

            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(-127, ZenlavoInt2Int(8, 127));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(0, ZenlavoInt2Int(8, 128));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(127, ZenlavoInt2Int(8, 255));
        }

        [TempReportCore.UnitTests.Test]
        public static void BitSplitTest2()
        {
            // Eight zero bytes are 64 bits, so the expected count is ceil(64 / n): 64 / 5 = 12.8
            // gives 13, since the last partial group is padded to a full value.
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(64, BitSplit(1, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })).Count);
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(32, BitSplit(2, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })).Count);
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(22, BitSplit(3, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })).Count);
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(16, BitSplit(4, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })).Count);
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(13, BitSplit(5, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })).Count);
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(11, BitSplit(6, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })).Count);
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(10, BitSplit(7, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })).Count);
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(8, BitSplit(8, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })).Count);
        }

        [TempReportCore.UnitTests.Test]
        public static void BitSplitTest3()
        {
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 0, 0, 0, 0, 0, 0, 0, 0 }), BitSplit(2, new List<byte>(new byte[] { 0, 0 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 0, 0, 0, 0, 0, 0, 0, 0 }), BitSplit(3, new List<byte>(new byte[] { 0, 0, 0 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 0, 0, 0, 0, 0, 0, 0, 0 }), BitSplit(4, new List<byte>(new byte[] { 0, 0, 0, 0 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 0, 0, 0, 0, 0, 0, 0, 0 }), BitSplit(5, new List<byte>(new byte[] { 0, 0, 0, 0, 0 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 0, 0, 0, 0, 0, 0, 0, 0 }), BitSplit(6, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 0, 0, 0, 0, 0, 0, 0, 0 }), BitSplit(7, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 0, 0, 0, 0, 0, 0, 0, 0 }), BitSplit(8, new List<byte>(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })));
        }

        [TempReportCore.UnitTests.Test]
        public static void BitSplitTest4()
        { //00010010 00110100
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 0, 1, 0, 2, 0, 3, 1, 0 }), BitSplit(2, new List<byte>(new byte[] { 18, 52 })));
            // 69, 0, 55 is 01000101 00000000 00110111; read three bits at a time from the left
            // this is 010 001 010 000 000 000 110 111, i.e. 2, 1, 2, 0, 0, 0, 6, 7.
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 2, 1, 2, 0, 0, 0, 6, 7 }), BitSplit(3, new List<byte>(new byte[] { 69, 0, 55 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 8, 6, 10, 4, 0, 0, 2, 12 }), BitSplit(4, new List<byte>(new byte[] { 134, 164, 0, 44 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 4, 13, 19, 11, 25, 7, 29, 24 }), BitSplit(5, new List<byte>(new byte[] { 35, 102, 188, 159, 184 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 33, 48, 16, 16, 63, 48, 0, 36 }), BitSplit(6, new List<byte>(new byte[] { 135, 4, 16, 255, 0, 36 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 33, 77, 25, 73, 1, 16, 0, 18 }), BitSplit(7, new List<byte>(new byte[] { 67, 52, 204, 144, 36, 0, 18 })));
            TempReportCore.UnitTests.UnitTestEngine.AssertEquals(new List<int>(new int[] { 36, 117, 160, 181, 250, 100, 152, 70 }), BitSplit(8, new List<byte>(new byte[] { 36, 117, 160, 181, 250, 100, 152, 70 })));
        }

        /// <summary>
        /// Encoding.ASCII turns every non-ASCII character into '?', so strings differing only in
        /// such characters give the same value.
        /// </summary>
        public static UInt32 CalculateMD5HashUInt(string input)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(input);
            return CalculateMD5HashUInt(bytes);
        }

        public static UInt32 CalculateMD5HashUInt(byte[] inputBytes)
        {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(inputBytes);
            
            // Packs the first four digest bytes little-endian: a digest starting 12 34 56 78 (hex)
            // gives 0x78563412. MD5 digests are 16 bytes, so all four branches run.
            UInt32 ret = 0;
            if (hash.Length >= 1)
                ret = hash[0];
            if (hash.Length >= 2)
                ret += (UInt32)hash[1] << 8;
            if (hash.Length >= 3)
                ret += (UInt32)hash[2] << 16;
            if (hash.Length >= 4)
                ret += (UInt32)hash[3] << 24;
            return ret;
        }

        /// <summary>
        /// Returns the digest as 32 uppercase hex digits, two per byte in digest order.
        /// </summary>
        public static string CalculateMD5Hash(byte[] inputBytes)
        {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of all lines joined with no separator, so ["ab", "c"] and ["a",
        /// "bc"] give the same digest; an empty list gives the digest of no bytes.
        /// </summary>
        public static string CalculateMD5Hash(List<string> inputLines)
        {
            using (MemoryStream inputStream = new MemoryStream())
            {
                foreach (string inputLine in inputLines)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(inputLine);
                    inputStream.Write(bytes, 0, bytes.Length);
                }
                // ComputeHash reads from the current position, which after writing is the end;
                // without rewinding the result would be the digest of empty input.
                inputStream.Seek(0, SeekOrigin.Begin);



                MD5 md5 = MD5.Create();
                byte[] hash = md5.ComputeHash(inputStream);

                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Uses ASCII, not UTF-8 as the list overload does, so a string containing non-ASCII
        /// characters hashes differently here than as a one-item list.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds one big integer from the bytes (first byte most significant) and peels base-2^n
        /// digits off its low end, so any padding falls in the first value. For n = 3 and the
        /// single byte 255 (octal 377) it returns 3, 7, 7, whereas BitSplit returns 7, 7, 6.
        /// </summary>
        public static List<int> BitSplit_Old(int n, List<byte> data)
        {
            BigNumber B1 = new BigNumber();
            foreach (byte dB in data)
                B1.pushBit(dB, 256);

            // One output per started n-bit group: 8 bytes with n = 5 gives ceil(64 / 5) = 13.
            int countOfOuput = (int)Math.Ceiling((data.Count * 8.0f) / n);
            List<int> res = new List<int>();

            int baine = (int)Math.Pow(2, n);
            for (int i = 0; i < countOfOuput; i++)
                res.Add(B1.popBit(baine));
            // Digits are popped least significant first; reversing puts them in reading order.
            res.Reverse();
            return res;
        }

        /// <summary>
        /// Reads the bytes as one bit stream, most significant bit of each byte first, and emits
        /// every n consecutive bits as an int with the first bit highest. A trailing partial group
        /// is padded with zero bits on the right, so the output has ceil(8 * count / n) entries;
        /// empty data gives an empty list. Widths above 16 are rejected.
        /// </summary>
        public static List<int> BitSplit(int n, List<byte> data)
        {
            if (n > 16)
                throw new Exception("Not supported!");

            List<int> res = new List<int>();
            int shiftCounter = 0;
            ulong currentRes = 0;
            foreach (byte d in data)
            {
                int currentByte = d;
                for (int j = 0; j < 8; j++)
                {
                    // Copies the current top bit of the byte into the lowest bit of the
                    // accumulator; the shifts below move both on to the next bit.
                    if ((currentByte & 0x80) == 0x80)
                        currentRes |= 1;
                    shiftCounter++;
                    // A group is complete after n bits; it is stored before the accumulator shift
                    // so its value is exactly the n bits read, and after the reset the shift keeps
                    // it zero.
                    if (shiftCounter == n)
                    {
                        res.Add((int)currentRes);
                        currentRes = 0;
                        shiftCounter = 0;
                    }

                    currentByte <<= 1;
                    currentRes <<= 1;
                }
            }

            // The accumulator was already shifted once after the last real bit, so each further
            // count adds one zero bit: with n = 3 and leftover bits 11, one step gives 110 = 6.
            while (shiftCounter != 0)
            {
                shiftCounter++;
                if (shiftCounter == n)
                {
                    res.Add((int)currentRes);
                    currentRes = 0;
                    shiftCounter = 0;
                }

                currentRes <<= 1;
            }

            return res;
        }

        /// <summary>
        /// Parses pairs of hex digits, high nibble first, into bytes: "1Fa0" gives 0x1F, 0xA0. Null
        /// input returns null and an odd number of digits throws.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            if (hex == null)
                return null;
            if ((hex.Length % 2) == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < (hex.Length >> 1); i++)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Maps by character code: '0'-'9' minus 48, 'A'-'F' minus 55, 'a'-'f' minus 87, so 'B' and
        /// 'b' both give 11.
        /// </summary>
        public static int GetHexVal(char hex)
        {
            int val = hex;
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        public static string HexDump(byte[] bytes)
        {
            return HexDump(bytes, 16);
        }

        /// <summary>
        /// Formats bytes as rows of an eight-digit hex offset, the hex bytes with an extra gap
        /// after every eight, and the same bytes as characters, each row ending in
        /// Environment.NewLine. Null gives "&lt;null&gt;" and an empty array gives an empty string.
        /// </summary>
        public static string HexDump(byte[] bytes, int bytesPerLine)
        {
            if (bytes == null) return "<null>";
            int bytesLength = bytes.Length;

            char[] HexChars = "0123456789ABCDEF".ToCharArray();

            int firstHexColumn =
                  8                   // 8 characters for the address
                + 3;                  // 3 spaces

            // For 16 bytes per line: 11 + 48 + 1 + 2 = 62, so the character column starts at 62
            // and a row is 62 + 16 + newline characters wide.
            int firstCharColumn = firstHexColumn
                + bytesPerLine * 3       // - 2 digit for the hexadecimal value and 1 space
                + (bytesPerLine - 1) / 8 // - 1 extra space every 8 characters from the 9th
                + 2;                  // 2 spaces 

            int lineLength = firstCharColumn
                + bytesPerLine           // - characters to show the ascii value
                + Environment.NewLine.Length; // Carriage return and line feed (should normally be 2)

            // One row buffer, pre-filled with spaces and ending in the newline, is overwritten for
            // every row; Append copies its characters, so reusing it does not alter rows already
            // added.
            char[] line = (new String(' ', lineLength - Environment.NewLine.Length) + Environment.NewLine).ToCharArray();
            int expectedLines = (bytesLength + bytesPerLine - 1) / bytesPerLine;
            StringBuilder result = new StringBuilder(expectedLines * lineLength);

            for (int i = 0; i < bytesLength; i += bytesPerLine)
            {
                // The offset of the row's first byte, written as eight hex digits from the highest
                // nibble down.
                line[0] = HexChars[(i >> 28) & 0xF];
                line[1] = HexChars[(i >> 24) & 0xF];
                line[2] = HexChars[(i >> 20) & 0xF];
                line[3] = HexChars[(i >> 16) & 0xF];
                line[4] = HexChars[(i >> 12) & 0xF];
                line[5] = HexChars[(i >> 8) & 0xF];
                line[6] = HexChars[(i >> 4) & 0xF];
                line[7] = HexChars[(i >> 0) & 0xF];

                int hexColumn = firstHexColumn;
                int charColumn = firstCharColumn;

                for (int j = 0; j < bytesPerLine; j++)
                {
                    // Skips one column before bytes 8, 16 and so on, matching the (bytesPerLine -
                    // 1) / 8 extra spaces counted in the width.
                    if (j > 0 && (j & 7) == 0) hexColumn++;
                    // Past the end of the data, the last row's unused slots are blanked so text
                    // from the previous row does not remain in the reused buffer.
                    if (i + j >= bytesLength)
                    {
                        line[hexColumn] = ' ';
                        line[hexColumn + 1] = ' ';
                        line[charColumn] = ' ';
                    }
                    else
                    {
                        byte b = bytes[i + j];
                        line[hexColumn] = HexChars[(b >> 4) & 0xF];
                        line[hexColumn + 1] = HexChars[b & 0xF];
                        // Control bytes below 32 print as '.'; every other byte is cast straight
                        // to a char.
                        line[charColumn] = (b < 32 ? '.' : (char)b);
                    }
                    hexColumn += 3;
                    charColumn++;
                }
                result.Append(line);
            }
            return result.ToString();
        }

        /// <summary>
        /// Cache for getNumberInfo; null until its first call.
        /// </summary>
        static NumberFormatInfo _numberFormat = null;

        /// <summary>
        /// Set together with oldProxy on the first GetProxy call so the default proxy is read only
        /// once.
        /// </summary>
        private static bool isOldProxySet = false;
        private static IWebProxy oldProxy = null;
        /// <summary>
        /// Chooses the proxy from settings: the captured default, or a new WebProxy for the custom
        /// host and port; credentials, when enabled, are set on whichever was chosen, including the
        /// shared captured default. IsNoProxy is checked last and overrides both by returning null.
        /// </summary>
        public static IWebProxy GetProxy()
        {
            if (!isOldProxySet)
            {
                oldProxy = WebRequest.DefaultWebProxy;
                isOldProxySet = true;
            }

            IWebProxy webProxy = oldProxy;
            if (TempReportCore.Settings.IsUseCustomProxy)
            {
                // int.Parse throws when the stored port is not a whole number, so a bad setting
                // fails here rather than at request time.
                webProxy = new WebProxy(TempReportCore.Settings.ProxyHost, int.Parse(TempReportCore.Settings.ProxyPort));
            }

            if (TempReportCore.Settings.IsUseCustomProxyCredentials)
            {
                webProxy.Credentials = new NetworkCredential(TempReportCore.Settings.ProxyUserName, TempReportCore.Settings.ProxyPassword);
            }

            // A null proxy on an HttpWebRequest means connecting directly, bypassing any system
            // proxy.
            if (TempReportCore.Settings.IsNoProxy)
                return null;
            else
                return webProxy;
        }
        /// <summary>
        /// The cast throws InvalidCastException when the URL's scheme does not produce an
        /// HttpWebRequest, such as a file URL.
        /// </summary>
        public static HttpWebRequest CreateNetworkRequest(string url)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            httpWebRequest.Proxy = Utilities.GetProxy();
            return httpWebRequest;
        }

        /// <summary>
        /// Breaks a duration into years of 365 days, months of 2635200 seconds (30.5 days), weeks,
        /// days, hours, minutes and seconds, each taken from what the larger units left. Each
        /// non-zero unit is appended with a leading space and pluralised above one, so 90061 gives
        /// " 1 day 1 hour 1 minute 1 second". Zero or negative input gives an empty string.
        /// </summary>
        public static string secondsToString(long totalSeconds)
        {
            long years = totalSeconds / (3600 * 24 * 365);
            totalSeconds -= years * (3600 * 24 * 365);

            long months = totalSeconds / 2635200;
            totalSeconds -= months * 2635200;

            long weeks = totalSeconds / (3600 * 24 * 7);
            totalSeconds -= weeks * (3600 * 24 * 7);

            long days = totalSeconds / (3600 * 24);
            totalSeconds -= days * (3600 * 24);

            long hours = totalSeconds / 3600;
            totalSeconds -= hours * 3600;

            long minutes = totalSeconds / 60;
            totalSeconds -= minutes * 60;

            long seconds = totalSeconds;

            string retVal = "";
            if (years > 0)
                retVal += " " + years + " year";
            if (years > 1)
                retVal += "s";
            if (months > 0)
                retVal += " " + (months) + " month";
            if (months > 1)
                retVal += "s";
            if (weeks > 0)
                retVal += " " + (weeks) + " week";
            if (weeks > 1)
                retVal += "s";
            if (days > 0)
                retVal += " " + days + " day";
            if (days > 1)
                retVal += "s";
            if (hours > 0)
                retVal += " " + hours + " hour";
            if (hours > 1)
                retVal += "s";
            if (minutes > 0)
                retVal += " " + minutes + " minute";
            if (minutes > 1)
                retVal += "s";
            if (seconds > 0)
                retVal += " " + seconds + " second";
            if (seconds > 1)
                retVal += "s";

            return retVal;
        }

        /// <summary>
        /// True for the same reference or both null, false if only one is null or the lengths
        /// differ; otherwise compares items pairwise with the type's default equality comparer.
        /// </summary>
        public static bool isEquals<T>(T[] a1, T[] a2)
        {
            if (a1 == a2)
                return true;

            if (a1 == null || a2 == null)
                return false;

            if (a1.Length != a2.Length)
                return false;

            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a1.Length; i++)
            {
                if (!comparer.Equals(a1[i], a2[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Relative comparison with a tolerance of 0.0001 times |double1|, i.e. 0.01 %: 100 and
        /// 100.009 match, 100 and 100.02 do not. The tolerance comes from the first argument only,
        /// so swapping arguments can change the answer and a zero first argument matches only zero.
        /// </summary>
        public static bool isEquals(double double1, double double2)
        {
            double fivePercents = Math.Abs(double1 * 0.0001);

            if (Math.Abs(double1 - double2) <= fivePercents)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the largest unit among years (365 days), weeks, days, hours and minutes whose
        /// truncated count drops less than amountOfLostPercents of the total, else the exact
        /// seconds. For 90000 s and 5: years and weeks count 0, losing 100 %; one day loses 3600 /
        /// 90000 = 4 %, so the result is "1 day".
        /// </summary>
        public static string getTruncatedTime(int timeInSeconds, float amountOfLostPercents)
        {
            int count = (int)Math.Truncate(timeInSeconds / (60 * 60 * 24 * 365.0));
            if (((timeInSeconds - (count * 60f * 60f * 24f * 365f)) / timeInSeconds) * 100 < amountOfLostPercents)
                return count == 1 ? "1 year" : count + " years";

            count = (int)Math.Truncate(timeInSeconds / (60 * 60 * 24 * 7.0));
            if (((timeInSeconds - (count * 60f * 60f * 24f * 7f)) / timeInSeconds) * 100 < amountOfLostPercents)
                return count == 1 ? "1 week" : count + " weeks";

            count = (int)Math.Truncate(timeInSeconds / (60 * 60 * 24.0));
            if (((timeInSeconds - (count * 60f * 60f * 24f)) / timeInSeconds) * 100 < amountOfLostPercents)
                return count == 1 ? "1 day" : count + " days";

            count = (int)Math.Truncate(timeInSeconds / (60 * 60.0));
            if (((timeInSeconds - (count * 60f * 60f)) / timeInSeconds) * 100 < amountOfLostPercents)
                return count == 1 ? "1 hour" : count + " hours";

            count = (int)Math.Truncate(timeInSeconds / (60.0));
            if (((timeInSeconds - (count * 60f)) / timeInSeconds) * 100 < amountOfLostPercents)
                return count == 1 ? "1 minute" : count + " minutes";

            // Reached when every unit loses too much; an input of 0 also lands here, since 0 / 0
            // is NaN and each comparison is false.
            return timeInSeconds == 1 ? "1 second" : timeInSeconds + " seconds";
        }

        /// <summary>
        /// Treats each pair as a closed range start &lt;= end and reports whether the ranges share
        /// any point; touching ends count, so [1, 3] and [3, 5] intersect.
        /// </summary>
        public static bool isIntersected(int x11, int x12, int x21, int x22)
        {
            if ((x11 >= x21) && (x11 <= x22))
                return true;

            if ((x12 >= x21) && (x12 <= x22))
                return true;

            if ((x21 >= x11) && (x21 <= x12))
                return true;

            if ((x22 >= x11) && (x22 <= x12))
                return true;

            return false;
        }

        /// <summary>
        /// Unix epoch in UTC; the two converters below count milliseconds from it.
        /// </summary>
        static readonly DateTime unixStartTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Interprets time as milliseconds since the epoch and returns a UTC DateTime; 86400000
        /// gives exactly one day after the epoch.
        /// </summary>
        public static DateTime DateTime(long time)
        {
            return unixStartTime.AddMilliseconds(time);
        }

        /// <summary>
        /// Converts to UTC first (an Unspecified kind is treated as local) and returns whole
        /// milliseconds since the epoch, dropping any fraction; the inverse of DateTime(long).
        /// </summary>
        public static long LocalTime(DateTime dateTime)
        {
            return (long)dateTime.ToUniversalTime().Subtract(unixStartTime).TotalMilliseconds;
        }

        /// <summary>
        /// Unbounded non-negative integer stored as little-endian 32-bit limbs, starting at zero;
        /// only positive int operands are accepted. BitSplit_Old uses it to change the number base
        /// of a byte sequence.
        /// </summary>
        public class BigNumber
        {
            List<uint> buf = new List<uint>(new uint[] { 0 });

            /// <summary>
            /// Adds value to the lowest limb and then ripples only the carry upward, adding a limb
            /// when it runs off the top; negatives throw.
            /// </summary>
            public void AddSelf(int value)
            {
                if (value == 0)
                    return;

                if (value > 0)
                {
                    int pos = 0;
                    int over = 0;

                    do
                    {
                        if (pos >= buf.Count)
                            buf.Add(0);

                        // uint plus int is evaluated as long in C#, so the sum cannot wrap before
                        // the carry is split off.
                        long num = (buf[pos] + value + over);
                        buf[pos] = (uint)(num & 0xFFFFFFFF);
                        over = (int)(num >> 32);
                        value = 0;

                        pos++;
                    }
                    while (over != 0);
                }
                else
                    throw new NotSupportedException("Negative values are not supported");
            }

            /// <summary>
            /// Multiplies every limb, carrying the high 32 bits of each product into the next, and
            /// keeps looping until the carry is zero and every existing limb is done, which can add
            /// one limb. Zero resets the number to a single zero limb.
            /// </summary>
            public void MultiplySelf(int value)
            {
                if (value == 0)
                {
                    buf = new List<uint>(new uint[] { 0 });
                    return;
                }

                if (value > 0)
                {
                    int pos = 0;
                    int over = 0;

                    do
                    {
                        if (pos >= buf.Count)
                            buf.Add(0);

                        long num = (buf[pos] * value + over);
                        buf[pos] = (uint)(num & 0xFFFFFFFF);
                        over = (int)(num >> 32);
                        pos++;
                    }
                    while (over != 0 || pos < buf.Count);
                }
                else
                    throw new NotSupportedException("Negative values are not supported");
            }

            /// <summary>
            /// Long division from the most significant limb down: each step divides the previous
            /// remainder times 2^32 plus the limb, stores the quotient limb and keeps the
            /// remainder, which is returned. Limbs are not trimmed, so the list never shrinks; a
            /// zero divisor throws DivideByZeroException.
            /// </summary>
            public int DivideSelfAndMod(int value)
            {
                uint mod = 0;

                for (int i = buf.Count - 1; i >= 0; i--)
                {
                    long num = buf[i] + ((long)(mod) << 32);
                    buf[i] = (uint)(num / value);
                    mod = (uint)(num % value);
                }
                return (int)mod;
            }

            /// <summary>
            /// Appends one base-systemBase digit at the low end: pushing 0x12 then 0x34 in base 256
            /// gives 0x1234. Values not below the base throw; negatives pass this check but AddSelf
            /// rejects them.
            /// </summary>
            public void pushBit(int value, int systemBase)
            {
                if (value >= systemBase)
                    throw new Exception("Wrong value!");

                MultiplySelf(systemBase);
                AddSelf(value);
            }

            /// <summary>
            /// Removes and returns the lowest base-systemBase digit: 0x1234 popped in base 16
            /// returns 4 and leaves 0x123.
            /// </summary>
            public int popBit(int systemBase)
            {
                return DivideSelfAndMod(systemBase);
            }
        }

        /// <summary>
        /// Decrypts DES data with the key also used as the IV and the provider's default CBC mode
        /// and PKCS7 padding, so it reverses Encrypt with the same key. Null data gives null, and
        /// any failure, such as a key that is not 8 bytes or bad padding, also returns null rather
        /// than throwing.
        /// </summary>
        public static byte[] Decrypt(byte[] key, byte[] encryptedData)
        {
            if (encryptedData == null)
                return null;

            try
            {
                System.Security.Cryptography.DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                //A 64 bit key and IV are required for this provider.
                //Set secret key For DES algorithm.
                DES.Key = key;
                //Set initialization vector.
                DES.IV = key;

                using (System.IO.MemoryStream decryptedDataStrean = new System.IO.MemoryStream())
                {
                    //Create DES decryptor from the DES instance.
                    using (System.Security.Cryptography.CryptoStream cryptostream = new System.Security.Cryptography.CryptoStream(decryptedDataStrean, DES.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        //Write all data to the crypto stream and flush it.
                        cryptostream.Write(encryptedData, 0, encryptedData.Length);
                        cryptostream.Flush();

                        //Now close the crypto stream so that it flushes the last bits and "this"(CryptoStream object) detaches from the mstream
                        cryptostream.Close();
                        // MemoryStream.ToArray still works after the crypto stream has closed it,
                        // and only after that close does it hold the last block.
                        return decryptedDataStrean.ToArray();
                    }
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null input returns null, as does any failure of the byte overload.
        /// </summary>
        public static string Decrypt(byte[] key, string encryptedString)
        {
            if (encryptedString == null)
                return null;

            // Convert.FromBase64String runs outside the byte overload's try block, so malformed
            // Base64 throws FormatException instead of returning null.
            byte[] decryptedData = Decrypt(key, Convert.FromBase64String(encryptedString));
            if (decryptedData == null)
                return null;

            // Decrypted bytes are read as UTF-8, matching the string Encrypt overload.
            return System.Text.Encoding.UTF8.GetString(decryptedData);
        }

        /// <summary>
        /// Encrypts with the same DES key-as-IV setup as Decrypt; unlike it, errors such as a wrong
        /// key length throw to the caller. Padding makes the output length a multiple of 8 bytes.
        /// </summary>
        public static byte[] Encrypt(byte[] key, byte[] utfD1)
        {
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            //A 64 bit key and IV are required for this provider.
            //Set secret key For DES algorithm.
            DES.Key = key;
            //Set initialization vector.
            DES.IV = key;

            using (System.IO.MemoryStream encryptedData = new System.IO.MemoryStream())
            {
                //Create DES encryptor from the DES instance.
                using (System.Security.Cryptography.CryptoStream cryptostream = new System.Security.Cryptography.CryptoStream(encryptedData, DES.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    //Write all data to the crypto stream and flush it.
                    cryptostream.Write(utfD1, 0, utfD1.Length);
                    // Writes the padded last block; without it the output would lack its final
                    // block.
                    cryptostream.FlushFinalBlock();

                    //Now close the crypto stream so that it flushes the last bits and "this"(CryptoStream object) detaches from the mstream
                    cryptostream.Close();
                    return encryptedData.ToArray();
                }
            }
        }

        /// <summary>
        /// Joins the rows as UTF-8 with a '\n' after every row, including the last, then encrypts,
        /// so ["a", "b"] encrypts the bytes a\nb\n; unlike CalculateMD5Hash(List&lt;string&gt;),
        /// rows are separated.
        /// </summary>
        public static byte[] Encrypt(byte[] key, List<string> dataToEncrypt)
        {
            byte[] utfD1 = null;

            using (System.IO.MemoryStream encryptedData = new System.IO.MemoryStream())
            {
                foreach (string row in dataToEncrypt)
                {
                    byte[] rowBytes = Encoding.UTF8.GetBytes(row);
                    encryptedData.Write(rowBytes, 0, rowBytes.Length);
                    encryptedData.WriteByte((byte)'\n');
                }
                encryptedData.Seek(0, SeekOrigin.Begin);
                utfD1 = encryptedData.ToArray();
            }

            return Encrypt(key, utfD1);
        }

        /// <summary>
        /// UTF-8 encodes, encrypts and returns Base64, the inverse of Decrypt(byte[], string) with
        /// the same key.
        /// </summary>
        public static string Encrypt(byte[] key, string dataToEncrypt)
        {
            //Get the bytes for the string that will be encrypted.
            byte[] utfD1 = System.Text.UTF8Encoding.UTF8.GetBytes(dataToEncrypt);

            return Convert.ToBase64String(Encrypt(key, utfD1));
        }

        /// <summary>
        /// Reads three bytes at offset as an unsigned big-endian value in 0..16777215: 01 02 03
        /// gives 65536 + 512 + 3 = 66051.
        /// </summary>
        public static int extractInt3(byte[] logData, int offset)
        {
            int value = 0;
            value += logData[offset] * 256 * 256;
            value += logData[offset + 1] * 256;
            value += logData[offset + 2];
            return value;
        }
    }
}
