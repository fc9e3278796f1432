// Stand-in for a WEC gateway (the LAN / cloud dongle) and the RF loggers in its range. No such device can be had
// here, so this answers every request the library sends from a small model of the gateway and of each logger
// (SimulatedLogger): nothing is canned, each answer is computed from what it was told and what it was sent.
// LAN side: pings on UDP 127.0.0.1:16300, requests on TCP 127.0.0.1:17301, unsolicited promts on UDP 127.0.0.1:17300.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Classes;
using TempReport.API;
using TempReportCore;

namespace GatewaySimulator
{
    /// <summary>
    /// A gateway and its loggers: the request handling, and the LAN side of the device. A page of a download takes
    /// PageMilliseconds over RF.
    /// </summary>
    public partial class SimulatedGateway : IDisposable
    {
        public const byte Success = 0x00;
        public const byte DongleError = 0x01;
        public const byte RadioTimeout = 0xE2;
        public const byte IllegalParameters = 0xE3;

        public string Mac;
        public List<SimulatedLogger> Loggers;
        public Revision FirmwareRevision = new Revision() { Major = 2, Minor = 13 };
        public uint Owner;
        public bool IsRelayOn;
        public Dictionary<byte, byte> Outputs = new Dictionary<byte, byte>();
        public Dictionary<byte, byte[]> EepromTexts = new Dictionary<byte, byte[]>();
        public uint WifiRestarts;
        public byte WatchdogCommand;
        public TimeSpan ClockOffset;
        public byte Session;
        public int ReportsSent;
        public int PageMilliseconds = 30;

        private uint collectOwner;
        private List<SimulatedLogger> collected = new List<SimulatedLogger>();
        private DateTime lastNodeRequest = DateTime.UtcNow;
        private SimulatedLogger lastReported;
        private TcpListener listener;
        private UdpClient udp = new UdpClient();
        private volatile bool isStopped;

        public SimulatedGateway(string mac, IEnumerable<SimulatedLogger> loggers)
        {
            Mac = mac;
            Loggers = loggers.ToList();
        }

        private SimulatedLogger Find(int serial)
        {
            return Loggers.FirstOrDefault(l => l.Serial == serial);
        }

