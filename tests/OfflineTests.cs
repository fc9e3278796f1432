/*
 * Checks the library parts that need no gateway, using the pages from LogPages where a log is
 * needed. These are the DataLog parser and DTA export, page registration in the Database with MQTT
 * export counts, the value converter, Diff, dotted-path Reflection, Utilities helpers, proxy and
 * registry lookup, and the text logs. It shares the Gateway collection because these parts use the
 * same static Database, Settings and log files as LanGatewayTests, so tests of the two classes
 * never run at once. Tests that change proxy flags, log paths, the culture or the registry put
 * them back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Classes;
using Microsoft.Win32;
using Newtonsoft.Json;
using TempReport.API.PlugIns;
using TempReportCore.Engine;
using TempReportCore.NewCloud;
using Xunit;
using ZenlaVo.Lib;

namespace TempReportCore.Tests
{
    [Collection("Gateway")]
    public class OfflineTests
    {
        private static DataLog Parse(params byte[][] pages)
        {
            // Parses as logger 101; the discard drops the processed count, which no test here
            // reads.
            return DataLog.getLog(pages.ToList(), 101, false, out _);
        }

        private static List<double> Readings(DataLog log, Sensor sensor)
        {
            // Decodes each raw value with that sensor's own format and rounds to 2 decimals, so
            // the decimal lists in LogPages compare exactly.
            return log.values[(int)sensor].Select(v => Math.Round(Converter.DecodeValue(log.getFormat(sensor), (int)v), 2)).ToList();
        }

        private static string TempDirectory()
        {
            // A GUID gives each call a new folder, so a test never sees files from another run.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void DataLogReadsEveryRecordKindAndTheSpecialMessages()
        {
            DataLog log = Parse(LogPages.Mission());

            Assert.Equal(LogPages.Temperatures, Readings(log, Sensor.Sensor1));
            Assert.Equal(LogPages.Humidities, Readings(log, Sensor.Sensor2));
            Assert.Equal(LogPages.Start, log.MissionStartDate);
            Assert.Equal(LogPages.Start, log.getTimeStamp(Sensor.Sensor2));
            // Intervals are in seconds: 60 for one minute and 300 for five.
            Assert.Equal(60, log.getInterval(Sensor.Sensor1));
            Assert.Equal(300, log.getInterval(Sensor.Sensor2));
            Assert.Equal(new List<Sensor>() { Sensor.Sensor1, Sensor.Sensor2 }, log.getSensors().OrderBy(s => s).ToList());
            Assert.False(log.isSensorPresent(Sensor.Sensor3));
            Assert.Equal("Cold room", log.Location);
            Assert.Equal("Line A\nShift 2", log.comments);
            // Sensor 1's last date is Start plus 14 minutes. Sensor 2's is its second reading,
            // five minutes after Start.
            Assert.Equal(LogPages.Start.AddMinutes(14), log.LastMeasurementDate);
            Assert.Equal(LogPages.Start.AddMinutes(5), log.Sensor2LastMeasurementDate);
            // 17 is the 15 sensor 1 readings plus the 2 of sensor 2.
            Assert.Equal(17, DataLog.GetAmountOfMeasurements(new List<byte[]>() { LogPages.Mission() }));
            Assert.True(RFNode.ValidatePage(LogPages.Mission()));
        }

        [Fact]
        public void CorruptRecordIsRejected()
        {
            Assert.Throws<CorruptedLogException>(() => Parse(LogPages.Corrupt()));
            Assert.Equal(0, DataLog.GetAmountOfMeasurements(new List<byte[]>() { LogPages.Corrupt() }));
            Assert.False(RFNode.ValidatePage(LogPages.Corrupt()));
        }

        [Fact]
        public void DtaFilesHoldHeaderCommentsAndValues()
        {
            DataLog log = Parse(LogPages.Mission());
            string file = Path.GetTempFileName();

            // Both saves go to one temp file, each reading it right after writing. The humidity
            // asserts only hold if the second save replaces the first.
            log.saveToDTA(file, 101, Sensor.Sensor1, "Cold room");
            string[] temperature = File.ReadAllLines(file);
            log.saveToDTA(file, 101, Sensor.Sensor2, "");
            string[] humidity = File.ReadAllLines(file);
            File.Delete(file);

            // The header holds local time parts, so the expectation converts Start to local.
            DateTime start = LogPages.Start.ToLocalTime();
            // Marker, serial, unit, period and count, then year through second of the start.
            Assert.Equal(new[] { "#DL SOFTWARE#", "101", "min", "1", "15", start.Year.ToString(), start.Month.ToString(), start.Day.ToString(),
                start.Hour.ToString(), start.Minute.ToString(), start.Second.ToString() }, temperature.Take(11));
            // Comment lines split at the newline, an empty line, the location and the end marker,
            // then numbered readings from 1.
            Assert.Equal(new[] { "Line A", "Shift 2", "", "Cold room", "#Endcom", "1 21.5" }, temperature.Skip(12).Take(6));
            // Reading 1 sits at index 17, so reading 15 sits at 31.
            Assert.Equal("15 21.6", temperature[31]);
            // Sensor 2's file uses H101_2 where sensor 1's has plain 101.
            Assert.Equal(new[] { "H101_2", "min", "5", "2" }, humidity.Skip(1).Take(4));
            Assert.Equal(new[] { "1 45.5", "2 45.6" }, humidity.Skip(humidity.Length - 2));
            Assert.NotEqual(temperature[11], humidity[11]);
        }

        [Fact]
        public void RegisteredPagesLandInTheDatabaseWithTheirMetadataAndAreExported()
        {
            // Log ids are the local start time in ddMMyyyyHHmmss form.
            string logId = LogPages.Start.ToLocalTime().ToString("ddMMyyyyHHmmss");
            // Registers pages 0 and 1 of logger 301 through parallel lists. Location and last
            // measurement are taken from the valid page 0, and the corrupt page 1 is still listed
            // under the log.
            DataLogHistory.RegisterPages(new List<int>() { 301, 301 }, new List<string>() { logId, logId }, new List<int>() { 0, 1 },
                new List<byte[]>() { LogPages.Mission(), LogPages.Corrupt() });

            Assert.Equal(LogPages.Mission(), Database.getPage(301, logId, 0));
            RFNode.Log log = new RFNode(301).Logs.Single();
            Assert.Equal(new[] { 0, 1 }, log.Pages);
            Assert.Equal("Cold room", log.Location);
            Assert.Equal(LogPages.Start.AddMinutes(14).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), log.LastMeasurement);
            // Registering a page also puts the serial in the NodeList.
            Assert.True(new NodeList().isInTheList(301));

            // The export count per page matches GetAmountOfMeasurements: 17 for the valid page and
            // 0 for the corrupt one.
            MQTTExport.RegisterPage(301, logId, 0, LogPages.Mission());
            Assert.Equal(17, Database.getLogPageExportedValue("MQTT", 301, logId, 0));
            MQTTExport.RegisterPage(301, logId, 1, LogPages.Corrupt());
            Assert.Equal(0, Database.getLogPageExportedValue("MQTT", 301, logId, 1));

            DataLogHistory.RegisterPage(302, logId, 0, LogPages.Mission());
            // Logger 302, registered after the list was built, shows up after Refresh.
            // MarkAllPagesAsProcessed then records the full count of 17 for its page.
            NodeList nodes = new NodeList();
            nodes.Refresh();
            Assert.True(nodes.isInTheList(302));
            MQTTExport.MarkAllPagesAsProcessed();
            Assert.Equal(17, Database.getLogPageExportedValue("MQTT", 302, logId, 0));

            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under German culture, page 1 is registered before page 0. The stored LastMeasurement
            // must still be Start plus 30 minutes in invariant dd/MM/yyyy form, so the later
            // measurement wins whatever the order and culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                byte[] lastMeasurement = new byte[] { 0x14 }.Concat(LogPages.Seconds(LogPages.Start.AddMinutes(30))).Concat(new byte[] { 0xFF, 0xFF, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF }).ToArray();
                DataLogHistory.RegisterPage(303, logId, 1, LogPages.Page(1, LogPages.Special(lastMeasurement)));
                DataLogHistory.RegisterPage(303, logId, 0, LogPages.Mission());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal(LogPages.Start.AddMinutes(30).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                new RFNode(303).Logs.Single().LastMeasurement);
        }

        [Fact]
        public void ConverterEncodesDecodesAndFormatsEachFormat()
        {
            // 21.5 gives 1215 and 45.5 gives 455, both ten steps per unit. TEMP16 gives 22350 for
            // 21.5, and TEMP15 gives half of that, 11175.
            Assert.Equal(1215, Converter.EncodeValue(DataFormat.TEMP_M100_P309, 21.5));
            Assert.Equal(455, Converter.EncodeValue(DataFormat.RHUM_0_100, 45.5));
            Assert.Equal(22350, Converter.EncodeValue(DataFormat.TEMP16_M202_P453, 21.5));
            Assert.Equal(11175, Converter.EncodeValue(DataFormat.TEMP15_M202_P453, 21.5));
            Assert.Equal(21.5, Converter.DecodeValue(DataFormat.TEMP16_M202_P453, 22350));
            Assert.Equal(21.5, Converter.DecodeValue(DataFormat.TEMP15_M202_P453, 11175));
            Assert.Equal(3, Converter.DecodeValue(DataFormat.VOLT_10mV, 300));
            // Each format adds its own letter and unit; decimals differ, one for TEMP_M100_P309
            // and two for TEMP16.
            Assert.Equal("T 21.5°C", Converter.FormatValueText(DataFormat.TEMP_M100_P309, 1215));
            Assert.Equal("T 21.50°C", Converter.FormatValueText(DataFormat.TEMP16_M202_P453, 22350));
            Assert.Equal("H 45.5%", Converter.FormatValueText(DataFormat.RHUM_0_100, 455));
            Assert.Equal("L 50.0%", Converter.FormatValueText(DataFormat.LIQUID_0_100, 500));
            Assert.Equal("A 30mA", Converter.FormatValueText(DataFormat.AC_CURR_0_10A, 3));
            Assert.Equal("V 3.0V", Converter.FormatValueText(DataFormat.VOLT_10mV, 300));
            // Low raw values decode to -273.15, checked to two decimal places.
            Assert.Equal(-273.15, Converter.DecodeValue(DataFormat.TEMP_M100_P309, 5), 2);
            Assert.Equal(-273.15, Converter.DecodeValue(DataFormat.TEMP16_M202_P453, 0), 2);
            Assert.Equal(-273.15, Converter.DecodeValue(DataFormat.TEMP15_M202_P453, 0), 2);

            // Type 2 with a value is active and gets the humidity icon. NOT_PLUGGED is inactive,
            // and a default type with a temperature format gets the disabled temperature icon.
            SensorStruct humidity = new SensorStruct() { Type = (SensorType)2, Format = DataFormat.RHUM_0_100, Value = 455 };
            Assert.True(humidity.isActive);
            Assert.Equal("sensor_humidity", humidity.icon);
            Assert.False(new SensorStruct() { Type = SensorType.NOT_PLUGGED, Format = DataFormat.RHUM_0_100, Value = 455 }.isActive);
            Assert.Equal("sensor_temperature_disabled_gif", new SensorStruct() { Format = DataFormat.TEMP_M100_P309 }.icon);
        }

        [Fact]
        public void DiffFindsChangesAndMergesThemBack()
        {
            Dictionary<string, object> first = new Dictionary<string, object>() { { "name", "A" }, { "age", 3 }, { "gone", "x" },
                { "home", new Dictionary<string, object>() { { "city", "Rome" }, { "zip", "1" } } }, { "note", null },
                { "same", new[] { 1 } }, { "tags", new[] { 1, 2 } } };
            Dictionary<string, object> second = new Dictionary<string, object>() { { "name", "B" }, { "age", 3 },
                { "home", new Dictionary<string, object>() { { "city", "Oslo" }, { "zip", "1" } } }, { "note", "n" },
                { "same", new[] { 1 } }, { "tags", new[] { 1, 3 } }, { "added", true }, { "sizes", new[] { 4 } } };

            // Changed and added keys go in me, removed ones in robj, and nested dictionaries with
            // changes in diff. Equal values and equal arrays ("age", "same") are left out, while
            // "tags" with one element changed is in me.
            Diff diff = Diff.Compare(first, second);

            Assert.Equal(new[] { "name", "note", "tags", "added", "sizes" }, diff.me.Keys);
            Assert.Equal(new[] { "gone" }, diff.robj);
            Assert.Equal(new[] { "city" }, diff.diff["home"].me.Keys);
            // Compared as JSON text, so key order must match as well as values.
            Assert.Equal(JsonConvert.SerializeObject(second), JsonConvert.SerializeObject(Diff.Merge(first, diff)));
            // No difference, including both sides null, gives null. A diff from null rebuilds
            // second from first.
            Assert.Null(Diff.Compare(first, first));
            Assert.Null(Diff.Compare(null, null));
            Assert.Equal(JsonConvert.SerializeObject(second), JsonConvert.SerializeObject(Diff.Merge(first, Diff.Compare(null, second))));
            Assert.Equal(JsonConvert.SerializeObject(first), JsonConvert.SerializeObject(Diff.CloneJson(first, first.GetType())));
        }

        /// <summary>
        /// Target for the Reflection paths: Inner gives dotted paths, and the other properties take
        /// conversions from strings.
        /// </summary>
        public class Holder
        {
            public Holder Inner { get; set; }
            public bool Flag { get; set; }
            public int Count { get; set; }
            public DateTime? When { get; set; }
            public string Name { get; set; }
            public GetNodeStatusAnswer Status { get; set; }
        }

        [Fact]
        public void ReflectionSetsAndGetsDottedPathsWithConversions()
        {
            Holder holder = new Holder() { Inner = new Holder() };
            // String values are converted to the property's type: bool, int and nullable DateTime.
            Reflection.setValue(holder, "Inner.Flag", "True");
            Reflection.setValue(holder, "Inner.Count", "42");
            Reflection.setValue(holder, "Inner.When", "2026-05-01 08:00:00");
            // An enum set on a string property becomes the display text "Sensor 1", not its name
            // Sensor1.
            Reflection.setValue(holder, "Inner.Name", AlarmSource.Sensor1);
            // A hex string fills the whole GetNodeStatusAnswer, whose Sensor1.Value reads back as
            // 1235.
            Reflection.setValue(holder, "Status", "3002" + "0BB8" + "000104D307" + "FF00000000" + "FF00000000" + "0003" + "89" + "2FAF0800" + "00000000");

            Assert.Equal(true, Reflection.getValue(holder, "Inner.Flag"));
            Assert.Equal(42, Reflection.getValue(holder, "Inner.Count"));
            Assert.Equal(new DateTime(2026, 5, 1, 8, 0, 0), Reflection.getValue(holder, "Inner.When"));
            Assert.Equal("Sensor 1", holder.Inner.Name);
            Assert.Equal(1235, Reflection.getValue(holder, "Status.Sensor1.Value"));
            // An unknown member throws, with the exact type Exception.
            Assert.Throws<Exception>(() => Reflection.setValue(holder, "Inner.Missing", "x"));

            // Lists the members marked with Serializer.SerializedType, nested ones included: three
            // named Value, and ReportPeriod, which is _5_Min.
            List<Reflection.Member> members = Reflection.getMembers(holder.Status, typeof(Serializer.SerializedType));
            Assert.Equal(3, members.Count(m => m.member.Name == "Value"));
            Assert.Contains(members, m => m.member.Name == "ReportPeriod" && (MeasurementPeriod)m.getValue() == MeasurementPeriod._5_Min);
        }

        [Fact]
        public void UtilitiesHelpers()
        {
            byte[] key = Encoding.ASCII.GetBytes("8bytekey");
            // Round trip with an 8-byte key. Three bytes that are not valid cipher text make
            // Decrypt return null rather than throw.
            Assert.Equal("secret text", Utilities.Decrypt(key, Convert.ToBase64String(Utilities.Encrypt(key, Encoding.UTF8.GetBytes("secret text")))));
            Assert.Null(Utilities.Decrypt(key, Convert.ToBase64String(new byte[] { 1, 2, 3 })));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Utilities.CalculateMD5Hash("abc"));
            // The list overload hashes the joined strings, so "a" and "bc" match "abc".
            Assert.Equal(Utilities.CalculateMD5Hash("abc"), Utilities.CalculateMD5Hash(new List<string>() { "a", "bc" }));
            // The first four digest bytes 90 01 50 98, read low byte first, give 0x98500190.
            Assert.Equal(0x98500190u, Utilities.CalculateMD5HashUInt("abc"));
            // Offset, then hex bytes, then the text column, where the non-printing 1B shows as a
            // dot.
            Assert.StartsWith("00000000   41 42 1B", Utilities.HexDump(new byte[] { 0x41, 0x42, 0x1B }));
            Assert.EndsWith("AB.", Utilities.HexDump(new byte[] { 0x41, 0x42, 0x1B }).TrimEnd());
            // Sixteen bytes per line, so 20 bytes make lines at offsets 0 and 0x10.
            Assert.Equal(new[] { "00000000", "00000010" }, Utilities.HexDump(new byte[20]).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Substring(0, 8)));
            Assert.Equal(new List<int>() { 1, 0, 0, 0, 0, 0 }, Utilities.BitSplit_Old(8, new List<byte>() { 1, 0, 0, 0, 0, 0 }));
            Utilities.BigNumber number = new Utilities.BigNumber();
            // int.MaxValue is 2^31 - 1, so the sum is 2^32 - 2 + 2 = 2^32 = 1·256^4. popBit(256)
            // yields base-256 digits lowest first: 0, 0, 0, 0, 1.
            number.AddSelf(int.MaxValue);
            number.AddSelf(int.MaxValue);
            number.AddSelf(2);
            Assert.Equal(new[] { 0, 0, 0, 0, 1 }, Enumerable.Range(0, 5).Select(i => number.popBit(256)));

            // A larger unit is used only when it divides evenly: 7200 gives 2 hrs and 120 gives 2
            // min, but 61 stays 61 sec.
            Assert.Equal(new KeyValuePair<int, string>(2, "hrs"), Utilities.TranslateSeconds(7200));
            Assert.Equal(new KeyValuePair<int, string>(2, "min"), Utilities.TranslateSeconds(120));
            Assert.Equal(new KeyValuePair<int, string>(61, "sec"), Utilities.TranslateSeconds(61));
            // 90061 = 86400 + 3600 + 60 + 1, and the text starts with a space; 14 days come out as
            // weeks.
            Assert.Equal(" 1 day 1 hour 1 minute 1 second", Utilities.secondsToString(90061));
            Assert.Equal(" 2 weeks", Utilities.secondsToString(14 * 86400));
            // Keeps one unit, so 172810 s gives "2 days" and the 10 s are dropped.
            Assert.Equal("2 days", Utilities.getTruncatedTime(2 * 86400 + 10, 1));
            Assert.Equal("10 seconds", Utilities.getTruncatedTime(10, 1));
            // Ranges that only share an end point count as intersecting, and so does one range
            // inside another.
            Assert.True(Utilities.isIntersected(1, 5, 5, 9));
            Assert.True(Utilities.isIntersected(3, 4, 1, 9));
            Assert.False(Utilities.isIntersected(1, 4, 5, 9));
            // Ten bytes in chunks of 4 give 4, 4 and the remaining 2.
            Assert.Equal(new[] { 4, 4, 2 }, Utilities.ArraySplit(new byte[10], 4).Select(a => a.Length));
            // Unix milliseconds round trip through DateTime and LocalTime; 1000 ms is one second
            // after the Unix epoch in UTC.
            Assert.Equal(1777622400000L, Utilities.LocalTime(Utilities.DateTime(1777622400000L)));
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc), Utilities.DateTime(1000));
        }

        [Fact]
        public void ProxyAndViewerPathComeFromTheSettingsAndTheRegistry()
        {
            Settings.ProxyHost = "proxy.test";
            Settings.ProxyPort = "3128";
            Settings.IsUseCustomProxy = true;
            Assert.Equal(new Uri("http://proxy.test:3128/"), ((WebProxy)Utilities.GetProxy()).Address);
            Settings.IsNoProxy = true;
            Assert.Null(Utilities.GetProxy());
            Settings.IsNoProxy = false;
            Settings.IsUseCustomProxy = false;

            // getLogsPath reads InstallPath from this local machine key, adds a backslash, then
            // Logs and the number. Once the key tree is removed, it falls back to the fixed
            // default folder.
            string installPath = TempDirectory();
            RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using (RegistryKey key = machine.CreateSubKey(@"SOFTWARE\Temperature Technology\T-TECW"))
            {
                key.SetValue("InstallPath", installPath);
            }
            try
            {
                Assert.Equal(Path.Combine(installPath + "\\", "Logs", "7"), Utilities.getLogsPath(7));
            }
            finally
            {
                machine.DeleteSubKeyTree(@"SOFTWARE\Temperature Technology");
            }
            Assert.Equal(Path.Combine(@"C:\T-TECW\", "Logs", "7"), Utilities.getLogsPath(7));
        }

        [Fact]
        public void LogsAreWrittenOnlyWhereTheirPathIsSet()
        {
            string messages = TempDirectory();
            string pages = TempDirectory();
            // With both paths null nothing is written. The later asserts check that "not written"
            // is missing and that the pages folder holds only one file.
            Settings.MessageLogsPath = null;
            Settings.PagesLogPath = null;
            TextLog.Write("not written");
            RFNode.DumpPage("test", 3, new byte[] { 0x41 });
            Settings.MessageLogsPath = messages;
            Settings.PagesLogPath = pages;
            // A message with a newline becomes two lines, each ending in a space and its text.
            TextLog.Write("first\nsecond");
            RFNode.DumpPage("test", 3, new byte[] { 0x41 });
            Settings.MessageLogsPath = null;
            Settings.PagesLogPath = null;

            string[] lines = File.ReadAllLines(Path.Combine(messages, "dongle.messages.txt"));
            Assert.Contains(lines, l => l.EndsWith(" first"));
            Assert.Contains(lines, l => l.EndsWith(" second"));
            Assert.DoesNotContain(lines, l => l.Contains("not written"));
            Assert.Contains("Page #3 from test", File.ReadAllText(Path.Combine(pages, "pages.txt")));
            Assert.Single(Directory.GetFiles(pages));

            // The exception log lies beside the library's assembly and is appended to. Only text
            // after its earlier length is searched, so older entries do not matter.
            string exceptions = Path.Combine(Path.GetDirectoryName(typeof(ExceptionEngine).Assembly.Location), "TempReport.Exceptions.txt");
            long before = File.Exists(exceptions) ? new FileInfo(exceptions).Length : 0;
            ExceptionEngine.LogException("Disk full", new IOException("no space"));
            Assert.Contains("Text: Disk full", File.ReadAllText(exceptions).Substring((int)before));

            // TCPLog writes to the file named by the TCPLog app setting. A new GUID marks this
            // run's line, which ends in "  :  " and the text.
            string mark = Guid.NewGuid().ToString();
            EthernetGatewayFactory.TCPLog.Write(mark);
            Assert.Contains(File.ReadAllLines(ConfigurationManager.AppSettings["TCPLog"]), l => l.EndsWith("  :  " + mark));
        }
    }
}
