using System;
using System.Collections.Generic;
using Serializer;

namespace Classes
{
    public class RefreshBatchAnswer : SerializedStuct
    {
        /// <summary>
        /// Values are stored as objects, so callers read them through GetField to get typed
        /// results.
        /// </summary>
        [SerializedType(Coding.Dictionary)]
        public Dictionary<BatchFields, Object> LoggerFields { get; set; }

        public bool IsFieldExist(BatchFields field)
        {
            // A reply that was decoded without a dictionary is treated as having no fields.
            if (LoggerFields == null)
            {
                return false;
            }

            return LoggerFields.ContainsKey(field);
        }

        /// <summary>
        /// Returns default(T) both when the field is absent and when the dictionary is null, so a
        /// stored default value looks the same as a missing one; call IsFieldExist to tell them
        /// apart.
        /// </summary>
        public T GetField<T>(BatchFields field)
        {
            Object o;

            if (LoggerFields != null && LoggerFields.TryGetValue(field, out o))
            {
                if (typeof(T).IsEnum)
                {
                    // Enum.ToObject accepts any boxed integral type, so an enum field converts
                    // even when its stored type differs from the enum's underlying type, where a
                    // plain unboxing cast would throw.
                    return (T)Enum.ToObject(typeof(T), o);
                }
                else
                {
                    // Unboxing needs the exact stored type, so asking for a different numeric
                    // type, for example int for a boxed byte, throws InvalidCastException.
                    return (T)o;
                }
            }

            return default(T);
        }
    }

    public class RefreshBatchRequest : SerializedStuct, BatchStruct
    {
        /// <summary>
        /// Command (always 0x45)
        /// </summary>
        [SerializedType(Coding.Byte)]
        public byte Command
        {
            // Getter only, so every request carries the same command and callers cannot set
            // another one.
            get
            {
                return (byte)DataCommand.SET_BASE;
            }
        }

        /// <summary>
        /// Group (always 0x00)
        /// </summary>
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }

        /// <summary>
        /// Target Serial (example: 000001)
        /// </summary>
        [SerializedType(Coding.Integer3)]
        public int NodeSerialID { get; set; }

        /// <summary>
        /// RF Power (1 -7)
        /// </summary>
        [SerializedType(Coding.Byte)]
        public Range RFPower { get; set; }

        /// <summary>
        /// Wakeup Duration
        /// </summary>
        [SerializedType(Coding.Byte)]
        public byte WakeupDiration { get; set; }

        /// <summary>
        /// Domain Type  01 - Domain / 03 - Password
        /// </summary>
        [SerializedType(Coding.Byte)]
        public DomPass DomPass { get; set; }

        /// <summary>
        /// Domain ID or Password ID
        /// </summary>
        [SerializedType(Coding.Integer4)]
        public uint DomainOrPassword { get; set; }

        /// <summary>
        /// Number of Batches (always 00)
        /// </summary>
        [SerializedType(Coding.Byte)]
        public byte BatchNumber { get; set; }

        /// <summary>
        /// Wakeup Retransmitter Limit
        /// </summary>
        [SerializedType(Coding.Byte)]
        public byte WkpRtrLim { get; set; }

        /// <summary>
        /// Number Of Retries
        /// </summary>
        [SerializedType(Coding.Byte)]
        public byte NumberOfRetries { get; set; }

        /// <summary>
        /// Date/Time of Info Gathered
        /// </summary>
        [SerializedType(Coding.DateTime01012001)]
        public DateTime InfoTimeStamp { get; set; }

        /// <summary>
        /// Date/Time of Security Check
        /// </summary>
        [SerializedType(Coding.DateTime01012001)]
        public DateTime SecurityTimeStamp { get; set; }

        /// <summary>
        /// Security Check Domain
        /// </summary>
        [SerializedType(Coding.Integer4)]
        public uint SecurityCheckDomain { get; set; }

        /// <summary>
        /// Security Check Password 1
        /// </summary>
        [SerializedType(Coding.Integer4)]
        public uint SecurityCheckPassword1 { get; set; }

        /// <summary>
        /// Security Check Password 2
        /// </summary>
        [SerializedType(Coding.Integer4)]
        public uint SecurityCheckPassword2 { get; set; }

        /// <summary>
        /// Security Check Password 3
        /// </summary>
        [SerializedType(Coding.Integer4)]
        public uint SecurityCheckPassword3 { get; set; }

        /// <summary>
        /// Security Check Password 4
        /// </summary>
        [SerializedType(Coding.Integer4)]
        public uint SecurityCheckPassword4 { get; set; }

        /// <summary>
        /// Date/Time When Dates Changed
        /// </summary>
        [SerializedType(Coding.DateTime01012001)]
        public DateTime NewDateTime { get; set; }

        /// <summary>
        /// Array of info to return
        /// </summary>
        [SerializedType(Coding.LengthAndBytes)]
        public BatchFields[] ReplyDescriptors { get; set; }
    }
}    
