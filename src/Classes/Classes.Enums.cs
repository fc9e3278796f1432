/*
 * Defines the numeric codes that the doc comments describe as command bytes, coded reply fields,
 * sensor formats, periods and option selectors. Members carry explicit values because the numbers
 * are the codes themselves, and several BatchFields groups rely on consecutive numbering.
 * BatchFields is the only enum whose members carry attributes: SerializedType gives the coding of
 * a field's value and ObjectType the .NET type it decodes to, which is why the Serializer
 * namespace is imported. Several enums have no members and serve only as type names.
 */
using System;
using Serializer;

namespace Classes
{
    /// <summary>
    /// Sampling and report periods of a node, packed in 4 bits by RF_Reports
    /// </summary>
    public enum MeasurementPeriod
    {
        /// <summary>
        /// 0 means the sensor takes no readings and 1 to 15 are the periods, so every member fits
        /// in the 4 bits RF_Reports packs it into (15 is binary 1111).
        /// </summary>
        SensorIsNotLogged = 0,
        _1_Sec = 1,
        _2_Sec = 2,
        _5_Sec = 3,
        _10_Sec = 4,
        _15_Sec = 5,
        _30_Sec = 6,
        _1_Min = 7,
        _2_Min = 8,
        _5_Min = 9,
        _10_Min = 10,
        _15_Min = 11,
        _30_Min = 12,
        _1_Hour = 13,
        _2_Hours = 14,
        _6_Hours = 15,
    }

    /// <summary>
    /// Reply fields a batch asks for; each carries its coding and the type it decodes to
    /// </summary>
    public enum BatchFields : byte
    {
        /// <summary>
        /// Codes run from 1 to 39 without a gap, and the byte base type keeps each code to one
        /// byte. Integer2-coded fields always decode to int, Integer4-coded ones to uint and
        /// Byte-coded ones to byte.
        /// </summary>
        [SerializedType(Coding.Byte)] [ObjectType(typeof(byte))] FLD_NODE_TYPE = 1,
        [SerializedType(Coding.Struct)] [ObjectType(typeof(Revision))] FLD_SW_REV = 2,
        [SerializedType(Coding.Struct)] [ObjectType(typeof(Revision))] FLD_HW_REV = 3,
        [SerializedType(Coding.Struct)] [ObjectType(typeof(Revision))] FLD_BOOT_REV = 4,
        [SerializedType(Coding.Byte)] [ObjectType(typeof(byte))] FLD_RSSI = 5,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_BVOLT = 6,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_PAGES = 7,
        /// <summary>
        /// FLD_INFO_TIMESTAMP, FLD_ACS_TIMESTAMP and FLD_STARTTIME use the nullable coding and
        /// decode to DateTime?, so these stamps can come back as null. FLD_TIME uses the plain
        /// coding and always decodes to a DateTime.
        /// </summary>
        [SerializedType(Coding.NullableDateTime01012001)] [ObjectType(typeof(DateTime?))] FLD_INFO_TIMESTAMP = 8,
        [SerializedType(Coding.NullableDateTime01012001)] [ObjectType(typeof(DateTime?))] FLD_ACS_TIMESTAMP = 9,
        [SerializedType(Coding.DateTime01012001)] [ObjectType(typeof(DateTime))] FLD_TIME = 10,
        [SerializedType(Coding.Byte)] [ObjectType(typeof(byte))] FLD_LOGSTAT = 11,
        [SerializedType(Coding.Struct)] [ObjectType(typeof(RF_Reports))] FLD_RF_REPORTS = 12,
        /// <summary>
        /// The sensor fields come in runs of three with consecutive codes: 13 to 15 values, 16 to
        /// 18 descriptors, 20 to 22 periods and 24 to 26 log counts. A sensor index 0 to 2 is the
        /// code minus the run's first code; FLD_SNS3_DESCR, for example, is 18 - 16 = 2.
        /// </summary>
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_SNS1_VAL = 13,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_SNS2_VAL = 14,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_SNS3_VAL = 15,
        [SerializedType(Coding.Struct)] [ObjectType(typeof(SensorTypeFormat))] FLD_SNS1_DESCR = 16,
        [SerializedType(Coding.Struct)] [ObjectType(typeof(SensorTypeFormat))] FLD_SNS2_DESCR = 17,
        [SerializedType(Coding.Struct)] [ObjectType(typeof(SensorTypeFormat))] FLD_SNS3_DESCR = 18,
        [SerializedType(Coding.NullableDateTime01012001)] [ObjectType(typeof(DateTime?))] FLD_STARTTIME = 19,
        [SerializedType(Coding.Byte)] [ObjectType(typeof(byte))] FLD_SNS1_PER = 20,
        [SerializedType(Coding.Byte)] [ObjectType(typeof(byte))] FLD_SNS2_PER = 21,
        [SerializedType(Coding.Byte)] [ObjectType(typeof(byte))] FLD_SNS3_PER = 22,
        [SerializedType(Coding.Integer4)] [ObjectType(typeof(uint))] FLD_BATLOG_CNT = 23,
        [SerializedType(Coding.Integer4)] [ObjectType(typeof(uint))] FLD_SNS1LOG_CNT = 24,
        [SerializedType(Coding.Integer4)] [ObjectType(typeof(uint))] FLD_SNS2LOG_CNT = 25,
        [SerializedType(Coding.Integer4)] [ObjectType(typeof(uint))] FLD_SNS3LOG_CNT = 26,
        /// <summary>
        /// Codes 27 to 32 hold DOMAIN, ALIEN and PASS0 to PASS3 in that order, and 34 to 39 repeat
        /// the order as _RD fields, so each _RD code is its plain code plus 7 (27 + 7 = 34). PASS0
        /// to PASS3 map to index 0 to 3 by subtracting 29, or 36 for _RD.
        /// </summary>
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_DOMAIN_AR = 27,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_ALIEN_AR = 28,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_PASS0_AR = 29,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_PASS1_AR = 30,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_PASS2_AR = 31,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_PASS3_AR = 32,
        [SerializedType(Coding.Struct)] [ObjectType(typeof(OrrvBatt))] FLD_ORRV_BATT = 33,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_DOMAIN_AR_RD = 34,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_ALIEN_AR_RD = 35,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_PASS0_AR_RD = 36,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_PASS1_AR_RD = 37,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_PASS2_AR_RD = 38,
        [SerializedType(Coding.Integer2)] [ObjectType(typeof(int))] FLD_PASS3_AR_RD = 39,
    }

