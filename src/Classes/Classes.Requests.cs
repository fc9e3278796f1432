/*
 * Defines the messages exchanged with a gateway and its nodes. Request classes pair get-only
 * properties that return constants (command code, UDB type, fixed offset, count or flag) with
 * settable properties the caller fills. Answer classes are filled from received bytes. Every type
 * derives from SerializedStuct: ToBytes hands the object to Serializer.Serializer, and fromBytes
 * or fromString build a typed instance back from raw or hex data. Each encoded property carries a
 * SerializedType attribute naming the coding the serializer applies to it. Several requests have
 * static Send helpers that build the request and pass it to TempReportCore.Gateway.
 */
using System;

namespace Classes
{
    /// <summary>
    /// Writes an owner ID into the OwnerUserID slot of the text UDB. Every header property is a
    /// get-only constant, so OwnerID is the only value that differs between instances. Cnt is fixed
    /// at 4, next to the single Integer4 OwnerID payload.
    /// </summary>
    public class WriteGatewayOwnerRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.WriteUDB; } }


        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public UDBType UDBType { get { return UDBType.TextData; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public TextUDBNo TextUDBNo { get { return TextUDBNo.OwnerUserID; } }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int Offset { get { return 0; } } //always overwrite

        [Serializer.SerializedType(Serializer.Coding.Integer2)]
        public int Cnt { get { return 4; } }

        /// <summary>
        /// The getter supplies no data, so the ReservedBytes coding and its length of 7 are all
        /// this property contributes.
        /// </summary>
        [Serializer.SerializedType(Serializer.Coding.ReservedBytes, 7)]
        public byte[] reserved { get { return null; } }

        [Serializer.SerializedType(Serializer.Coding.Integer4)]
        public uint OwnerID { get; set; }

    }

    /// <summary>
    /// Reads a window of a node's tasks UDB. TasksUDBNo picks the block, and Offset with Cnt picks
    /// the window. Command and UDBType cannot be changed.
    /// </summary>
    public class ReadNodeTasksUDBRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.NodeCommand; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Group { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int NodeSerialID { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public UDBType UDBType { get { return UDBType.Tasks; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public TasksUDBNo TasksUDBNo { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int Offset { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer2)]
        public int Cnt { get; set; }


    }

    /// <summary>
    /// Logs counterpart of the tasks read. It is the only request here built through a constructor
    /// rather than an object initializer.
    /// </summary>
    public class ReadNodeLogsUDBRequest : SerializedStuct
    {
        /// <summary>
        /// Sets only the node, the log block and the offset. Group and Cnt keep the int default of
        /// 0 until assigned afterwards, so a caller that needs a nonzero count must set Cnt after
        /// construction.
        /// </summary>
        public ReadNodeLogsUDBRequest(int NodeSerialID, LogsUDBNo LogsUDBNo, int Offset)
        {
            this.NodeSerialID = NodeSerialID;
            this.LogsUDBNo = LogsUDBNo;
            this.Offset = Offset;
        }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.NodeCommand; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Group { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int NodeSerialID { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public UDBType UDBType { get { return UDBType.Logs; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public LogsUDBNo LogsUDBNo { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int Offset { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer2)]
        public int Cnt { get; set; }


    }

    /// <summary>
    /// Binary-data counterpart of the tasks and logs reads, with UDBType fixed to BinaryData.
    /// </summary>
    public class ReadNodeBinaryUDBRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.NodeCommand; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Group { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int NodeSerialID { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public UDBType UDBType { get { return UDBType.BinaryData; } }

        /// <summary>
        /// This property shares the name LogsUDBNo with the logs request, but it holds a
        /// BinaryUDBNo that selects the binary block.
        /// </summary>
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public BinaryUDBNo LogsUDBNo { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int Offset { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer2)]
        public int Cnt { get; set; }


    }

    /// <summary>
    /// Sets a node's clock. NewDateTime is encoded with the DateTime01012001 coding, the same one
    /// used for the timestamps in the answers below.
    /// </summary>
    public class SetNodeTimeRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.SetDateTime; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Group { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int NodeSerialID { get; set; }

        [Serializer.SerializedType(Serializer.Coding.DateTime01012001)]
        public DateTime NewDateTime { get; set; }

        /// <summary>
        /// Builds the request with Group 0 and passes it to Gateway.sendMessageToNodeVoid. TxPower
        /// is passed by ref, so the gateway call can change the caller's range variable. No answer
        /// is returned to the caller.
        /// </summary>
        public static void Send(TempReportCore.AccessControl.Password access, ref Range TxPower, int nodeSerialId, DateTime newDate)
        {
            var req = new SetNodeTimeRequest()
            {
                NodeSerialID = nodeSerialId,
                Group = 0,
                NewDateTime = newDate,
            };
            TempReportCore.Gateway.sendMessageToNodeVoid(access, nodeSerialId, ref TxPower, req);
        }
    }
    
    
    /// <summary>
    /// Answer to a text UDB read. It echoes the UDB type, block number and offset, and Dat is
    /// decoded with the Length2AndBytes coding.
    /// </summary>
    public class ReadNodeTextUDBAnswer : NodeAnswerStuct
    {

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public UDBType UDBType { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public TextUDBNo TextUDBNo { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int Offset { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Length2AndBytes)]
        public byte[] Dat { get; set; }


    }

    /// <summary>
    /// Same echo-plus-data layout as the text answer, typed with TasksUDBNo for the block number.
    /// </summary>
    public class ReadNodeTasksUDBAnswer : NodeAnswerStuct
    {

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public UDBType UDBType { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public TasksUDBNo TasksUDBNo { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int Offset { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Length2AndBytes)]
        public byte[] Dat { get; set; }
       
    }

    /// <summary>
    /// Same layout again, typed with LogsUDBNo.
    /// </summary>
    public class ReadNodeLogsUDBAnswer : NodeAnswerStuct
    {

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public UDBType UDBType { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public LogsUDBNo LogsUDBNo { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int Offset { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Length2AndBytes)]
        public byte[] Dat { get; set; }
        
    }

    /// <summary>
    /// Same layout; like its request, this answer keeps the LogsUDBNo name for a BinaryUDBNo value.
    /// </summary>
    public class ReadNodeBinaryUDBAnswer : NodeAnswerStuct
    {

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public UDBType UDBType { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public BinaryUDBNo LogsUDBNo { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int Offset { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Length2AndBytes)]
        public byte[] Dat { get; set; }
        
    }

    /// <summary>
    /// Base of every message in this file. Encoding and decoding are both delegated to
    /// Serializer.Serializer, which works from the SerializedType attributes of the concrete type.
    /// </summary>
    public abstract class SerializedStuct
    {
        /// <summary>
        /// Shows the encoded bytes as hex, so printing a message serializes it each time ToString
        /// is called.
        /// </summary>
        public override string ToString()
        {
            return TempReportCore.Extensions.ToHexString(ToBytes());
        }
        public byte[] ToBytes() { return Serializer.Serializer.toBytes(this); }
        /// <summary>
        /// Converts the hex text to bytes with StringToByteArray and always decodes from offset 0
        /// of the result.
        /// </summary>
        public static T fromString<T>(string hex) where T : SerializedStuct { return fromBytes<T>(ZenlaVo.Lib.Utilities.StringToByteArray(hex), 0);}
        /// <summary>
        /// fromStream receives typeof(T) and returns an object that is cast to T. A non-null result
        /// of another type would make the cast throw InvalidCastException.
        /// </summary>
        public static T fromBytes<T>(byte[] data, int offset = 0) where T : SerializedStuct { return (T)Serializer.Serializer.fromStream(typeof(T), data, offset); }
    }

    /// <summary>
    /// Base for answers returned from a node. BatteryImpedance is a public field, not a property,
    /// and has no SerializedType attribute, unlike the encoded members.
    /// </summary>
    public abstract class NodeAnswerStuct : SerializedStuct
    {
        public BatteryImpedance BatteryImpedance;
    }

	/// <summary>
	/// Declares no members beyond NodeAnswerStuct.
	/// </summary>
	public class VoidNodeAnswer : NodeAnswerStuct
	{
	}

	/// <summary>
	/// Wraps a single DateTime so it can go through the SerializedStuct helpers with the
	/// DateTime01012001 coding.
	/// </summary>
	public class DateTimeWrapper : SerializedStuct
	{
		[Serializer.SerializedType(Serializer.Coding.DateTime01012001)]
		public DateTime Value { get; set; }
	}

    /// <summary>
    /// The last RF report. It holds a timestamp, the node serial, a nested AlarmSrc decoded with
    /// the Struct coding and the alarm flags. Three identical type, format and value groups follow,
    /// one per sensor slot.
    /// </summary>
    public class ReadRFReportAnswer : SerializedStuct
    {
        
     
            [Serializer.SerializedType(Serializer.Coding.Byte)]
            public byte Reserved { get; set; }

            [Serializer.SerializedType(Serializer.Coding.DateTime01012001)]
            public DateTime ReportTime { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Integer3)]
            public int NodeSerialID { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Struct)]
            public AlarmSrc AlarmSrc { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Byte)]
            public AlarmFlags AlarmFlags { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Byte)]
            public SensorType Sensor1Type { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Byte)]
            public DataFormat Sensor1Format { get; set; }

            /// <summary>
            /// Each sensor value is a bare Integer2. How to read it is left to the caller, using
            /// the Type and Format bytes before it.
            /// </summary>
            [Serializer.SerializedType(Serializer.Coding.Integer2)]
            public int Sensor1Value { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Byte)]
            public SensorType Sensor2Type { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Byte)]
            public DataFormat Sensor2Format { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Integer2)]
            public int Sensor2Value { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Byte)]
            public SensorType Sensor3Type { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Byte)]
            public DataFormat Sensor3Format { get; set; }

            [Serializer.SerializedType(Serializer.Coding.Integer2)]
            public int Sensor3Value { get; set; }
    }

    /// <summary>
    /// Consists of the command byte alone; RFTRevisionRequest, GetRFTStatusRequest and
    /// GetRFTAlarmRequest have the same shape.
    /// </summary>
    public class ReadRFReportRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.ReadLastRFReport; } }
    }

    

    public class RFTRevisionRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.RFTRevision; } }
    }

    /// <summary>
    /// Decoding uses the Byte and Integer2 codings in the order the properties are declared, and
    /// the names are kept as they stand.
    /// </summary>
    public class RFTRevisionAnswer : SerializedStuct
     {
         [Serializer.SerializedType(Serializer.Coding.Byte)]
         public byte RFT_REV_MAJ { get; set; }
     
     
         [Serializer.SerializedType(Serializer.Coding.Byte)]
         public byte RFT_REV_MIN { get; set; }
     
     
         [Serializer.SerializedType(Serializer.Coding.Integer2)]
         public int RF_BUF_SIZE { get; set; }
     
     
         [Serializer.SerializedType(Serializer.Coding.Byte)]
         public byte SINCE_WKP { get; set; }
     
     
         [Serializer.SerializedType(Serializer.Coding.Byte)]
         public byte SINCE_RQ { get; set; }
     
     
         [Serializer.SerializedType(Serializer.Coding.Byte)]
         public byte SINCE_RPLY { get; set; }
     
     
         [Serializer.SerializedType(Serializer.Coding.Byte)]
         public byte SINCE_REP { get; set; }
     
     
         [Serializer.SerializedType(Serializer.Coding.Integer2)]
         public int RF_TRAFFIC { get; set; }
     }

    /// <summary>
    /// A command byte followed by IsOn, encoded with the BooleanByte coding.
    /// </summary>
    public class RFTRelayRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.RFTRelay; } }
        
        [Serializer.SerializedType(Serializer.Coding.BooleanByte)]
        public bool IsOn { get; set; }
    }

    /// <summary>
    /// Start and stop share the RFTSession command and differ only in the constant Flag: 1 here and
    /// 0 in RFTSessionStopRequest.
    /// </summary>
    public class RFTSessionStartRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.RFTSession; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Flag { get { return 1; } }
    }

    public class RFTSessionStopRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.RFTSession; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Flag { get { return 0; } }
    }

	/// <summary>
	/// Asks the gateway to collect nearby nodes. The caller chooses the time slots, RF power range,
	/// group and wake-up duration, and the owner comes from access control.
	/// </summary>
	public class RFCollectRequest: SerializedStuct
	{
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Command { get { return (byte)CommandType.RFCollect; } }
		
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte TimeSlots{ get; set; }

		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public Range RFPower { get; set; }

		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public Byte Group { get; set; }

		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public Byte WakeUpDurationInSeconds { get; set; }

        /// <summary>
        /// The getter reads TempReportCore.AccessControl.Domain on each access, so the serialized
        /// owner is the domain at send time, not at construction.
        /// </summary>
        [Serializer.SerializedType(Serializer.Coding.Integer4)]
        public UInt32 Owner { get { return TempReportCore.AccessControl.Domain; } }



        /// <summary>
        /// Builds the request from the arguments and sends it with Gateway.sendMessageVoid. Unlike
        /// the node sends in this file, it takes no access password or node serial, and nothing is
        /// returned.
        /// </summary>
        public static void Send(byte TimeSlots, Range RFPower, Byte Group, Byte WakeUpDurationInSeconds)
        {
            TempReportCore.Gateway.sendMessageVoid(new RFCollectRequest()
            { 
                TimeSlots   =  TimeSlots,
                RFPower     = RFPower,
                Group       = Group,
                WakeUpDurationInSeconds =              WakeUpDurationInSeconds,
            });

       }

	}

    /// <summary>
    /// Runs a prescript command on one node, with up to two byte parameters.
    /// </summary>
    public class RunPrescriptRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.RunPrescription; } }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Group { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int NodeSerialID { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public PrescriptCommand PrescriptCommand { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte PrescriptParam { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte PrescriptParam2 { get; set; }

        /// <summary>
        /// Forwards to the six-argument overload with both parameters set to 0.
        /// </summary>
        public static void Send(TempReportCore.AccessControl.Password access, ref Range TxPower, int nodeSerialId, PrescriptCommand command)
        {
            Send(access, ref TxPower, nodeSerialId, command, 0, 0);
        }

        /// <summary>
        /// Forwards with PrescriptParam2 set to 0. For example, Send(access, ref p, 42, cmd, 5)
        /// sends node 42 the command cmd with PrescriptParam 5 and PrescriptParam2 0.
        /// </summary>
        public static void Send(TempReportCore.AccessControl.Password access, ref Range TxPower, int nodeSerialId, PrescriptCommand command, byte param)
        {
            Send(access, ref TxPower, nodeSerialId, command, param, 0);
        }

        /// <summary>
        /// The only overload that builds the request, so every prescript sent through these helpers
        /// has Group 0. TxPower is passed by ref through to the gateway.
        /// </summary>
        public static void Send(TempReportCore.AccessControl.Password access, ref Range TxPower, int nodeSerialId, PrescriptCommand command, byte param, byte param2)
        {
            var req = new RunPrescriptRequest()
            {
                NodeSerialID = nodeSerialId,
                Group = 0,
                PrescriptCommand = command,
                PrescriptParam = param,
                PrescriptParam2 = param2,
            };
            TempReportCore.Gateway.sendMessageToNodeVoid(access, nodeSerialId, ref TxPower, req);
        }

    }

    

	public class GetRFTStatusRequest : SerializedStuct
	{
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Command { get { return (byte)CommandType.RFTStatus; } }
	}

    public class ReadCollectedRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.ReadSearchedSN; } }

        /// <summary>
        /// Returns the Nodes array of the answer Gateway.sendMessage gives for this request. If
        /// that answer were null, reading Nodes would throw NullReferenceException.
        /// </summary>
        public static NodeInfo[] Send()
        {
            return TempReportCore.Gateway.sendMessage(new ReadCollectedRequest()).Nodes;
        }
    }
	public class GetRFTAlarmRequest : SerializedStuct
	{
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Command { get { return (byte)CommandType.RFTAlarm; } }

	}

    public class GetDatalogReportRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte)CommandType.ReadDataLog;} }
        
        /// <summary>
        /// Returns the gateway's answer directly, typed as GetDatalogReportAnswer.
        /// </summary>
        public static GetDatalogReportAnswer Send()
        {
            return TempReportCore.Gateway.sendMessage(new GetDatalogReportRequest());
        }

    }

    /// <summary>
    /// Layout: 5 reserved bytes, the serial number, 12 reserved bytes, a mission timestamp that may
    /// be null through the nullable date coding, then Page under the Bytes coding with a length of
    /// 256.
    /// </summary>
    public class GetDatalogReportAnswer : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.ReservedBytes, 5)]
        public byte[] Reserved1 { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int SerialNumber { get; set; }

        [Serializer.SerializedType(Serializer.Coding.ReservedBytes, 12)]
        public byte[] Reserved2 { get; set; }


        [Serializer.SerializedType(Serializer.Coding.NullableDateTime01012001)]
        public DateTime? MissionTimeStamp { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Bytes, 256)]
        public byte[] Page { get; set; }


    }
	

    /// <summary>
    /// One entry of the collected-node list. ReadCollectedAnswer decodes these through the Array
    /// coding and ReadCollectedRequest.Send returns them.
    /// </summary>
    public class NodeInfo : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public RFNodeType Type { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public RSSI RSSI { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int SerialNumber { get; set; }

        /// <summary>
        /// Decoded with the BooleanByte coding, like IsOn in the relay request.
        /// </summary>
        [Serializer.SerializedType(Serializer.Coding.BooleanByte)]
        public bool isHasOwnership { get; set; }


    }

    public class ReadCollectedAnswer : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Array)]
        public NodeInfo[] Nodes { get; set; }
    }

    /// <summary>
    /// Four Bits2 fields, giving the sensor and preprocessor number for each of two alarms. It is
    /// embedded with the Struct coding in ReadRFReportAnswer, AlarmInfo and GetRFTAlarmAnswer.
    /// </summary>
    public class AlarmSrc : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Bits2)]
        public int Alarm1SensorNo { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Bits2)]
        public int Alarm1PreprocessorNo { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Bits2)]
        public int Alarm2SensorNo { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Bits2)]
        public int Alarm2PreprocessorNo { get; set; }


    }
    
    /// <summary>
    /// One alarm entry in the status answer. MessageLength is decoded as it stands and nothing in
    /// this class checks it against the fields that follow.
    /// </summary>
    public class AlarmInfo:SerializedStuct
    {

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte MessageLength { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Struct)]
        public AlarmSrc AlarmSrc { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public AlarmFlags AlarmFlags { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int SerialNumber { get; set; }

    }

    /// <summary>
    /// Same alarm source and flags as AlarmInfo, preceded by a reserved byte, a timestamp and the
    /// serial number.
    /// </summary>
    public class GetRFTAlarmAnswer : SerializedStuct
    {

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte reserved { get; set; }


        [Serializer.SerializedType(Serializer.Coding.DateTime01012001)]
        public DateTime AlarmTimeStamp { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int SerialNumber { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Struct)]
        public AlarmSrc AlarmSrc { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public AlarmFlags AlarmFlags { get; set; }
    }

	/// <summary>
	/// Status fields followed by a variable-length list of AlarmInfo entries decoded with the Array
	/// coding.
	/// </summary>
	public class GetRFTStatusAnswer: SerializedStuct
	{
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public Script Script { get; set; }


		[Serializer.SerializedType(Serializer.Coding.BooleanByte)]
		public bool IsSnifferModeEnabled { get; set; }


		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Session { get; set; }

        /// <summary>
        /// RSSI and LastRSSI use the same RSSI type as NodeInfo, each encoded with the Byte coding.
        /// </summary>
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public RSSI RSSI { get; set; }
        

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public RSSI LastRSSI { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Array)]
        public AlarmInfo[] Alarms { get; set; }
	}

    /// <summary>
    /// Holds only a timestamp in the DateTime01012001 coding.
    /// </summary>
    public class WakeUpNodeAnswer : SerializedStuct
    {

        [Serializer.SerializedType(Serializer.Coding.DateTime01012001)]
        public DateTime AlarmTimeStamp { get; set; }

    }

    /// <summary>
    /// Wakes one node for a given number of seconds at a chosen range. Unlike RFCollectRequest,
    /// which reads its owner from AccessControl.Domain, this request takes DomainOrPassword from
    /// the caller, together with a DomPass byte.
    /// </summary>
    public class WakeUpNodeRequest : SerializedStuct
    {
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Command { get { return (byte) CommandType.WakeUpNode; } }
      
        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte Group { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Integer3)]
        public int NodeSerialID { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public Range Range { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public byte WakeUpDuretionSec { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public DomPass DomPass { get; set; }


        [Serializer.SerializedType(Serializer.Coding.Integer4)]
        public uint DomainOrPassword { get; set; }

    }


}
