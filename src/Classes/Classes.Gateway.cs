/*
 * Defines the byte layouts of messages exchanged with a gateway dongle and, through it, with radio
 * nodes, along with a few small value types used inside them. Each class derives from
 * SerializedStuct and tags its properties with SerializedType attributes that give the wire coding
 * of each field, such as a byte, a multi-byte integer, a bit field, a nested struct, a
 * length-prefixed or reserved byte run. Properties with only a getter supply constant command,
 * type and count bytes, while settable ones carry values chosen per call. Several requests have a
 * static Send helper that fills in a request, sets Group to 0, and hands it to
 * TempReportCore.Gateway's sendMessage, sendMessageToNode or sendMessageToNodeVoid, passing the
 * transmit power Range by reference.
 */
using System;
using Serializer;
using System.Text;
using System.Security;
using System.Collections.Generic;
using TempReport.API;
using Classes;
using static TempReportCore.AccessControl;

namespace Classes
{
    /// <summary>
    /// Carries only the fixed command byte 0x61.
    /// </summary>
    public class DongleMezStatusRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x61; } }
    }
    /// <summary>
    /// Holds a Wi-Fi status byte, a four-byte IPAddress4 struct and an RSSI value coded as a single
    /// byte.
    /// </summary>
    public class DongleMezStatusAnswer : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte WifiStatus { get; set; }
        [SerializedType(Coding.Struct)]
        public IPAddress4 IPAddress { get; set; }
        [SerializedType(Coding.Byte)]
        public RSSI RSSI { get; set; }
    }

    /// <summary>
    /// Reads a text entry: fixed command 0x66 and a zero reserved byte, then StrCmd, set by the
    /// constructor, choosing the entry.
    /// </summary>
    public class DongleGetEEPROMTextRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x66; } }
        [SerializedType(Coding.Byte)]
        public byte Reserved { get { return 0x00; } }
        [SerializedType(Coding.Byte)]
        public byte StrCmd { get; set; }

        public DongleGetEEPROMTextRequest (byte StrCmd)
        {
            this.StrCmd = StrCmd;
        }
    }

    /// <summary>
    /// Shares command 0x66 with the read request but adds 12 reserved bytes and a length-prefixed
    /// payload after StrCmd.
    /// </summary>
    public class DongleSetEEPROMTextRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x66; } }
        [SerializedType(Coding.Byte)]
        public byte Reserved { get { return 0x00; } }
        [SerializedType(Coding.Byte)]
        public byte StrCmd { get; set; }  
        [SerializedType(Coding.ReservedBytes, 12)]
        public byte[] Reserved2 { get; set; }  
        [SerializedType(Coding.LengthAndBytes)]
        public byte[] Data { get; set; } 

        public DongleSetEEPROMTextRequest(byte StrCmd, string newValue)
        {
            // Setting bit 7 of the selector marks the request as a write. For example, selector
            // 0x05 is sent as 0x85, and a selector that already has bit 7 set is unchanged.
            this.StrCmd = (byte)(StrCmd | 0x80);
            // Stores the text as UTF-8 bytes, so Data's length is a byte count and not a character
            // count. A null newValue makes Encoding.GetBytes throw ArgumentNullException.
            Data = Encoding.UTF8.GetBytes(newValue);
        }
    }

    /// <summary>
    /// Uses the same 0x66 layout as the text write with a fixed selector 0xA4, which already has
    /// bit 7 set, then a fixed data byte of 1. Reserved2 is left for the caller to set.
    /// </summary>
    public class DongleRestarWiFiRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x66; } }
        [SerializedType(Coding.Byte)]
        public byte Reserved { get { return 0x00; } }
        [SerializedType(Coding.Byte)]
        public byte StrCmd { get { return 0xA4; } }
        [SerializedType(Coding.ReservedBytes, 12)]
        public byte[] Reserved2 { get; set; }
        [SerializedType(Coding.Byte)]
        public byte Data1 { get { return 0x01; } }
    }

    /// <summary>
    /// Returns the requested text as raw length-prefixed bytes; decoding is left to the caller.
    /// </summary>
    public class DongleGetEEPROMTextAnswer : SerializedStuct
    {
        [SerializedType(Coding.LengthAndBytes)]
        public byte[] Data { get; set; }
    }
    /// <summary>
    /// Has no fields, so the answer carries no payload.
    /// </summary>
    public class DongleRestarWiFiAnswer : SerializedStuct
    {
    }
    public class DongleSetEEPROMTextAnswer : SerializedStuct
    {
    }

    public class OrrvBatt : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte ORRV { get; set; }
        [SerializedType(Coding.Byte)]
        public byte BATT { get; set; }
    }

    /// <summary>
    /// Sensor type and data format are each coded as one byte.
    /// </summary>
    public class SensorTypeFormat : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public SensorType Type { get; set; }
        [SerializedType(Coding.Byte)]
        public DataFormat Format { get; set; }
    }

    public class IPAddress4 : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte B1 { get; set; }
        [SerializedType(Coding.Byte)]
        public byte B2 { get; set; }
        [SerializedType(Coding.Byte)]
        public byte B3 { get; set; }
        [SerializedType(Coding.Byte)]
        public byte B4 { get; set; }
        public override string ToString()
        {
            return B1 + "." + B2 + "." + B3 + "." + B4;
        }
    }
    public class Revision : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Major { get; set; }
        [SerializedType(Coding.Byte)]
        public byte Minor { get; set; }
        /// <summary>
        /// Packs the version into one comparable number, for example 2.15 gives 2015. Minor is a
        /// byte of at most 255, so it never carries into the Major part and integer order matches
        /// version order.
        /// </summary>
        public int ToInt()
        {
            return Major * 1000 + Minor;
        }
        public override string ToString()
        {
            // Prints Minor as a plain number, so Minor 5 gives "2.5" and Minor 50 gives "2.50".
            // These are distinct versions, 2005 and 2050 by ToInt.
            return Major + "." + Minor;
        }
    }

    /// <summary>
    /// Packs three two-byte Revision structs, a two-byte buffer size, a build byte, a four-byte
    /// serial, and a six-byte MAC held in a ulong.
    /// </summary>
    public class DongleGetRevisionAnswer : SerializedStuct
    {
        [SerializedType(Coding.Struct)]
        public Revision CalririoRevision { get; set; }
        [SerializedType(Coding.Integer2)]
        public int USBBufferSize { get; set; }
        [SerializedType(Coding.Struct)]
        public Revision FirmwareRevision { get; set; }
        [SerializedType(Coding.Byte)]
        public byte FirmwareBuildNumber { get; set; }
        [SerializedType(Coding.Struct)]
        public Revision HardwareRevision { get; set; }
        [SerializedType(Coding.Integer4)]
        public uint SerialID { get; set; }
        [SerializedType(Coding.Integer6)]
        public ulong MAC { get; set; }
    }

    /// <summary>
    /// Carries only command byte 0x01.
    /// </summary>
    public class DongleGetStatusRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x01; } }
    }

    /// <summary>
    /// Watchdog counters: two single-byte fields, three four-byte counts, and a final two-byte
    /// count.
    /// </summary>
    public class DongleWatchdogAnswer : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte EnCnt { get; set; }
        [SerializedType(Coding.Byte)]
        public byte Tripped { get; set; }
        [SerializedType(Coding.Integer4)]
        public uint TotalResets { get; set; }
        [SerializedType(Coding.Integer4)]
        public uint HardwareResets { get; set; }
        [SerializedType(Coding.Integer4)]
        public uint DetachAttachCount { get; set; }
        [SerializedType(Coding.Integer2)]
        public int LastResetDetachAttachCount { get; set; }
    }

    /// <summary>
    /// Command 0x0d, a reserved byte left at its default, then the watchdog sub-command chosen by
    /// the caller.
    /// </summary>
    public class DongleWatchdogRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x0d; } }
        [SerializedType(Coding.Byte)]
        public byte Reserved { get; set; }
        [SerializedType(Coding.Byte)]
        public DongleWatchdogCommands WatchdogCommand { get; set; }
        /// <summary>
        /// Builds the request and sends it through the gateway. Any exception during sending is
        /// swallowed and null is returned, so callers must treat null as failure rather than expect
        /// an exception.
        /// </summary>
        public static DongleWatchdogAnswer Send(DongleWatchdogCommands WatchdogCommand)
        {
            try
            {
                DongleWatchdogRequest request = new DongleWatchdogRequest
                {
                    WatchdogCommand = WatchdogCommand
                };
                return TempReportCore.Gateway.sendMessage(request);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Command 0x02 with RdWr fixed at 0, an ABS_TIME field in the DateTime01012001 coding, then
    /// seven RTC bytes that setRTCTime fills. setRTCTime does not touch ABS_TIME, so that field
    /// must be set separately.
    /// </summary>
    public class DongleSetTimeRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x02; } }
        [SerializedType(Coding.Byte)]
        public byte RdWr { get { return 0x00; } }
        [SerializedType(Coding.DateTime01012001)]
        public DateTime ABS_TIME { get; set; }
        [SerializedType(Coding.Bytes, 7)]
        public byte[] RTCTime { get; set; }

        /// <summary>
        /// Converts to UTC and fills RTCTime with BCD fields in this order: second, minute, hour,
        /// weekday, day, month, year. A value whose Kind is Unspecified is treated as local time by
        /// ToUniversalTime, and a Utc value is left as is.
        /// </summary>
        public void setRTCTime(DateTime timeToSet)
        {
            //convert target time to UTC/GMT time
            timeToSet = timeToSet.ToUniversalTime();
            RTCTime = new byte[7];
            // BCD packing puts the tens digit in the high nibble and the units digit in the low
            // nibble, so 45 seconds becomes 0x45. The minute, hour and day lines below use the
            // same scheme.
            RTCTime[0] = (byte)((byte)(timeToSet.Second / 10) << 4 | (byte)(timeToSet.Second % 10));
            RTCTime[1] = (byte)((byte)(timeToSet.Minute / 10) << 4 | (byte)(timeToSet.Minute % 10));
            RTCTime[2] = (byte)((byte)(timeToSet.Hour / 10) << 4 | (byte)(timeToSet.Hour % 10));
            // DayOfWeek counts Sunday as 0, so (d+6)%7+1 renumbers the week from Monday=1 to
            // Sunday=7. For example, Sunday gives (0+6)%7+1 = 7 and Monday gives (1+6)%7+1 = 1.
            RTCTime[3] = (byte)(((byte)timeToSet.DayOfWeek + 6) % 7 + 1);
            RTCTime[4] = (byte)((byte)(timeToSet.Day / 10) << 4 | (byte)(timeToSet.Day % 10));
            // Month is BCD, and bit 5 is set in leap years. A month's tens digit is at most 1, so
            // it uses only bit 4 and leaves bit 5 free. For example, December 2024 gives 0x12 |
            // 0x20 = 0x32.
            RTCTime[5] =
                (byte)((byte)(timeToSet.Month / 10) << 4 |
                (byte)(timeToSet.Month % 10) |
                ((DateTime.IsLeapYear(timeToSet.Year)) ? (1 << 5) : 0));
            // Keeps only the last two digits of the year as BCD, for example 2024 gives tens digit
            // 2 and units 4, which is 0x24.
            RTCTime[6] = (byte)((byte)((timeToSet.Year / 10) % 10) << 4 | (byte)(timeToSet.Year % 10));
        }
    }

    /// <summary>
    /// Command 0x04, one reserved byte, then the output device and its new state as single bytes.
    /// </summary>
    public class DongleSetOutputRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x04; } }
        [SerializedType(Coding.ReservedBytes, 1)]
        public byte[] reserved { get { return null; } }
        [SerializedType(Coding.Byte)]
        public DongleOutputDevice Device { get; set; }
        [SerializedType(Coding.Byte)]
        public byte State { get; set; }
    }

    /// <summary>
    /// Holds the dongle clock in the DateTime01012001 coding, followed by six single-byte status
    /// fields including the alarm and report counts.
    /// </summary>
    public class DongleGetStatusAnswer : SerializedStuct
    {
        [SerializedType(Coding.DateTime01012001)]
        public DateTime Time { get; set; }
        [SerializedType(Coding.Byte)]
        public DongleStatusFlags Flags { get; set; }
        [SerializedType(Coding.Byte)]
        public Script Script { get; set; }
        [SerializedType(Coding.Byte)]
        public byte I2CStatus { get; set; }
        [SerializedType(Coding.Byte)]
        public byte LoggerStatus { get; set; }
        [SerializedType(Coding.Byte)]
        public byte AlarmsCount { get; set; }
        [SerializedType(Coding.Byte)]
        public byte ReportsCount { get; set; }
    }

    /// <summary>
    /// Reads a four-byte result into a ulong after the fields inherited from NodeAnswerStuct.
    /// </summary>
    public class SetRFPasswordAnswer : NodeAnswerStuct
    {
        [SerializedType(Coding.Integer4)]
        public ulong Result { get; set; }
    }

    /// <summary>
    /// Command 0x59 addressed to one node by group byte and three-byte serial, followed by the
    /// password sub-command, a four-byte password and two-byte permissions.
    /// </summary>
    public class SetRFPasswordRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x59; } }
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public int NodeSerialID { get; set; }
        [SerializedType(Coding.Byte)]
        public PassCmd PassCmd { get; set; }
        [SerializedType(Coding.Integer4)]
        public uint Password { get; set; }
        [SerializedType(Coding.Integer2)]
        public TempReport.API.Permissions AccessRights { get; set; }
        /// <summary>
        /// Fills the request with Group 0 and sends it to the node with the given serial. TxPower
        /// is passed by reference to the gateway call, so any change that call makes to it reaches
        /// the caller.
        /// </summary>
        public static SetRFPasswordAnswer Send(Password access, ref Range TxPower, int serial, PassCmd passCmd, uint Password, TempReport.API.Permissions permissions)
        {
            SetRFPasswordRequest request = new SetRFPasswordRequest();
            request.Group = 0;
            request.NodeSerialID = serial;
            request.PassCmd = passCmd;
            request.Password = Password;
            request.AccessRights = permissions;
            return TempReportCore.Gateway.sendMessageToNode<SetRFPasswordAnswer>(access, serial, ref TxPower, request);
        }
    }

    /// <summary>
    /// Node write command 0x58 with UDB type fixed to BinaryData. The three-byte Offset and
    /// two-byte Cnt locate the write, followed by three reserved bytes and the raw data.
    /// </summary>
    public class WriteNodeBinaryUDBRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x58; } }
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public int NodeSerialID { get; set; }
        [SerializedType(Coding.Byte)]
        public UDBType UDBType { get { return Classes.UDBType.BinaryData; } }
        [SerializedType(Coding.Byte)]
        public BinaryUDBNo UDBNo { get; set; }
        [SerializedType(Coding.Integer3)]
        public int Offset { get; set; }
        [SerializedType(Coding.Integer2)]
        public int Cnt { get; set; }
        [SerializedType(Coding.ReservedBytes, 3)]
        public byte[] reserved1 { get { return null; } }
        [SerializedType(Coding.Bytes)]
        public byte[] Data { get; set; }

        /// <summary>
        /// The page number becomes a byte offset in 256-byte pages, so page 3 writes at offset 768.
        /// Cnt is the data length, and a null data array throws at data.Length.
        /// </summary>
        public static void Send(Password access, ref Range TxPower, int serial, BinaryUDBNo UDBCode, int pageNumber, byte[] data)
        {
            WriteNodeBinaryUDBRequest request = new WriteNodeBinaryUDBRequest();
            request.NodeSerialID = serial;
            request.Group = 0;
            request.UDBNo = UDBCode;
            request.Offset = pageNumber * 256;
            request.Cnt = data.Length;
            request.Data = data;
            TempReportCore.Gateway.sendMessageToNodeVoid(access, serial, ref TxPower, request);
        }
    }

    /// <summary>
    /// Same 0x58 layout as the binary write, with UDB type fixed to TextData and a text entry
    /// number.
    /// </summary>
    public class WriteNodeTextUDBRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x58; } }
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public int NodeSerialID { get; set; }
        [SerializedType(Coding.Byte)]
        public UDBType UDBType { get { return Classes.UDBType.TextData; } }
        [SerializedType(Coding.Byte)]
        public TextUDBNo UDBNo { get; set; }
        [SerializedType(Coding.Integer3)]
        public int Offset { get; set; }
        [SerializedType(Coding.Integer2)]
        public int Cnt { get; set; }
        [SerializedType(Coding.ReservedBytes, 3)]
        public byte[] reserved1 { get { return null; } }
        [SerializedType(Coding.Bytes)]
        public byte[] Data { get; set; }

        /// <summary>
        /// Encodes the text as UTF-8 and writes it at offset 0 with no terminator added. Cnt comes
        /// from the encoded byte count, so "°C" counts as 3 bytes.
        /// </summary>
        public static void Send(Password access, ref Range TxPower, int serial, TextUDBNo UDBCode, string text)
        {
            List<byte> data = new List<byte>(Encoding.UTF8.GetBytes(text));
            WriteNodeTextUDBRequest request = new WriteNodeTextUDBRequest();
            request.NodeSerialID = serial;
            request.Group = 0;
            request.UDBNo = UDBCode;
            request.Offset = 0;
            request.Cnt = (byte)data.Count;
            request.Data = data.ToArray();
            TempReportCore.Gateway.sendMessageToNodeVoid(access, serial, ref TxPower, request);
        }
    }

    /// <summary>
    /// Writes the logger task with type Tasks, entry CurrentLoggerTaskAndStatus, offset 0 and a
    /// count fixed at 16, whatever the LoggerTask holds.
    /// </summary>
    public class WriteNodeTaskUDBRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x58; } }
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public int NodeSerialID { get; set; }
        [SerializedType(Coding.Byte)]
        public UDBType UDBType { get { return Classes.UDBType.Tasks; } }
        [SerializedType(Coding.Byte)]
        public TasksUDBNo UDBNo { get { return TasksUDBNo.CurrentLoggerTaskAndStatus; } }
        [SerializedType(Coding.Integer3)]
        public int Offset { get { return 0x000000; } }
        [SerializedType(Coding.Integer2)]
        public int Cnt { get { return 16; } }
        [SerializedType(Coding.ReservedBytes, 3)]
        public byte[] reserved1 { get { return null; } }
        [SerializedType(Coding.Struct)]
        public LoggerTask Task { get; set; }

        /// <summary>
        /// Sends the task to the node with Group 0 and waits for no answer payload.
        /// </summary>
        public static void Send(Password access, ref Range TxPower, int nodeSerialID, LoggerTask task)
        {
            WriteNodeTaskUDBRequest request = new WriteNodeTaskUDBRequest();
            request.NodeSerialID = nodeSerialID;
            request.Group = 0;
            request.Task = task;
            TempReportCore.Gateway.sendMessageToNodeVoid(access, nodeSerialID, ref TxPower, request);
        }
    }

    /// <summary>
    /// The first three bit fields total 2+3+3 = 8 bits, then comes a two-byte threshold, and the
    /// last four total 4+1+2+1 = 8 bits.
    /// </summary>
    public class Preprocessor : SerializedStuct
    {
        [SerializedType(Coding.Bits2)]
        public AlarmSource Source { get; set; }
        [SerializedType(Coding.Bits3)]
        public Averaging Averaging { get; set; }
        [SerializedType(Coding.Bits3)]
        public byte Reserved1 { get; set; }
        [SerializedType(Coding.Integer2)]
        public int Threshold { get; set; }
        [SerializedType(Coding.Bits4)]
        public Grace Grace { get; set; }
        [SerializedType(Coding.BooleanBit)]
        public bool Reserved2 { get; set; }
        [SerializedType(Coding.Bits2)]
        public CumulativeGrace GraceCumulative { get; set; }
        [SerializedType(Coding.Bits1)]
        public Comparison Comparison { get; set; }
    }

    /// <summary>
    /// The single-bit and multi-bit fields come in groups of 3+3+1+1 and 3+1+4 bits, each totalling
    /// 8. These are followed by a reserved byte, the LocalRelayBehaviour bits and a final reserved
    /// byte.
    /// </summary>
    public class AlarmPostProcessor : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte ID { get; set; }
        [SerializedType(Coding.Bits3)]
        public RFMessageBehaviour RFMessageBehaviour { get; set; }
        [SerializedType(Coding.Bits3)]
        public byte Reserved { get; set; }
        [SerializedType(Coding.BooleanBit)]
        public bool IsSendRFWhenTriggerChanges { get; set; }
        [SerializedType(Coding.BooleanBit)]
        public bool PutTimeStamp { get; set; }
        [SerializedType(Coding.Bits3)]
        public GatewayRelayBehaviour GatewayRelayBehaviour { get; set; }
        [SerializedType(Coding.BooleanBit)]
        public bool IsTurnOffRelayIfConditionOver { get; set; }
        [SerializedType(Coding.Bits4)]
        public byte Reserved4 { get; set; }
        [SerializedType(Coding.Byte)]
        public byte Reserved3 { get; set; }
        [SerializedType(Coding.Struct)]
        public LocalRelayBehaviour LocalRelayBehaviour { get; set; }
        [SerializedType(Coding.Byte)]
        public byte Reserved2 { get; set; }
    }

    /// <summary>
    /// Set and reset relay flags, each followed by three reserved bits, totalling 8 bits.
    /// </summary>
    public class LocalRelayBehaviour : SerializedStuct
    {
        [SerializedType(Coding.BooleanBit)]
        public bool IsSetRelay { get; set; }
        [SerializedType(Coding.Bits3)]
        public byte Reserved1 { get; set; }
        [SerializedType(Coding.BooleanBit)]
        public bool IsResetRelay { get; set; }
        [SerializedType(Coding.Bits3)]
        public byte Reserved2 { get; set; }
    }

    /// <summary>
    /// Counting each group of bit fields as the byte it fills, four 4-byte preprocessors give 16
    /// bytes. The two condition blocks give 8 bytes each with their reserved bytes and the byte
    /// flag or grace-period byte. Two 6-byte post-processors add 12, which totals 44, the fixed Cnt
    /// used by the alarm task requests.
    /// </summary>
    public class AlarmTasks : SerializedStuct
    {
        [SerializedType(Coding.Struct)]
        public Preprocessor Preprocessor1 { get; set; }
        [SerializedType(Coding.Struct)]
        public Preprocessor Preprocessor2 { get; set; }
        [SerializedType(Coding.Struct)]
        public Preprocessor Preprocessor3 { get; set; }
        [SerializedType(Coding.Struct)]
        public Preprocessor Preprocessor4 { get; set; }
        [SerializedType(Coding.Byte)]
        public Source SetSource1 { get; set; }
        [SerializedType(Coding.Byte)]
        public Source ResetSource1 { get; set; }
        [SerializedType(Coding.Byte)]
        public ResetEvent ResetEvent1 { get; set; }
        [SerializedType(Coding.Byte)]
        public ResetOption ResetOption1 { get; set; }
        [SerializedType(Coding.ReservedBytes, 3)]
        public byte[] Reserved1 { get; set; }
        [SerializedType(Coding.BooleanByte)]
        public bool IsAlarmWhenLoggingOnly { get; set; }
        [SerializedType(Coding.Byte)]
        public Source SetSource2 { get; set; }
        [SerializedType(Coding.Byte)]
        public Source ResetSource2 { get; set; }
        [SerializedType(Coding.Byte)]
        public ResetEvent ResetEvent2 { get; set; }
        [SerializedType(Coding.Byte)]
        public ResetOption ResetOption2 { get; set; }
        [SerializedType(Coding.ReservedBytes, 3)]
        public byte[] Reserved2 { get; set; }
        [SerializedType(Coding.Byte)]
        public CumulativeGracePeriod CumulativeGracePeriod2 { get; set; }
        [SerializedType(Coding.Struct)]
        public AlarmPostProcessor PostProcessor1 { get; set; }
        [SerializedType(Coding.Struct)]
        public AlarmPostProcessor PostProcessor2 { get; set; }
    }

    /// <summary>
    /// Writes the whole alarm task block, a fixed count of 44, at offset 0 of CurrentAlarmTask.
    /// There is no Send helper, so the caller sets Group, NodeSerialID and Tasks.
    /// </summary>
    public class WriteAlarmTaskUDBRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x58; } }
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public int NodeSerialID { get; set; }
        [SerializedType(Coding.Byte)]
        public UDBType UDBType { get { return Classes.UDBType.Tasks; } }
        [SerializedType(Coding.Byte)]
        public TasksUDBNo UDBNo { get { return TasksUDBNo.CurrentAlarmTask; } }
        [SerializedType(Coding.Integer3)]
        public int Offset { get { return 0x000000; } }
        [SerializedType(Coding.Integer2)]
        public int Cnt { get { return 44; } }
        [SerializedType(Coding.ReservedBytes, 3)]
        public byte[] reserved1 { get { return null; } }
        [SerializedType(Coding.Struct)]
        public AlarmTasks Tasks { get; set; }
    }

    /// <summary>
    /// Takes its command byte from CommandType.NodeCommand rather than a literal, and has no data
    /// field because it only asks for 44 bytes of CurrentAlarmTask.
    /// </summary>
    public class ReadAlarmTaskUDBRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return (byte)CommandType.NodeCommand; } }
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public int NodeSerialID { get; set; }
        [SerializedType(Coding.Byte)]
        public UDBType UDBType { get { return Classes.UDBType.Tasks; } }
        [SerializedType(Coding.Byte)]
        public TasksUDBNo UDBNo { get { return TasksUDBNo.CurrentAlarmTask; } }
        [SerializedType(Coding.Integer3)]
        public int Offset { get { return 0x000000; } }
        [SerializedType(Coding.Integer2)]
        public int Cnt { get { return 44; } }
        
        public static AlarmTasks Send(Password access, ref Range TxPower, int nodeSerialID)
        {
            ReadAlarmTaskUDBRequest request = new ReadAlarmTaskUDBRequest();
            request.NodeSerialID = nodeSerialID;
            request.Group = 0;


            // Returns only the AlarmTasks part of the answer and discards the type, entry, offset
            // and count fields that precede it.
            return TempReportCore.Gateway.sendMessageToNode<ReadAlarmTaskUDBAnswer>(access, nodeSerialID, ref TxPower, request).Task;
        }
    }

    /// <summary>
    /// The entry number here is typed as TextUDBNo even though the request asks for a task entry.
    /// It is read as one byte and not used by ReadAlarmTaskUDBRequest.Send.
    /// </summary>
    public class ReadAlarmTaskUDBAnswer : NodeAnswerStuct
    {
        [SerializedType(Coding.Byte)]
        public UDBType UDBType { get; set; }
        [SerializedType(Coding.Byte)]
        public TextUDBNo TextUDBNo { get; set; }
        [SerializedType(Coding.Integer3)]
        public int Offset { get; set; }
        [SerializedType(Coding.Integer2)]
        public int Cnt { get; set; }
        [SerializedType(Coding.Struct)]
        public AlarmTasks Task { get; set; }
    }

    public class ReadNodeTextUDBRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return (byte)CommandType.NodeCommand; } }
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public int NodeSerialID { get; set; }
        [SerializedType(Coding.Byte)]
        public UDBType UDBType { get { return Classes.UDBType.TextData; } }
        [SerializedType(Coding.Byte)]
        public TextUDBNo TextUDBNo { get; set; }
        [SerializedType(Coding.Integer3)]
        public int Offset { get; set; }
        [SerializedType(Coding.Integer2)]
        public int Cnt { get; set; }

        /// <summary>
        /// Requests the text entry at offset 0 with Cnt 0 and decodes the answer's Dat bytes as
        /// UTF-8.
        /// </summary>
        public static string Send(Password access, ref Range TxPower, int nodeSerialID, TextUDBNo uDBNo)
        {
            ReadNodeTextUDBRequest request = new ReadNodeTextUDBRequest();
            request.Group = 0;
            request.NodeSerialID = nodeSerialID;
            request.TextUDBNo = uDBNo;
            request.Offset = 0;
            request.Cnt = 0;
            ReadNodeTextUDBAnswer answer = TempReportCore.Gateway.sendMessageToNode<ReadNodeTextUDBAnswer>(access, nodeSerialID, ref TxPower, request);
            int length;
            // Stops at the first zero byte or at the end of Dat. For example, bytes 'A','B',0,0
            // give "AB", and a leading zero gives an empty string.
            for (length = 0; (length < answer.Dat.Length) && (answer.Dat[length] != 0); length++) { }
            return Encoding.UTF8.GetString(answer.Dat, 0, length);
        }
    }

    /// <summary>
    /// Command 0x0B reads four bytes of the OwnerUserID text entry from offset 0. It carries no
    /// group or node serial, so it is sent to the gateway itself.
    /// </summary>
    public class ReadGatewayOwnerRequest : SerializedStuct
    {
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x0B; } }
        [SerializedType(Coding.Byte)]
        public UDBType UDBType { get { return Classes.UDBType.TextData; } }
        [SerializedType(Coding.Byte)]
        public TextUDBNo TextUDBNo { get { return Classes.TextUDBNo.OwnerUserID; } }
        [SerializedType(Coding.Integer3)]
        public int Offset { get { return 0x000000; } }
        [SerializedType(Coding.Integer2)]
        public int Cnt { get { return 4;  } }
    }
    /// <summary>
    /// The four owner bytes are read as a single unsigned integer.
    /// </summary>
    public class ReadGatewayOwnerAnswer : SerializedStuct
    {
        [SerializedType(Coding.Integer4)]
        public uint OwnerID { get; set; }
    }
}