    /// <summary>
    /// What DomainOrPassword of a request holds
    /// </summary>
    public enum DomPass
    {
        /// <summary>
        /// The values are 1 and 3 with no 2, so casting a received 2 to DomPass gives a value that
        /// is neither member.
        /// </summary>
        Domain = 1,
        Password = 3,
    }

    /// <summary>
    /// RF output power, stepped up by Gateway.sendMessageToNode on retries
    /// </summary>
    public enum Range
    {
        /// <summary>
        /// Levels rise from 1 to 5, so four steps up from Low reach Extreme. No member is 0, so
        /// default(Range) is not a defined level.
        /// </summary>
        Low = 1,
        Medium = 2,
        High = 3,
        VeryHigh = 4,
        Extreme = 5,
    }

    public enum RFNodeType
    {
        /// <summary>
        /// Unknown is 0, the same as default(RFNodeType). A received number above 9 casts to an
        /// unnamed value, not to Unknown.
        /// </summary>
        Unknown = 0,
        LoggerWEC_01 = 1,
        Logger_WEC_02_P = 2,
        Logger_WEC_02_Q = 3,
        PumpLogger_PULOG_02 = 4,
        Logger_WEC_01_E = 5,
        Logger_WEC_01_F = 6,
        Logger_WEC_01_C = 7,
        Logger_WEC_01_A = 8,
        Logger_WEC_01_V = 9,
    }

    public enum DataCommand
    {
        /// <summary>
        /// 0x45 fills the gap that CommandType leaves between RFTAlarm (0x44) and RFTRevision
        /// (0x46), so the two enums give distinct bytes from 0x40 to 0x48.
        /// </summary>
        SET_BASE = 0x45,
    }

