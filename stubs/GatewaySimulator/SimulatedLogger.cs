// Part of the gateway simulator (stand-in for a WEC gateway and the RF loggers in its range): the model of one
// logger, and the log pages it has recorded, built in the format DataLog reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Classes;
using TempReport.API;
using TempReportCore;

namespace GatewaySimulator
{
    /// <summary>
    /// One RF logger: what it is, what its sensors read, its mission, alarms, tasks and security
    /// </summary>
    public class SimulatedLogger
    {
        private static readonly DateTime Epoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public int Serial;
        public RFNodeType Type;
        public DataFormat[] Formats = { DataFormat.NoSensor, DataFormat.NoSensor, DataFormat.NoSensor };
        public double[][] Readings = { new double[0], new double[0], new double[0] };
        public Revision SoftwareRevision = new Revision() { Major = 2, Minor = 30 };
        public Revision HardwareRevision = new Revision() { Major = 1, Minor = 2 };
        public Revision BootloaderRevision = new Revision() { Major = 1, Minor = 0 };
        public byte BatteryImpedance = 3;
        public int BatteryVoltage = 3000;

        public DateTime? MissionStart;
        public bool IsRunning;
        public DateTime? StoppedAt;
        public bool IsWrapAround;
        public MeasurementPeriod[] Periods = new MeasurementPeriod[3];
        public byte LogId;
        public string Location = "";
        public string MissionComment = "";
        public AlarmFlags AlarmFlags;
        public AlarmTasks AlarmTask = new AlarmTasks();
        public MeasurementPeriod ReportPeriod;
        public byte DatalogTask;
        public DateTime InfoTimeStamp = DateTime.UtcNow;
        public TimeSpan ClockOffset;

        public Dictionary<byte, byte[]> TextUdb = new Dictionary<byte, byte[]>() { { (byte)TextUDBNo.OwnerUserID, new byte[4] } };
        public Permissions DomainRights = Permissions.ALL;
        public Permissions AlienRights = Permissions.NONE;
        public uint[] Passwords = new uint[4];
        public Permissions[] PasswordRights = new Permissions[4];
        public string[] PasswordComments = { "", "", "", "" };
        public DateTime SecurityTimeStamp = DateTime.UtcNow;
        public bool IsLoggerMode;
        public bool IsAwake;
        public Dictionary<int, byte[]> Eeprom = new Dictionary<int, byte[]>();

        /// <summary>
        /// The home domain, held in the owner text UDB
        /// </summary>
        public uint Domain
        {
            get { return (uint)DataLog.extractInt4(TextUdb[(byte)TextUDBNo.OwnerUserID], 0); }
            set { TextUdb[(byte)TextUDBNo.OwnerUserID] = Int4(value); }
        }

