/*
 * Describes a logger's status record for the attribute-driven Serializer. LoggerTask holds a
 * 4-byte mission time (zero when unset), the wrap-around byte and three sensor measurement-period
 * bytes, separated by reserved zero bytes, 16 bytes in all. LogStatus nests that task ahead of
 * four 4-byte big-endian log counts, 32 bytes in all.
 */
using System;

namespace Classes
{
    public class LoggerTask : SerializedStuct
    {        
        [Serializer.SerializedType(Serializer.Coding.NullableDateTime01012001)]
        public DateTime? MissionTimeStamp { get; set; }

        /// <summary>
        /// Reserved properties have no setter and return null. toBytes writes Length zero bytes in
        /// their place, and fromStream skips those bytes without assigning anything.
        /// </summary>
        [Serializer.SerializedType(Serializer.Coding.ReservedBytes, 1)]
        public byte[] reserved1
        {
            get { return null; }
        }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public WrapAroundState isWrapAroundEnabled { get; set; }

        [Serializer.SerializedType(Serializer.Coding.ReservedBytes, 1)]
        public byte[] reserved2
        {
            get { return null; }
        }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public MeasurementPeriod Sensor1MeasurementPeriod { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public MeasurementPeriod Sensor2MeasurementPeriod { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Byte)]
        public MeasurementPeriod Sensor3MeasurementPeriod { get; set; }

        [Serializer.SerializedType(Serializer.Coding.ReservedBytes, 6)]
        public byte[] reserved3
        {
            get { return null; }
        }
    }

    public class LogStatus : SerializedStuct
    {
        /// <summary>
        /// If CurrentTask is null, toBytes still writes the 16 bytes of a default LoggerTask.
        /// </summary>
        [Serializer.SerializedType(Serializer.Coding.Struct)]
        public LoggerTask CurrentTask { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer4)]
        public UInt32 batteryLogCount { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer4)]
        public UInt32 sensor1LogCount { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer4)]
        public UInt32 sensor2LogCount { get; set; }

        [Serializer.SerializedType(Serializer.Coding.Integer4)]
        public UInt32 sensor3LogCount { get; set; }

    }    
}