    /// <summary>
    /// Command bytes of the gateway and node requests
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// Values are not contiguous: 0x0C, then 0x40 to 0x49 without 0x45, then 0x57 and 0x5A to
        /// 0x5C.
        /// </summary>
        WriteUDB = 0x0C,
        RFTSession = 0x40,
        RFCollect = 0x41,
        ReadSearchedSN = 0x42,
        RFTStatus = 0x43,
        RFTAlarm = 0x44,
        RFTRevision = 0x46,
        RFTRelay = 0x47,
        ReadLastRFReport = 0x48,
        ReadDataLog = 0x49,
        NodeCommand = 0x57,
        SetDateTime = 0x5A,
        RunPrescription = 0x5B,
        WakeUpNode = 0x5C,
    }

    public enum NodeCommand
    {
        /// <summary>
        /// 0x50 and 0x51 are unused by CommandType, so these node commands do not collide with it.
        /// </summary>
        GetNodeRevision = 0x50,
        GetNodeStatus = 0x51,
    }

    public enum SyncCommand
    {
        COMM_GET_DONGLE_VERSION = 0x03,
        COMM_GET_MEZ_HW_VERSION = 0x60,
    }

    public enum Script
    {
        NONE = 0,
    }

    public enum SetOptionalFields
    {
        SetReport = 1,
        SetLogger = 2,
        ReadSecurity = 3,
        WriteSecurity = 4,
        Download = 5,
        SetAlarm = 6,
    }

    public enum UDBType
    {
        /// <summary>
        /// Each UDBType member has a matching UDBNo enum whose members start at 0. LogsUDBNo is
        /// empty, so no Logs number has a name.
        /// </summary>
        TextData = 0,
        Tasks = 1,
        Logs = 2,
        BinaryData = 3,
    }

    public enum TextUDBNo
    {
        OwnerUserID = 0,
    }

    public enum TasksUDBNo
    {
        CurrentLoggerTaskAndStatus = 0,
        CurrentAlarmTask = 1,
    }

    public enum LogsUDBNo
    {
    }

    public enum BinaryUDBNo
    {
        EEPROM = 0,
    }

    /// <summary>
    /// Data format codes of the sensors; NA marks a sensor that is not in a log
    /// </summary>
    public enum DataFormat
    {
        /// <summary>
        /// Format codes run from 1 to 7. NoSensor (0) and NA (0xFF) are the two markers outside
        /// that range, and every member fits in one byte.
        /// </summary>
        NoSensor = 0,
        TEMP_M100_P309 = 1,
        RHUM_0_100 = 2,
        AC_CURR_0_10A = 3,
        LIQUID_0_100 = 4,
        TEMP16_M202_P453 = 5,
        TEMP15_M202_P453 = 6,
        VOLT_10mV = 7,
        NA = 0xFF,
    }

    public enum SensorType
    {
        /// <summary>
        /// Only Disabled (0) and NOT_PLUGGED (0xFF) are named, so any other value read into this
        /// type has no name.
        /// </summary>
        Disabled = 0,
        NOT_PLUGGED = 0xFF,
    }

    /// <summary>
    /// Two bits of LogStat (0xC0); 0 is a regular mission
    /// </summary>
    public enum WrapAroundState
    {
        /// <summary>
        /// Enabled is 1 inside the two bits under mask 0xC0, so in the whole LogStat byte it reads
        /// as 1 shifted left by 6, which is 0x40.
        /// </summary>
        Enabled = 1,
    }

    public enum PrescriptCommand
    {
        Sleep = 0,
        StopOrRun = 1,
    }

    public enum PassCmd
    {
        RD_DOMAIN_AR = 0,
        WR_DOMAIN = 1,
        WR_ALIEN_AR = 2,
    }

    /// <summary>
    /// These enums have no members, so any value held in them is an unnamed number.
    /// </summary>
    public enum RSSI { }
    public enum Source { }
    public enum ResetOption { }
    public enum ResetEvent { }
    public enum DongleWatchdogCommands { }
    public enum BatteryImpedance { }
    public enum Comparison { }
    public enum RFMessageBehaviour { }
    public enum Grace { }
    public enum GatewayRelayBehaviour { }
    public enum DongleStatusFlags { }
    public enum DongleOutputDevice { }
    public enum CumulativeGracePeriod { }
    public enum CumulativeGrace { }
}