        /// <summary>
        /// Answers one request (without its nonce): [command, status, 13 header bytes, payload]. Promts the request
        /// raises on the way (the pages of a download) go to promt first.
        /// </summary>
        public byte[] Handle(byte[] request, Action<byte[]> promt)
        {
            lock (this)
            {
                DateTime now = DateTime.UtcNow;
                global::Serializer.Serializer.BitReader r = new global::Serializer.Serializer.BitReader(request);
                byte command = r.readByte();
                byte status = Success;
                SimulatedLogger logger = null;
                List<byte> payload = new List<byte>();
                if (command == (byte)DataCommand.SET_BASE || command == (byte)NodeCommand.GetNodeRevision || command == 0x53
                    || command == (byte)CommandType.NodeCommand || command == 0x58 || command == 0x59
                    || command == (byte)CommandType.SetDateTime || command == (byte)CommandType.RunPrescription
                    || (command == (byte)CommandType.WakeUpNode && request[1] == 0))
                {
                    r.readByte();
                    logger = Find(r.readInteger3());
                    lastNodeRequest = now;
                    if (logger == null)
                    {
                        return Answer(command, RadioTimeout, 0, payload);
                    }
                }

                switch (command)
                {
                    case 0x01:
                        payload.AddRange(new DongleGetStatusAnswer() { Time = now + ClockOffset, Script = Script.NONE,
                            AlarmsCount = (byte)Loggers.Count(l => l.AlarmFlags != 0), ReportsCount = (byte)ReportsSent }.ToBytes());
                        break;
                    case (byte)SyncCommand.COMM_GET_DONGLE_VERSION:
                        payload.AddRange(new DongleGetRevisionAnswer() { CalririoRevision = new Revision() { Major = 1 }, USBBufferSize = 512,
                            FirmwareRevision = FirmwareRevision, FirmwareBuildNumber = 1, HardwareRevision = new Revision() { Major = 1 },
                            SerialID = (uint)MacValue(), MAC = MacValue() }.ToBytes());
                        break;
                    case (byte)SyncCommand.COMM_GET_MEZ_HW_VERSION:
                        payload.AddRange(new DongleMezRevisionAnswer() { WIFI_STATUS = 1, MEZ_DESCR = 1, HardwareRevision = new Revision() { Major = 1 },
                            SoftwareRevision = FirmwareRevision, MAC = MacValue() }.ToBytes());
                        break;
                    case 0x61:
                        payload.AddRange(new DongleMezStatusAnswer() { WifiStatus = 1, IPAddress = new IPAddress4() { B1 = 127, B4 = 1 } }.ToBytes());
                        break;
                    case 0x02:
                        r.readByte();
                        ClockOffset = Date(r.readInteger4()).Value - now;
                        break;
                    case 0x04:
                        r.readByte();
                        Outputs[r.readByte()] = r.readByte();
                        break;
                    case 0x0B:
                        payload.AddRange(SimulatedLogger.Int4(Owner));
                        break;
                    case (byte)CommandType.WriteUDB:
                        Owner = (uint)DataLog.extractInt4(request, 15);
                        break;
                    case 0x0D:
                        r.readByte();
                        WatchdogCommand = r.readByte();
                        payload.AddRange(new DongleWatchdogAnswer() { EnCnt = WatchdogCommand, TotalResets = WifiRestarts }.ToBytes());
                        break;
                    case 0x66:
                        r.readByte();
                        byte strCmd = r.readByte();
                        if (strCmd == 0xA4)
                        {
                            WifiRestarts++;
                        }
                        else if ((strCmd & 0x80) != 0)
                        {
                            EepromTexts[(byte)(strCmd & 0x7F)] = request.Skip(16).Take(request[15]).ToArray();
                        }
                        else
                        {
                            byte[] text = EepromTexts.ContainsKey(strCmd) ? EepromTexts[strCmd] : new byte[0];
                            payload.Add((byte)text.Length);
                            payload.AddRange(text);
                        }
                        break;
                    case (byte)CommandType.RFTSession:
                        Session = request[1] == 1 ? (byte)(Session + 1) : Session;
                        break;
                    case (byte)CommandType.RFCollect:
                        collectOwner = (uint)DataLog.extractInt4(request, 5);
                        collected = Loggers.ToList();
                        break;
                    case (byte)CommandType.ReadSearchedSN:
                        payload.Add((byte)collected.Count);
                        foreach (SimulatedLogger l in collected)
                        {
                            payload.AddRange(new NodeInfo() { Type = l.Type, SerialNumber = l.Serial, isHasOwnership = l.Domain == collectOwner }.ToBytes());
                        }
                        break;
                    case (byte)CommandType.RFTStatus:
                        payload.AddRange(new byte[] { (byte)Script.NONE, 0, Session, 0, 0 });
                        List<SimulatedLogger> alarmed = Loggers.Where(l => l.AlarmFlags != 0).ToList();
                        payload.Add((byte)alarmed.Count);
                        foreach (SimulatedLogger l in alarmed)
                        {
                            payload.AddRange(new AlarmInfo() { MessageLength = 5, AlarmSrc = new AlarmSrc(), AlarmFlags = l.AlarmFlags, SerialNumber = l.Serial }.ToBytes());
                        }
                        break;
                    case (byte)CommandType.RFTAlarm:
                        logger = Loggers.FirstOrDefault(l => l.AlarmFlags != 0);
                        if (logger == null)
                        {
                            status = DongleError;
                            break;
                        }
                        payload.AddRange(new GetRFTAlarmAnswer() { AlarmTimeStamp = now, SerialNumber = logger.Serial, AlarmSrc = new AlarmSrc(), AlarmFlags = logger.AlarmFlags }.ToBytes());
                        break;
                    case (byte)CommandType.RFTRevision:
                        byte since = (byte)Math.Min(255, (now - lastNodeRequest).TotalSeconds);
                        payload.AddRange(new RFTRevisionAnswer() { RFT_REV_MAJ = 1, RF_BUF_SIZE = 256, SINCE_WKP = since, SINCE_RQ = since, SINCE_RPLY = since, SINCE_REP = since }.ToBytes());
                        break;
                    case (byte)CommandType.RFTRelay:
                        IsRelayOn = request[1] == 1;
                        break;
                    case (byte)CommandType.ReadLastRFReport:
                        payload.AddRange(Report(lastReported ?? Loggers.First(), now).ToBytes());
                        break;
                    case (byte)CommandType.ReadDataLog:
                        logger = Loggers.LastOrDefault(l => l.MissionStart != null);
                        if (logger == null)
                        {
                            status = DongleError;
                            break;
                        }
                        payload.AddRange(new GetDatalogReportAnswer() { SerialNumber = logger.Serial, MissionTimeStamp = logger.MissionStart, Page = logger.LogPages(now).Last() }.ToBytes());
                        break;
                    case (byte)DataCommand.SET_BASE:
                        payload.AddRange(Batch(logger, request, now, promt));
                        break;
                    case (byte)NodeCommand.GetNodeRevision:
                        payload.AddRange(new GetNodeRevisionAnswer() { SoftwareRevision = logger.SoftwareRevision, HardwareRevision = logger.HardwareRevision,
                            Type = logger.Type, BootloaderRevision = logger.BootloaderRevision }.ToBytes());
                        break;
                    case 0x53:
                        logger.Serial = r.readInteger3();
                        break;
                    case (byte)CommandType.NodeCommand:
                        status = ReadUDB(logger, (UDBType)r.readByte(), r.readByte(), r.readInteger3(), r.readInteger2(), now, payload);
                        break;
                    case 0x58:
                        status = WriteUDB(logger, (UDBType)r.readByte(), r.readByte(), r.readInteger3(), request.Skip(15).Take((request[10] << 8) | request[11]).ToArray(), now);
                        break;
                    case 0x59:
                        payload.AddRange(SimulatedLogger.Int4(SetPassword(logger, (PassCmd)r.readByte(), r.readInteger4(), (Permissions)r.readInteger2(), now)));
                        break;
                    case (byte)CommandType.SetDateTime:
                        logger.ClockOffset = Date(r.readInteger4()).Value - now;
                        break;
                    case (byte)CommandType.RunPrescription:
                        status = RunPrescript(logger, (PrescriptCommand)r.readByte(), r.readByte(), now);
                        break;
                    case (byte)CommandType.WakeUpNode:
                        if (logger != null)
                        {
                            logger.IsAwake = true;
                        }
                        if (logger != null && request[6] == 0)
                        {
                            payload.AddRange(new WakeUpNodeAnswer() { AlarmTimeStamp = logger.SecurityTimeStamp }.ToBytes());
                        }
                        break;
                    default:
                        status = IllegalParameters;
                        break;
                }
                return Answer(command, status, logger == null ? (byte)0 : logger.BatteryImpedance, payload);
            }
        }