        /// <summary>
        /// Starts a mission: the readings are logged from start on, one per period of each sensor
        /// </summary>
        public void Start(DateTime start, MeasurementPeriod[] periods, bool isWrapAround, string location, string missionComment)
        {
            MissionStart = start.ToUniversalTime();
            Periods = periods;
            IsWrapAround = isWrapAround;
            Location = location;
            MissionComment = missionComment;
            IsRunning = true;
            StoppedAt = null;
            AlarmFlags = 0;
            LogId++;
            InfoTimeStamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Stops the mission: what it logged until now stays in the log
        /// </summary>
        public void Stop(DateTime now)
        {
            IsRunning = false;
            StoppedAt = now;
        }

        /// <summary>
        /// The time the log reaches: now while the mission runs, else when it stopped
        /// </summary>
        private DateTime End(DateTime now)
        {
            return IsRunning ? now : StoppedAt ?? now;
        }

        /// <summary>
        /// The logger task of the running mission
        /// </summary>
        public LoggerTask Task()
        {
            return new LoggerTask() { MissionTimeStamp = MissionStart, isWrapAroundEnabled = IsWrapAround ? WrapAroundState.Enabled : 0,
                Sensor1MeasurementPeriod = Periods[0], Sensor2MeasurementPeriod = Periods[1], Sensor3MeasurementPeriod = Periods[2] };
        }

        /// <summary>
        /// The rights a password has on this logger: none when the logger does not hold it
        /// </summary>
        public Permissions RightsOf(uint password)
        {
            int i = Array.IndexOf(Passwords, password);
            return password == 0 || i < 0 ? Permissions.NONE : PasswordRights[i];
        }

        /// <summary>
        /// Parses "serial:type[:format=v1,v2,...]..." with up to three sensors, e.g. "101:LoggerWEC_01:TEMP_M100_P309=21.5,22"
        /// </summary>
        public static SimulatedLogger Parse(string text)
        {
            string[] parts = text.Split(':');
            SimulatedLogger logger = new SimulatedLogger();
            logger.Serial = int.Parse(parts[0]);
            logger.Type = (RFNodeType)Enum.Parse(typeof(RFNodeType), parts[1]);
            for (int i = 2; i < parts.Length; i++)
            {
                string[] sensor = parts[i].Split('=');
                logger.Formats[i - 2] = (DataFormat)Enum.Parse(typeof(DataFormat), sensor[0]);
                logger.Readings[i - 2] = sensor[1].Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            }
            return logger;
        }

        /// <summary>
        /// LogStat: logging state in bits 0-1, alarms in bits 4-5, wrap-around in bits 6-7
        /// </summary>
        public byte LogStat(DateTime now)
        {
            int state = !IsRunning ? 0 : (MissionStart > now ? 1 : 2);
            return (byte)(state | ((int)AlarmFlags << 4) | (IsWrapAround ? 0x40 : 0));
        }

        /// <summary>
        /// How many readings a sensor has logged since the mission started
        /// </summary>
        public int LoggedCount(int sensor, DateTime now)
        {
            int seconds = Periods[sensor].MeasurementPeriodToSeconds();
            if (MissionStart == null || seconds == 0 || Formats[sensor] == DataFormat.NoSensor || MissionStart > End(now))
            {
                return 0;
            }
            return (int)((End(now) - MissionStart.Value).TotalSeconds / seconds) + 1;
        }

        /// <summary>
        /// The reading a sensor logs at its k-th period; the readings given cycle
        /// </summary>
        public double Reading(int sensor, int k)
        {
            return Readings[sensor].Length == 0 ? 0 : Readings[sensor][k % Readings[sensor].Length];
        }

        /// <summary>
        /// The sensor's present value, raw: the last logged reading, or the first one when nothing is logged
        /// </summary>
        public int RawValue(int sensor, DateTime now)
        {
            return Converter.EncodeValue(Formats[sensor], Reading(sensor, Math.Max(LoggedCount(sensor, now) - 1, 0)));
        }

        public static uint Seconds(DateTime? time)
        {
            return time.HasValue ? (uint)(time.Value.ToUniversalTime() - Epoch).TotalSeconds : 0;
        }

        /// <summary>
        /// The log pages of the mission: log id, page number, a mission start message, the location, the readings in time
        /// order and the last-measurement message
        /// </summary>
        public List<byte[]> LogPages(DateTime now)
        {
            List<byte[]> pages = new List<byte[]>();
            List<byte> page = null;
            Action<byte[]> add = delegate (byte[] chunk)
            {
                if (page == null || page.Count + chunk.Length > 256)
                {
                    if (page != null)
                    {
                        pages.Add(page.Concat(new byte[256 - page.Count]).ToArray());
                    }
                    page = new List<byte>() { LogId, (byte)(pages.Count >> 16), (byte)(pages.Count >> 8), (byte)pages.Count };
                }
                page.AddRange(chunk);
            };
            if (MissionStart == null)
            {
                return pages;
            }

            List<byte> start = new List<byte>() { 0x01 };
            start.AddRange(Int4(Seconds(MissionStart)));
            start.AddRange(new byte[] { (byte)MeasurementPeriod.SensorIsNotLogged, (byte)DataFormat.NA });
            for (int s = 0; s < 3; s++)
            {
                start.AddRange(new byte[] { (byte)Periods[s], (byte)(Formats[s] == DataFormat.NoSensor ? DataFormat.NA : Formats[s]) });
            }
            add(SpecialMessage(start));
            if (Location.Length > 0)
            {
                add(SpecialMessage(new byte[] { 0x09 }.Concat(System.Text.Encoding.UTF8.GetBytes(Location))));
            }

            List<KeyValuePair<DateTime, byte[]>> records = new List<KeyValuePair<DateTime, byte[]>>();
            List<byte> last = new List<byte>() { 0x14 };
            last.AddRange(Int4(Seconds(End(now))));
            last.AddRange(new byte[] { 0xFF, 0xFF });
            for (int s = 0; s < 3; s++)
            {
                int period = Periods[s].MeasurementPeriodToSeconds();
                int count = LoggedCount(s, now);
                for (int k = 0; k < count; k++)
                {
                    int raw = Converter.EncodeValue(Formats[s], Reading(s, k));
                    records.Add(new KeyValuePair<DateTime, byte[]>(MissionStart.Value.AddSeconds(k * period),
                        new byte[] { (byte)((int)(Sensor.Sensor1 + s) << 4), (byte)(((raw >> 16) & 0x0F) << 4 | 2), (byte)(raw >> 8), (byte)raw }));
                }
                int ago = count == 0 ? 0xFFFF : (int)(End(now) - MissionStart.Value.AddSeconds((count - 1) * period)).TotalSeconds;
                last.AddRange(new byte[] { (byte)(ago >> 8), (byte)ago });
            }
            foreach (KeyValuePair<DateTime, byte[]> record in records.OrderBy(r => r.Key))
            {
                add(record.Value);
            }
            add(SpecialMessage(last));
            pages.Add(page.Concat(new byte[256 - page.Count]).ToArray());
            return pages;
        }

        /// <summary>
        /// 0x1B 0x01, the content with 0x00 written 0x1B 0x02 and 0x1B written 0x1B 0x04, then 0x00
        /// </summary>
        private static byte[] SpecialMessage(IEnumerable<byte> content)
        {
            List<byte> message = new List<byte>() { 0x1B, 0x01 };
            foreach (byte b in content)
            {
                message.AddRange(b == 0 ? new byte[] { 0x1B, 0x02 } : b == 0x1B ? new byte[] { 0x1B, 0x04 } : new byte[] { b });
            }
            message.Add(0);
            return message.ToArray();
        }

        public static byte[] Int4(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