        private static byte[] Answer(byte command, byte status, byte impedance, List<byte> payload)
        {
            byte[] header = new byte[15];
            header[0] = command;
            header[1] = status;
            header[10] = impedance;
            return header.Concat(payload).ToArray();
        }

        private ulong MacValue()
        {
            return Convert.ToUInt64(Mac, 16);
        }

        private static DateTime? Date(uint seconds)
        {
            return seconds == 0 ? null : new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        private byte ReadUDB(SimulatedLogger logger, UDBType type, byte number, int offset, int count, DateTime now, List<byte> payload)
        {
            byte[] data;
            int start = offset;
            if (type == UDBType.TextData)
            {
                data = logger.TextUdb.ContainsKey(number) ? logger.TextUdb[number] : new byte[0];
            }
            else if (type == UDBType.Tasks && number == (byte)TasksUDBNo.CurrentLoggerTaskAndStatus)
            {
                data = new LogStatus() { CurrentTask = logger.Task(), sensor1LogCount = (uint)logger.LoggedCount(0, now),
                    sensor2LogCount = (uint)logger.LoggedCount(1, now), sensor3LogCount = (uint)logger.LoggedCount(2, now) }.ToBytes();
            }
            else if (type == UDBType.Tasks && number == (byte)TasksUDBNo.CurrentAlarmTask)
            {
                data = logger.AlarmTask.ToBytes();
            }
            else if (type == UDBType.BinaryData)
            {
                List<byte[]> pages = logger.LogPages(now);
                data = logger.Eeprom.ContainsKey(offset) ? logger.Eeprom[offset] : offset / 256 < pages.Count ? pages[offset / 256] : new byte[0];
                start = 0;
            }
            else
            {
                return IllegalParameters;
            }
            data = data.Skip(start).Take(count == 0 ? data.Length : count).ToArray();
            payload.AddRange(new byte[] { (byte)type, number, (byte)(offset >> 16), (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length });
            payload.AddRange(data);
            return Success;
        }

        private byte WriteUDB(SimulatedLogger logger, UDBType type, byte number, int offset, byte[] data, DateTime now)
        {
            if (type == UDBType.TextData)
            {
                logger.TextUdb[number] = data;
            }
            else if (type == UDBType.Tasks && number == (byte)TasksUDBNo.CurrentLoggerTaskAndStatus)
            {
                LoggerTask task = SerializedStuct.fromBytes<LoggerTask>(data);
                logger.Start(task.MissionTimeStamp ?? now, new[] { task.Sensor1MeasurementPeriod, task.Sensor2MeasurementPeriod, task.Sensor3MeasurementPeriod },
                    task.isWrapAroundEnabled == WrapAroundState.Enabled, logger.Location, logger.MissionComment);
            }
            else if (type == UDBType.Tasks && number == (byte)TasksUDBNo.CurrentAlarmTask)
            {
                logger.AlarmTask = SerializedStuct.fromBytes<AlarmTasks>(data);
            }
            else if (type == UDBType.BinaryData)
            {
                logger.Eeprom[offset] = data;
            }
            else
            {
                return IllegalParameters;
            }
            logger.InfoTimeStamp = now;
            return Success;
        }

        private static uint SetPassword(SimulatedLogger logger, PassCmd command, uint password, Permissions rights, DateTime now)
        {
            switch (command)
            {
                case PassCmd.RD_DOMAIN_AR:
                    return (uint)logger.DomainRights;
                case PassCmd.WR_DOMAIN:
                    logger.Domain = password;
                    break;
                case PassCmd.WR_ALIEN_AR:
                    logger.AlienRights = rights;
                    break;
            }
            logger.SecurityTimeStamp = now;
            return 0;
        }

        private static byte RunPrescript(SimulatedLogger logger, PrescriptCommand command, byte param, DateTime now)
        {
            switch (command)
            {
                case PrescriptCommand.Sleep:
                    logger.IsLoggerMode |= param == 1;
                    logger.IsAwake = false;
                    return Success;
                case PrescriptCommand.StopOrRun:
                    if (param == 0)
                    {
                        logger.Stop(now);
                    }
                    else
                    {
                        logger.Start(logger.MissionStart ?? now, logger.Periods, logger.IsWrapAround, logger.Location, logger.MissionComment);
                    }
                    return Success;
            }
            return IllegalParameters;
        }

        /// <summary>
        /// A batch (DataCommand.SET_BASE): 1 refresh, 2 stop, 3 clear alarms, 4 download, 5 and 6 start (wrap-around
        /// and regular), 7 alarm task, 8 report task, 9 read security, 10 write security. Answers the fields it asks for.
        /// </summary>
        private byte[] Batch(SimulatedLogger logger, byte[] request, DateTime now, Action<byte[]> promt)
        {
            global::Serializer.Serializer.BitReader r = new global::Serializer.Serializer.BitReader(request);
            for (int i = 0; i < 12; i++)
            {
                r.readByte();
            }
            byte batchNumber = r.readByte();
            r.readByte();
            r.readByte();
            r.readInteger4();
            r.readInteger4();
            uint domain = r.readInteger4();
            uint[] passwords = { r.readInteger4(), r.readInteger4(), r.readInteger4(), r.readInteger4() };
            r.readInteger4();
            byte[] fields = Bytes(r, r.readByte());
            if (batchNumber != 1 && batchNumber != 2 && batchNumber != 3)
            {
                r.readByte();
            }

            switch (batchNumber)
            {
                case 2:
                    logger.Stop(now);
                    break;
                case 3:
                    logger.AlarmFlags = 0;
                    break;
                case 4:
                    uint lastKnown = r.readInteger4();
                    int top = r.readInteger3();
                    byte[] map = Bytes(r, r.readByte());
                    List<byte[]> pages = logger.LogPages(now);
                    for (int p = pages.Count - 1; p >= 0; p--)
                    {
                        int i = top - p;
                        if (lastKnown != SimulatedLogger.Seconds(logger.MissionStart) || i < 0 || (i < map.Length * 8 && (map[i / 8] & (0x80 >> (i % 8))) != 0))
                        {
                            List<byte> message = Promt(4, logger);
                            message.AddRange(SimulatedLogger.Int4(SimulatedLogger.Seconds(logger.MissionStart)));
                            message.AddRange(new byte[19]);
                            message.AddRange(Int2(pages[p].Length));
                            message.AddRange(pages[p]);
                            Thread.Sleep(PageMilliseconds);
                            promt(message.ToArray());
                        }
                    }
                    break;
                case 5:
                case 6:
                    DateTime? start = Date(r.readInteger4());
                    MeasurementPeriod[] periods = { (MeasurementPeriod)r.readByte(), (MeasurementPeriod)r.readByte(), (MeasurementPeriod)r.readByte() };
                    string location = Encoding.UTF8.GetString(Bytes(r, r.readByte()));
                    logger.Start(start ?? now, periods, batchNumber == 5, location, Encoding.UTF8.GetString(Bytes(r, r.readByte())));
                    break;
                case 7:
                    logger.AlarmTask = SerializedStuct.fromBytes<AlarmTasks>(request, 49 + fields.Length);
                    logger.InfoTimeStamp = now;
                    break;
                case 8:
                    logger.ReportPeriod = (MeasurementPeriod)r.readByte();
                    logger.DatalogTask = r.readByte();
                    logger.InfoTimeStamp = now;
                    break;
                case 10:
                    WriteSecurity(logger, r, now);
                    break;
            }
            return BatchAnswer(logger, fields, domain, passwords, now);
        }

        private static byte[] Bytes(global::Serializer.Serializer.BitReader r, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = r.readByte();
            }
            return bytes;
        }

        private static void WriteSecurity(SimulatedLogger logger, global::Serializer.Serializer.BitReader r, DateTime now)
        {
            byte mask = r.readByte();
            uint domain = r.readInteger4();
            Permissions domainRights = (Permissions)r.readInteger2();
            Permissions alienRights = (Permissions)r.readInteger2();
            uint[] passwords = new uint[4];
            Permissions[] rights = new Permissions[4];
            for (int i = 0; i < 4; i++)
            {
                passwords[i] = r.readInteger4();
                rights[i] = (Permissions)r.readInteger2();
            }
            logger.Domain = (mask & 0x01) != 0 ? domain : logger.Domain;
            logger.DomainRights = (mask & 0x02) != 0 ? domainRights : logger.DomainRights;
            logger.AlienRights = (mask & 0x04) != 0 ? alienRights : logger.AlienRights;
            for (int i = 0; i < 4; i++)
            {
                string comment = Encoding.UTF8.GetString(Bytes(r, r.readByte()));
                if ((mask & (0x10 << i)) != 0)
                {
                    logger.Passwords[i] = passwords[i];
                    logger.PasswordRights[i] = rights[i];
                    logger.PasswordComments[i] = comment;
                }
            }
            logger.SecurityTimeStamp = now;
        }

        /// <summary>
        /// A RefreshBatchAnswer: the number of fields, then each field's code and its value in the field's coding
        /// </summary>
        private static byte[] BatchAnswer(SimulatedLogger logger, byte[] fields, uint domain, uint[] passwords, DateTime now)
        {
            List<byte> answer = new List<byte>() { (byte)fields.Length };
            foreach (byte field in fields)
            {
                answer.Add(field);
                switch ((BatchFields)field)
                {
                    case BatchFields.FLD_NODE_TYPE:
                        answer.Add((byte)logger.Type);
                        break;

                    case BatchFields.FLD_SW_REV:
                        answer.AddRange(logger.SoftwareRevision.ToBytes());
                        break;

                    case BatchFields.FLD_HW_REV:
                        answer.AddRange(logger.HardwareRevision.ToBytes());
                        break;

                    case BatchFields.FLD_BOOT_REV:
                        answer.AddRange(logger.BootloaderRevision.ToBytes());
                        break;

                    case BatchFields.FLD_RSSI:
                        answer.Add(0x40);
                        break;

                    case BatchFields.FLD_BVOLT:
                        answer.AddRange(Int2(logger.BatteryVoltage));
                        break;

                    case BatchFields.FLD_PAGES:
                        answer.AddRange(Int2(logger.LogPages(now).Count));
                        break;

                    case BatchFields.FLD_INFO_TIMESTAMP:
                        answer.AddRange(SimulatedLogger.Int4(SimulatedLogger.Seconds(logger.InfoTimeStamp)));
                        break;

                    case BatchFields.FLD_ACS_TIMESTAMP:
                        answer.AddRange(SimulatedLogger.Int4(SimulatedLogger.Seconds(logger.SecurityTimeStamp)));
                        break;

                    case BatchFields.FLD_TIME:
                        answer.AddRange(SimulatedLogger.Int4(SimulatedLogger.Seconds(now + logger.ClockOffset)));
                        break;

                    case BatchFields.FLD_LOGSTAT:
                        answer.Add(logger.LogStat(now));
                        break;

                    case BatchFields.FLD_RF_REPORTS:
                        answer.AddRange(new RF_Reports() { ReportPeriod = logger.ReportPeriod, IsDatalogReportEnabled = logger.DatalogTask != 0 }.ToBytes());
                        break;

                    case BatchFields.FLD_STARTTIME:
                        answer.AddRange(SimulatedLogger.Int4(SimulatedLogger.Seconds(logger.MissionStart)));
                        break;

                    case BatchFields.FLD_BATLOG_CNT:
                        answer.AddRange(SimulatedLogger.Int4(0));
                        break;

                    case BatchFields.FLD_DOMAIN_AR:
                        answer.AddRange(Int2((int)(domain == logger.Domain ? logger.DomainRights : logger.AlienRights)));
                        break;

                    case BatchFields.FLD_ALIEN_AR:
                        answer.AddRange(Int2((int)logger.AlienRights));
                        break;

                    case BatchFields.FLD_ORRV_BATT:
                        answer.AddRange(new OrrvBatt() { ORRV = logger.BatteryImpedance, BATT = (byte)(logger.BatteryVoltage / 100) }.ToBytes());
                        break;

                    case BatchFields.FLD_DOMAIN_AR_RD:
                        answer.AddRange(Int2((int)logger.DomainRights));
                        break;

                    case BatchFields.FLD_ALIEN_AR_RD:
                        answer.AddRange(Int2((int)logger.AlienRights));
                        break;

                    default:
                        int n = SensorField(field, BatchFields.FLD_SNS1_VAL, BatchFields.FLD_SNS3_VAL);
                        if (n >= 0)
                        {
                            answer.AddRange(Int2(logger.RawValue(n, now)));
                            break;
                        }
                        n = SensorField(field, BatchFields.FLD_SNS1_DESCR, BatchFields.FLD_SNS3_DESCR);
                        if (n >= 0)
                        {
                            answer.AddRange(new SensorTypeFormat() { Type = logger.Formats[n] == DataFormat.NoSensor ? SensorType.NOT_PLUGGED : (SensorType)logger.Formats[n], Format = logger.Formats[n] }.ToBytes());
                            break;
                        }
                        n = SensorField(field, BatchFields.FLD_SNS1_PER, BatchFields.FLD_SNS3_PER);
                        if (n >= 0)
                        {
                            answer.Add((byte)logger.Periods[n]);
                            break;
                        }
                        n = SensorField(field, BatchFields.FLD_SNS1LOG_CNT, BatchFields.FLD_SNS3LOG_CNT);
                        if (n >= 0)
                        {
                            answer.AddRange(SimulatedLogger.Int4((uint)logger.LoggedCount(n, now)));
                            break;
                        }
                        n = SensorField(field, BatchFields.FLD_PASS0_AR, BatchFields.FLD_PASS3_AR);
                        if (n >= 0)
                        {
                            answer.AddRange(Int2((int)logger.RightsOf(passwords[n])));
                            break;
                        }
                        n = SensorField(field, BatchFields.FLD_PASS0_AR_RD, BatchFields.FLD_PASS3_AR_RD);
                        answer.AddRange(Int2((int)logger.PasswordRights[n]));
                        break;
                }
            }
            return answer.ToArray();
        }

        private static int SensorField(byte field, BatchFields first, BatchFields last)
        {
            return field >= (byte)first && field <= (byte)last ? field - (byte)first : -1;
        }

        private static byte[] Int2(int value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// The start of a promt: its type and the logger's serial
        /// </summary>
        private static List<byte> Promt(byte type, SimulatedLogger logger)
        {
            return new List<byte>() { type, (byte)(logger.Serial >> 16), (byte)(logger.Serial >> 8), (byte)logger.Serial };
        }

        private ReadRFReportAnswer Report(SimulatedLogger logger, DateTime now)
        {
            int[] raw = { logger.RawValue(0, now), logger.RawValue(1, now), logger.RawValue(2, now) };
            return new ReadRFReportAnswer() { ReportTime = now, NodeSerialID = logger.Serial, AlarmSrc = new AlarmSrc(), AlarmFlags = logger.AlarmFlags,
                Sensor1Type = (SensorType)logger.Formats[0], Sensor1Format = logger.Formats[0], Sensor1Value = raw[0],
                Sensor2Type = (SensorType)logger.Formats[1], Sensor2Format = logger.Formats[1], Sensor2Value = raw[1],
                Sensor3Type = (SensorType)logger.Formats[2], Sensor3Format = logger.Formats[2], Sensor3Value = raw[2] };
        }

        /// <summary>
        /// The logger reports its present values (promt 5): alarm source and flags at 26 and 27, then each plugged
        /// sensor's type, format and value
        /// </summary>
        public void SendReport(int serial)
        {
            lock (this)
            {
                SimulatedLogger logger = Find(serial);
                List<byte> message = Promt(5, logger);
                message.AddRange(SimulatedLogger.Int4(SimulatedLogger.Seconds(DateTime.UtcNow)));
                message.AddRange(new byte[18]);
                message.AddRange(new AlarmSrc().ToBytes());
                message.Add((byte)logger.AlarmFlags);
                message.Add((byte)((logger.Formats[0] != DataFormat.NoSensor ? 0x40 : 0) | (logger.Formats[1] != DataFormat.NoSensor ? 0x20 : 0) | (logger.Formats[2] != DataFormat.NoSensor ? 0x10 : 0)));
                for (int s = 0; s < 3; s++)
                {
                    if (logger.Formats[s] != DataFormat.NoSensor)
                    {
                        message.AddRange(new byte[] { (byte)logger.Formats[s], (byte)logger.Formats[s] });
                        message.AddRange(Int2(logger.RawValue(s, DateTime.UtcNow)));
                    }
                }
                lastReported = logger;
                ReportsSent++;
                SendPromt(message.ToArray());
            }
        }

        /// <summary>
        /// An alarm goes off on the logger (promt 6)
        /// </summary>
        public void RaiseAlarm(int serial, AlarmFlags flags)
        {
            lock (this)
            {
                SimulatedLogger logger = Find(serial);
                logger.AlarmFlags |= flags;
                List<byte> message = Promt(6, logger);
                message.AddRange(SimulatedLogger.Int4(SimulatedLogger.Seconds(DateTime.UtcNow)));
                message.AddRange(new byte[18]);
                message.AddRange(new AlarmSrc().ToBytes());
                message.Add((byte)logger.AlarmFlags);
                SendPromt(message.ToArray());
            }
        }

        /// <summary>
        /// The logger sends its location (promt 1) or its mission comment (promt 2): the length at 27, the text from 29
        /// </summary>
        public void SendText(int serial, byte type)
        {
            lock (this)
            {
                SimulatedLogger logger = Find(serial);
                byte[] text = Encoding.UTF8.GetBytes(type == 1 ? logger.Location : logger.MissionComment);
                List<byte> message = Promt(type, logger);
                message.AddRange(new byte[23]);
                message.AddRange(Int2(text.Length + 1));
                message.AddRange(text);
                message.Add(0);
                SendPromt(message.ToArray());
            }
        }

        /// <summary>
        /// The logger sends its alarm task (promt 3): offset at 27, size at 28, the task from 29
        /// </summary>
        public void SendAlarmTask(int serial)
        {
            lock (this)
            {
                SimulatedLogger logger = Find(serial);
                byte[] task = logger.AlarmTask.ToBytes();
                List<byte> message = Promt(3, logger);
                message.AddRange(new byte[23]);
                message.AddRange(new byte[] { 0, (byte)task.Length });
                message.AddRange(task);
                SendPromt(message.ToArray());
            }
        }

        /// <summary>
        /// The logger sends its newest log page (promt 7): the mission start at 34, the page from 38
        /// </summary>
        public void SendLastPage(int serial)
        {
            lock (this)
            {
                SimulatedLogger logger = Find(serial);
                List<byte> message = Promt(7, logger);
                message.AddRange(new byte[30]);
                message.AddRange(SimulatedLogger.Int4(SimulatedLogger.Seconds(logger.MissionStart)));
                message.AddRange(logger.LogPages(DateTime.UtcNow).Last());
                SendPromt(message.ToArray());
            }
        }

        /// <summary>
        /// An unsolicited promt: on the LAN a datagram to the promt port, and on the broker when the cloud side runs
        /// </summary>
        private void SendPromt(byte[] message)
        {
            byte[] frame = EthernetGatewayFactory.EncodeMessage(new List<byte>() { 0, 0x4B }.Concat(message).ToList()).ToArray();
            udp.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, EthernetGatewayFactory.PromtPort));
            PublishPromt(message);
        }

        /// <summary>
        /// Starts the LAN side: the pings, unless the gateway has a static IP, and the data port
        /// </summary>
        public void StartLan(bool isPinging)
        {
            listener = new TcpListener(IPAddress.Loopback, EthernetGatewayFactory.DataPort);
            listener.Start();
            Run(delegate
            {
                while (!isStopped)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(delegate { Serve(client); });
                }
            });
            Run(delegate
            {
                byte[] ping = new byte[] { 0x55, 0xC7, 0xB8, 0x23 }.Concat(BitConverter.GetBytes(MacValue()).Take(6).Reverse()).ToArray();
                while (isPinging && !isStopped)
                {
                    udp.Send(ping, ping.Length, new IPEndPoint(IPAddress.Loopback, EthernetGatewayFactory.PingPort));
                    Thread.Sleep(2000);
                }
            });
        }

        private static void Run(ThreadStart work)
        {
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    work();
                }
                catch (Exception)
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// One TCP request: a DLE-escaped frame 1B 02 ... 1B 03 with its CRC last; the promts and the answer go back
        /// on the same connection
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                List<byte> frame = new List<byte>();
                bool isEscape = false;
                while (true)
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                    {
                        return;
                    }
                    if (!isEscape && b == 0x1B)
                    {
                        isEscape = true;
                        continue;
                    }
                    if (isEscape)
                    {
                        isEscape = false;
                        if (b == 0x03)
                        {
                            break;
                        }
                        frame.AddRange(b == 0x02 ? new byte[0] : b == 0x04 ? new byte[] { 0x1B } : b == 0x05 ? new byte[] { 0x1B, 0x1B } : b == 0x06 ? new byte[] { 0x2B } : new byte[] { 0x2B, 0x2B });
                        continue;
                    }
                    frame.Add((byte)b);
                }
                if (!IsIntact(frame))
                {
                    return;
                }
                byte nonce = frame[0];
                Action<List<byte>> write = delegate (List<byte> data)
                {
                    byte[] bytes = EthernetGatewayFactory.EncodeMessage(data).ToArray();
                    stream.Write(bytes, 0, bytes.Length);
                };
                byte[] answer = Handle(frame.Skip(1).Take(frame.Count - 3).ToArray(), delegate (byte[] promt) { write(new List<byte>() { nonce, 0x4B }.Concat(promt).ToList()); });
                write(new List<byte>() { nonce }.Concat(answer).ToList());
            }
        }

        /// <summary>
        /// True when a frame [nonce, request, CRC-16] is long enough and its CRC matches
        /// </summary>
        private static bool IsIntact(List<byte> frame)
        {
            return frame.Count >= 3 && USB3GatewayFactory.Usb3GatewayFactory.CalculateCRC(frame, frame.Count - 2) == (frame[frame.Count - 2] << 8 | frame[frame.Count - 1]);
        }

        public void Dispose()
        {
            isStopped = true;
            if (listener != null)
            {
                listener.Stop();
            }
        }
    }
}
