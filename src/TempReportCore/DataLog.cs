/*
 * Turns a node's logged memory pages into per-sensor measurement series plus log metadata, and
 * writes one sensor's series to a DTA file. getMessages walks the pages lazily, unescaping special
 * messages and sizing data messages from a lookup table. The DataLog constructor consumes that
 * stream in order, applying special messages to timestamps, intervals, formats, location and
 * comments, and expanding data records into values. processSensorTimeStamp back-dates from the
 * count of values already read, so message order on the pages decides start times.
 * GetAmountOfMeasurements applies the same record rules to count values without storing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZenlaVo.Lib;
using ZenlaVo;
using System.IO;
using TempReport.API;
using TempReport.API.PlugIns;

namespace TempReportCore
{
    /// <summary>
    /// Collects one log's per-sensor values, intervals, data formats and start times, all keyed by
    /// the integer value of Sensor; the constructor fills them by parsing, and the get/set helpers
    /// and saveToDTA read them back.
    /// </summary>
    public class DataLog
    {
        public int NodeSerialNumber { get; set; }
        /// <summary>
        /// Set only by a 0x14 special message; when that message carries 0xFFFF for this sensor,
        /// the field holds the code's base date rather than null.
        /// </summary>
        public DateTime? Sensor1LastMeasurementDate;
        public DateTime? Sensor2LastMeasurementDate;
        public DateTime? Sensor3LastMeasurementDate;
        /// <summary>
        /// Latest of the three sensor dates that have a value, or null when none has one. Each
        /// branch handles one combination of present dates; on a tie the later-listed sensor's date
        /// is returned, which is the same instant. After a 0x14 message all three are set, so a
        /// sensor marked 0xFFFF holds the base date and only wins if the others are earlier.
        /// </summary>
        public DateTime? LastMeasurementDate
        {
            get
            {
                if (!Sensor1LastMeasurementDate.HasValue && !Sensor2LastMeasurementDate.HasValue && !Sensor3LastMeasurementDate.HasValue)
                    return null;
                else if (!Sensor1LastMeasurementDate.HasValue && !Sensor2LastMeasurementDate.HasValue && Sensor3LastMeasurementDate.HasValue)
                    return Sensor3LastMeasurementDate;
                else if (!Sensor1LastMeasurementDate.HasValue && Sensor2LastMeasurementDate.HasValue && !Sensor3LastMeasurementDate.HasValue)
                    return Sensor2LastMeasurementDate;
                else if (Sensor1LastMeasurementDate.HasValue && !Sensor2LastMeasurementDate.HasValue && !Sensor3LastMeasurementDate.HasValue)
                    return Sensor1LastMeasurementDate;
                else if (!Sensor1LastMeasurementDate.HasValue && Sensor2LastMeasurementDate.HasValue && Sensor3LastMeasurementDate.HasValue)
                { 
                    if (Sensor2LastMeasurementDate > Sensor3LastMeasurementDate)
                        return Sensor2LastMeasurementDate;
                    else
                        return Sensor3LastMeasurementDate;
                }
                else if (Sensor1LastMeasurementDate.HasValue && !Sensor2LastMeasurementDate.HasValue && Sensor3LastMeasurementDate.HasValue)
                {
                    if (Sensor1LastMeasurementDate > Sensor3LastMeasurementDate)
                        return Sensor1LastMeasurementDate;
                    else
                        return Sensor3LastMeasurementDate;
                }
                else if (Sensor1LastMeasurementDate.HasValue && Sensor2LastMeasurementDate.HasValue && !Sensor3LastMeasurementDate.HasValue)
                {
                    if (Sensor1LastMeasurementDate > Sensor2LastMeasurementDate)
                        return Sensor1LastMeasurementDate;
                    else
                        return Sensor2LastMeasurementDate;
                }
                else
                {
                    // All three have values here: the larger of sensors 1 and 2 is picked first,
                    // then compared with sensor 3.
                    if (Sensor1LastMeasurementDate > Sensor2LastMeasurementDate)
                    {
                        if (Sensor1LastMeasurementDate > Sensor3LastMeasurementDate)
                            return Sensor1LastMeasurementDate;
                        else
                            return Sensor3LastMeasurementDate;
                    }
                    else
                    {
                        if (Sensor2LastMeasurementDate > Sensor3LastMeasurementDate)
                            return Sensor2LastMeasurementDate;
                        else
                            return Sensor3LastMeasurementDate;
                    }
                }
            }
        }

        /// <summary>
        /// Parses the pages through the constructor and then stamps the node serial number, which
        /// the parser does not read from the data. processedPages receives the zero-based page
        /// index of the last data message, not a page count.
        /// </summary>
        public static DataLog getLog(List<byte[]> data, int serialNumber, bool skipSpecialMessage, out int processedPages)
        {
            DataLog log = new DataLog(data, skipSpecialMessage, out processedPages);
            log.NodeSerialNumber = serialNumber;
            return log;
            
        }
        public DateTime? MissionStartDate { get; set; }

        public List<int> pages = new List<int>();
        /// <summary>
        /// Raw record values per sensor, stored as doubles; the conversion through the sensor's
        /// data format happens only in saveToDTA.
        /// </summary>
        public Dictionary<int, List<double>> values = new Dictionary<int, List<double>>();
        /// <summary>
        /// Measurement interval in seconds per sensor; a zero interval makes isSensorPresent report
        /// the sensor as absent.
        /// </summary>
        private Dictionary<int, int> intervals = new Dictionary<int, int>();
        private Dictionary<int, Classes.DataFormat> dataFormats = new Dictionary<int, Classes.DataFormat>();
        /// <summary>
        /// Time of each sensor's first value; set from the mission start and then back-dated again
        /// by each per-sensor timestamp message.
        /// </summary>
        public Dictionary<int, DateTime> startTimes = new Dictionary<int, DateTime>();
        public string Location = "";
        public string comments = "";
        /// <summary>
        /// Lists the sensors that have an interval entry and pass isSensorPresent, in dictionary
        /// enumeration order; a sensor with values but no interval or format is left out.
        /// </summary>
        public List<Sensor> getSensors()
        {
            List<Sensor> list = new List<Sensor>();
            foreach (var key in intervals.Keys)
            {
                if (isSensorPresent((Sensor)key))
                    list.Add((Sensor)key);
            }
            return list;
        }
        /// <summary>
        /// A sensor counts as present only with a non-zero interval and a data format other than
        /// NA; having values is not required.
        /// </summary>
        public bool isSensorPresent(Sensor sensor)
        {
            if (!intervals.ContainsKey((int)sensor))
                return false;
            else if (intervals[(int)sensor] == 0)
                return false;
            else if (!dataFormats.ContainsKey((int)sensor))
                return false;
            else if (dataFormats[(int)sensor] == Classes.DataFormat.NA)
                return false;
            else return true;            
        }

        /// <summary>
        /// Throws KeyNotFoundException when no format was set for the sensor by a 0x01 or
        /// per-sensor timestamp message.
        /// </summary>
        public Classes.DataFormat getFormat(Sensor sensor)
        {
            return dataFormats[(int)sensor];
        }

        /// <summary>
        /// Applies each message as soon as it is read, so later messages overwrite earlier
        /// settings. With skipSpecialMessage set, only location (0x09) and last-measurement (0x14)
        /// special messages are applied; mission start, per-sensor timestamps and comments are
        /// ignored, while data records are still expanded. processedPages stays 0 if no data
        /// message appears.
        /// </summary>
        public DataLog(List<byte[]> data, bool skipSpecialMessage, out int processedPages)
        {
            processedPages = 0;
            var messageIndex = -1;
            foreach (var message in getMessages(data))
            {
                messageIndex++;
                
                {
                    if (message is SpecialMessage)
                    {
                        if (message[0] == 0x09)
                        {
                            // The payload after the type byte is decoded as UTF-8 text.
                            Location = Encoding.UTF8.GetString(message.GetRange(1, message.Count - 1).ToArray());
                        }
                        else if (message[0] == 0x14)
                        {
                            // Bytes 1–4 are a big-endian count of seconds from the code's base
                            // date; bytes 7–8, 9–10 and 11–12 are 16-bit offsets back from that
                            // time for sensors 1 to 3. Example: an offset of 90 for sensor 2 gives
                            // that time minus 90 seconds, while 0xFFFF leaves the base date.
                            long ts = extractInt4(message, 1);
                            DateTime time = new DateTime(2001, 01, 01, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts);
                            ts = extractInt2(message, 7);
                            Sensor1LastMeasurementDate = new DateTime(2001, 01, 01, 0, 0, 0, DateTimeKind.Utc);
                            if (ts != 0xFFFF)
                                Sensor1LastMeasurementDate = time.AddSeconds(-ts);
                            ts = extractInt2(message, 9);
                            Sensor2LastMeasurementDate = new DateTime(2001, 01, 01, 0, 0, 0, DateTimeKind.Utc);
                            if (ts != 0xFFFF)
                                Sensor2LastMeasurementDate = time.AddSeconds(-ts);
                            ts = extractInt2(message, 11);
                            Sensor3LastMeasurementDate = new DateTime(2001, 01, 01, 0, 0, 0, DateTimeKind.Utc);
                            if (ts != 0xFFFF)
                                Sensor3LastMeasurementDate = time.AddSeconds(-ts);
                        }
                        else if (!skipSpecialMessage)
                        {
                            if (message[0] == 0x01)//Mission start time
                            {
                                // The mission start gives the battery sensor and the three sensors
                                // the same start time; bytes 5–12 then hold a period code and a
                                // format code for each, in the order battery, sensor 1, sensor 2,
                                // sensor 3.
                                var ts = extractInt4(message, 0x01);
                                MissionStartDate = new DateTime(2001, 01, 01, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts);
                                setTimeStamp(Sensor.BatterySensor, MissionStartDate.Value);
                                setTimeStamp(Sensor.Sensor1, MissionStartDate.Value);
                                setTimeStamp(Sensor.Sensor2, MissionStartDate.Value);
                                setTimeStamp(Sensor.Sensor3, MissionStartDate.Value);

                                // Period codes become seconds through MeasurementPeriodToSeconds;
                                // a sensor whose period converts to 0, or whose format is NA, is
                                // later treated as absent.
                                setInterval(Sensor.BatterySensor, ((Classes.MeasurementPeriod)message[5]).MeasurementPeriodToSeconds());
                                setInterval(Sensor.Sensor1, ((Classes.MeasurementPeriod)message[7]).MeasurementPeriodToSeconds());
                                setInterval(Sensor.Sensor2, ((Classes.MeasurementPeriod)message[9]).MeasurementPeriodToSeconds());
                                setInterval(Sensor.Sensor3, ((Classes.MeasurementPeriod)message[11]).MeasurementPeriodToSeconds());

                                setDataFormat(Sensor.BatterySensor, (Classes.DataFormat)message[6]);
                                setDataFormat(Sensor.Sensor1, (Classes.DataFormat)message[8]);
                                setDataFormat(Sensor.Sensor2, (Classes.DataFormat)message[10]);
                                setDataFormat(Sensor.Sensor3, (Classes.DataFormat)message[12]);
                            }
                            else if (message[0] == 0x10)
                            {
                                // Types 0x10 to 0x13 map to the battery sensor and sensors 1 to 3;
                                // each resets that sensor's interval, format and start time from
                                // the values counted so far.
                                processSensorTimeStamp(Sensor.BatterySensor, message);
                            }
                            else if (message[0] == 0x11)
                            {
                                processSensorTimeStamp(Sensor.Sensor1, message);
                            }
                            else if (message[0] == 0x12)
                            {
                                processSensorTimeStamp(Sensor.Sensor2, message);
                            }
                            else if (message[0] == 0x13)
                            {
                                processSensorTimeStamp(Sensor.Sensor3, message);
                            }
                            else if (message[0] == 0x08)//comment
                            {
                                comments = Encoding.UTF8.GetString(message.GetRange(1, message.Count - 1).ToArray());
                            }
                        }
                    }
                    else if (message is DataMessage)
                    {
                        var m = message as DataMessage;
                        // Only records whose sensor nibble is 2 or higher are expanded; a header
                        // byte below 0x20 stores nothing but still advances processedPages.
                        if (m[0] >= 0x20)
                        {
                            // With DENC 1 the value occupies bytes 1–2; the other encodings add
                            // byte 3, which shifts every following field, and each expected
                            // length, up by one.
                            if (m.DLEN == 0)
                            {
                                int expectedLength = 3;
                                if (m.DENC != 1)
                                    expectedLength = 4;
                                if (m.Count != expectedLength)
                                    throw new CorruptedLogException("Wrong length of record. #5");

                                addValue(m.SensorNumber, m.Value);
          
                            }
                            else if (m.DLEN == 1)
                            {
                                int expectedLength = 4;
                                if (m.DENC != 1)
                                    expectedLength = 5;
                                if (m.Count != expectedLength)
                                    throw new CorruptedLogException("Wrong length of record. #6");

                                // DLEN 1 repeats the value: a one-byte count after it gives the
                                // number of copies, so a count of 5 appends the same value five
                                // times and 0 appends nothing.
                                int count = 0;
                                if (m.DENC == 1)
                                    count = m[0x03];
                                else
                                    count = m[0x04];

                                for (int i = 0; i < count; i++)
                                    addValue(m.SensorNumber, m.Value);
                            }
                            else if ((m.DLEN >= 0x02) && (m.DLEN <= 0x08) || (m.DLEN == 0x0A) || (m.DLEN == 0x0C))
                            {
                                // Delta-coded record: the base value is stored first, then the
                                // DLEN payload bytes after it are split by Utilities.BitSplit.
                                // Each piece is decoded by ZenlavoInt2Int and added to a running
                                // total, so every stored value is the previous one plus its delta;
                                // a base of 100 with deltas +2 and −1 stores 100, 102, 101 and so
                                // on.
                                int expectedLength = m.DLEN + 3;
                                if (m.DENC != 1)
                                    expectedLength = m.DLEN + 4;
                                if (m.Count != expectedLength)
                                    throw new CorruptedLogException("Wrong length of record. #7");

                                addValue(m.SensorNumber, m.Value);

                                var bytes = new List<byte>();
                                if (m.DENC == 1)
                                {
                                    for (int i = 0; i < m.DLEN; i++)
                                        bytes.Add(m[0x03 + i]);
                                }
                                else
                                {
                                    for (int i = 0; i < m.DLEN; i++)
                                        bytes.Add(m[0x04 + i]);
                                }
                                int counter = 0;
                                double accumulator = m.Value;
                                foreach (var b in Utilities.BitSplit(m.DLEN, bytes))
                                {
                                    accumulator += Utilities.ZenlavoInt2Int(m.DLEN, b);
                                    addValue(m.SensorNumber, accumulator);
                                    counter++;
                                }
                                // Exactly eight pieces are required, so such a record yields nine
                                // values, the same amount GetAmountOfMeasurements counts for these
                                // lengths; any other count throws a plain Exception.
                                if (counter != 8)
                                    throw new Exception();


                            }
                            else if (m.DLEN == 0x09)
                            {
                                // DLEN 9 repeats the value with a 16-bit big-endian count. Example
                                // with DENC 1: bytes 3 and 4 of 0x01 and 0x2C give 1 × 256 + 44 =
                                // 300 copies.
                                int expectedLength = 5;
                                if (m.DENC != 1)
                                    expectedLength = 6;
                                if (m.Count != expectedLength)
                                    throw new CorruptedLogException("Wrong length of record. #8");


                                int v = 0;

                                if (m.DENC == 1)
                                    v = m[0x03];
                                else
                                    v = m[0x04];
                                int count = 0;
                                if (m.DENC == 1)
                                    count = m[0x04] + v * 256;
                                else
                                    count = m[0x05] + v * 256;

                                for (int i = 0; i < count; i++)
                                {
                                    addValue(m.SensorNumber, m.Value);
                                }
                            }
                        }
                        // Overwritten by every data message, so after the loop it holds the
                        // zero-based page index of the last one.
                        processedPages = m.pageNumber;
                    }
                }
            }
        }

        private static void dumpMessages(List<Message> messages)
        {
        }
        private static object dumpMessagesLocker = new object(); 

        /// <summary>
        /// The message is the byte list itself; byte 0 is the type byte for special messages and
        /// the header byte for data messages.
        /// </summary>
        public class Message : List<byte>
        {
            public Message()
            {
            }
        }

        /// <summary>
        /// pageNumber records the zero-based index of the page the record came from.
        /// </summary>
        public class DataMessage : Message
        {
            public int pageNumber { get; set; }
            public DataMessage(int pageNumber)
            {
                this.pageNumber = pageNumber;
            }

            /// <summary>
            /// Low nibble of the header byte; it selects the record layout and how many values the
            /// record expands to.
            /// </summary>
            public int DLEN
            {
                get
                {
                    return this[0] & 0x0F;
                }
            }

            /// <summary>
            /// High nibble of the header byte cast to Sensor; for example, 0x25 gives sensor value
            /// 2 with DLEN 5.
            /// </summary>
            public Sensor SensorNumber
            {
                get
                {
                    return (Sensor)((this[0] & 0xF0) >> 4);
                }
            }

            /// <summary>
            /// Bit 3 of byte 1; when set, byte 2 is bit-inverted before Value uses it.
            /// </summary>
            bool ValueInversionFlag
            {
                get
                {
                    return (this[1] & 0x08) == 0x08;
                }
            }

            /// <summary>
            /// Low three bits of byte 1, so 1 to 7, and a zero throws. Value decodes only 1 to 3,
            /// and getMessages rejects 4 and above through its size table.
            /// </summary>
            public byte DENC
            {
                get
                {
                    var result = (byte)(this[1] & 0x07);
                    if (result == 0)
                        throw new CorruptedLogException("Wrong DENC = 0");
                    return result;
                }
            }

            /// <summary>
            /// DENC 1 gives a 12-bit value with the high nibble of byte 1 as bits 8–11 and byte 2
            /// as the low byte: byte 1 = 0x31 and byte 2 = 0x05 give 0x30 × 16 + 5 = 773. DENC 2
            /// and 3 append byte 3 as a further low byte, giving 20 bits, and DENC 3 always inverts
            /// byte 3. Example for DENC 2: bytes 0x12, 0x00, 0x10 give (0 + 0x10 × 16) × 256 + 0x10
            /// = 65552.
            /// </summary>
            public double Value
            {
                get
                {
                    if (Count < 3)
                        throw new CorruptedLogException("To short message");

                    if (DENC == 1)
                    {
                        byte educt = this[2];
                        if (ValueInversionFlag)
                            educt = (byte)(~educt);
                        return (educt + (this[1] & 0xF0) * 16 * 1);
                    }
                    else if ((DENC == 2) || (DENC == 3))
                    {
                        byte educt1 = this[2];
                        if (ValueInversionFlag)
                            educt1 = (byte)(~educt1);

                        byte educt2 = this[3];
                        if (DENC == 3)
                            educt2 = (byte)(~educt2);
                        return ((educt1 + (this[1] & 0xF0) * 16) * 256) + educt2;
                    }
                    else
                        throw new Exception("Wrong DENC.");
                }
            }
        }

        public class SpecialMessage : Message
        {
            public SpecialMessage()
            {

            }
        }
        /// <summary>
        /// Reads the period code from byte 5, the format code from byte 6, and bytes 1–4 as the
        /// time of the sensor's most recent value. The start time is back-dated by (count − 1)
        /// intervals so that the last value already read lands on that time; for example, 11 values
        /// at 60 s give the timestamp minus 600 s. It indexes values directly, so the sensor's
        /// records must come before this message.
        /// </summary>
        private void processSensorTimeStamp(Sensor sensor, Message message)
        {
            int interval = ((Classes.MeasurementPeriod)message[0x05]).MeasurementPeriodToSeconds();

            setInterval(sensor, interval);
            setDataFormat(sensor, (Classes.DataFormat)message[6]);
            var ts = extractInt4(message, 0x01);
            DateTime TTime = new DateTime(2001, 01, 01, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts);
            var time = TTime.AddSeconds(-interval * (values[(int)sensor].Count - 1));
            setTimeStamp(sensor, time);

        }

        /// <summary>
        /// Forward-only cursor over one page array; every read checks the remaining length first
        /// and throws a plain Exception at the end instead of returning partial data.
        /// </summary>
        public class DataReader
        {
            private int pos;
            private byte[] data;
            private int len;

            public DataReader(byte[] data)
            {
                this.data = data;
                this.len = data.Length;
            }

            public void Skip(int count)
            {
                if (pos + count > len)
                    throw new Exception("Unexpected end of stream.");
                pos += count;
            }

            public byte ReadByte()
            {
                if (pos + 1 > len)
                    throw new Exception("Unexpected end of stream.");
                return data[pos++];
            }

            public byte[] ReadBytes(int count)
            {
                if (pos + count > len)
                    throw new Exception("Unexpected end of stream.");
                var data = new byte[count];
                System.Array.Copy(this.data, pos, data, 0, count);
                pos += count;
                return data;
            }


            public bool IsEndOfStream
            {
                get
                {
                    return pos >= len;
                }
            }
        }



        /// <summary>
        /// Yields messages lazily, so a caller's foreach stops at the first exception. Each page
        /// begins with a 4-byte header that is skipped, and zero bytes between messages are
        /// padding. No message may cross a page boundary, because the reader throws at the end of a
        /// page.
        /// </summary>
        private static IEnumerable<Message> getMessages(List<byte[]> pages)
        {
            int amount = 0;
            Message message = new SpecialMessage();
            int pageNumber = -1;
            foreach (var p in pages)
            {
                DataReader r = new DataReader(p);
                r.Skip(4);

                pageNumber++;
                while (true)
                {
                    if (r.IsEndOfStream)
                        break;
                    var b0 = r.ReadByte();
                    if (b0 == 0)
                        continue;
                    var b1 = r.ReadByte();
                    // 0x1B 0x01 starts a special message that runs up to the next raw zero byte.
                    // Inside it, 0x1B followed by 0x02 to 0x07 stands for 0x00, 0x1B or 0x2B: one
                    // copy for the even codes and two for the odd ones, since an odd code both
                    // adds a byte and leaves one pending. Example: 09 41 1B 02 42 00 decodes to 09
                    // 41 00 42.
                    if ((b0 == 0x1B) && (b1 == 0x01))
                    { //Special Message
                        message = new SpecialMessage();
                        var prevByte = r.ReadByte();
                        // A zero right after the start marker means an empty special message, and
                        // nothing is yielded.
                        if (prevByte == 0)
                        {
                            continue;
                        }
                        else
                        {
                            var thisByte = r.ReadByte();
                            while (thisByte != 0)
                            {
                                if ((prevByte == 0x1B) && (thisByte == 0x02))
                                {
                                    prevByte = 0x00;
                                }
                                else if ((prevByte == 0x1B) && (thisByte == 0x03))
                                {
                                    message.Add(0x00);
                                    prevByte = 0x00;
                                }
                                else if ((prevByte == 0x1B) && (thisByte == 0x04))
                                {
                                    prevByte = 0x1B;
                                }
                                else if ((prevByte == 0x1B) && (thisByte == 0x05))
                                {
                                    message.Add(0x1B);
                                    prevByte = 0x1B;
                                }
                                else if ((prevByte == 0x1B) && (thisByte == 0x06))
                                {
                                    prevByte = 0x2B;
                                }
                                else if ((prevByte == 0x1B) && (thisByte == 0x07))
                                {
                                    message.Add(0x2B);
                                    prevByte = 0x2B;
                                }
                                else
                                {
                                    // Each byte is written one step late so that a 0x1B can still
                                    // be combined with the byte that follows it.
                                    message.Add(prevByte);
                                    prevByte = thisByte;
                                }
                                thisByte = r.ReadByte();
                            }

                        }
                        // The terminating zero is not stored, but the last pending byte is.
                        message.Add(prevByte);
                    yield return message;
                    }
                    else
                    {
                        // Any other non-zero start byte begins a data message; its total length
                        // comes from the table by DENC row and DLEN column, less the two bytes
                        // already read.
                        DataMessage m = new DataMessage(pageNumber);
                        m.Add(b0);
                        m.Add(b1);
                        // Row 0 is empty because the DENC getter throws for 0 before the table is
                        // indexed.
                        int[][] sizes = new int[][] {
                        new int[0],
                        //DLen:     0, 1, 2, 3, 4, 5, 6, 7, 8, 9,10,11,12
                        new int[] { 3, 4, 5, 6, 7, 8, 9,10,11, 5,13, 0,15 },//DENC 1
                        new int[] { 4, 5, 6, 7, 8, 9,10,11,12, 6,14, 0,16 },//DENC 2
                        new int[] { 4, 5, 6, 7, 8, 9,10,11,12, 6,14, 0,16 },//DENC 3
                        };
                        // A DENC above 3 or a DLEN above 12 dumps the page through RFNode.DumpPage
                        // and throws CorruptedLogException.
                        if (m.DENC >= sizes.Length)
                        {
                            RFNode.DumpPage("Exception", -1, p, 16);
                            throw new CorruptedLogException("Error #191220141525: Corrupted data in log. pos=" + amount);
                        }
                        if (m.DLEN >= sizes[m.DENC].Length)
                        {
                            RFNode.DumpPage("Exception", -1, p, 16);
                            throw new CorruptedLogException("Error #191120131422: Corrupted data in log. pos=" + amount);
                        }
                        var rest = r.ReadBytes(sizes[m.DENC][m.DLEN] - 2);
                        m.AddRange(rest);
                        yield return m;
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Copies length bytes starting at from into a new array; throws if the range runs past the
        /// end of the source.
        /// </summary>
        private static byte[] ByteArraySubstr(byte[] data, int from, int length)
        {
            var result = new byte[length];
            for (int i = 0; i < length; i++)
                result[i] = data[from + i];
            return result;
        }

        /// <summary>
        /// Big-endian 32-bit read into a long, so values beyond int range stay positive; 00 00 01
        /// 2C gives 300.
        /// </summary>
        public static long extractInt4(byte[] data, int offset)
        {
            return ((long)data[offset + 0] << 24) + ((long)data[offset + 1] << 16) + ((long)data[offset + 2] << 8) + data[offset + 3];
        }

        public static long extractInt4(List<byte> data, int offset)
        {
            return ((long)data[offset + 0] << 24) + ((long)data[offset + 1] << 16) + ((long)data[offset + 2] << 8) + data[offset + 3];
        }

        /// <summary>
        /// Big-endian 16-bit read: 0x01, 0x2C gives 300, and 0xFF, 0xFF gives 0xFFFF, the marker
        /// checked for last-measurement offsets.
        /// </summary>
        public static long extractInt2(List<byte> data, int offset)
        {
            return ((long)data[offset + 0] << 8) + data[offset + 1];
        }
        /// <summary>
        /// Big-endian 24-bit read: the bytes 0x01, 0x00, 0x02 give 65538.
        /// </summary>
        public static uint extractInt3(byte[] logData, int offset)
        {
            return 0+(uint)logData[offset + 0] * 256*256 + (uint)logData[offset + 1] * 256 + logData[offset + 2];
        }
        
        public static uint extractInt3(List<byte> logData, int offset)
        {
            return 0 + (uint)logData[offset + 0] * 256 * 256 + (uint)logData[offset + 1] * 256 + logData[offset + 2];
        }

        /// <summary>
        /// Counts the values the constructor would store, using the same length checks and per-DLEN
        /// rules but no value decoding and no special-message handling. Any exception, including a
        /// corrupted record, returns 0 instead of a partial count. Example: a DLEN 0 record, a DLEN
        /// 1 record with count 4 and a DLEN 3 record give 1 + 4 + 9 = 14.
        /// </summary>
        public static int GetAmountOfMeasurements(List<byte[]> data)
        {
            int amount = 0;
            try
            {
                foreach (var message in getMessages(data))
                {
                    if (message is DataMessage)
                    {
                        DataMessage m = message as DataMessage;
                        if (m[0] >= 0x20)
                        {
                            if (m.DLEN == 0)
                            {
                                int expectedLength = 3;
                                if (m.DENC != 1)
                                    expectedLength = 4;
                                if (m.Count != expectedLength)
                                    throw new CorruptedLogException("Wrong length of record. #1");

                                amount++;
                            }
                            else if (m.DLEN == 1)
                            {
                                int expectedLength = 4;
                                if (m.DENC != 1)
                                    expectedLength = 5;
                                if (m.Count != expectedLength)
                                    throw new CorruptedLogException("Wrong length of record. #2");

                                if (m.DENC == 1)
                                    amount += m[0x03];
                                else
                                    amount += m[0x04];
                            }
                            else if ((m.DLEN >= 0x02) && (m.DLEN <= 0x08) || (m.DLEN == 0x0A) || (m.DLEN == 0x0C))
                            {
                                int expectedLength = m.DLEN + 3;
                                if (m.DENC != 1)
                                    expectedLength = m.DLEN + 4;
                                if (m.Count != expectedLength)
                                    throw new CorruptedLogException("Wrong length of record. #3");



                                // These are the base value plus the eight deltas that the
                                // constructor requires.
                                amount++;

                                amount += 8;
                            }
                            else if (m.DLEN == 0x09)
                            {
                                int expectedLength = 5;
                                if (m.DENC != 1)
                                    expectedLength = 6;
                                if (m.Count != expectedLength)
                                    throw new CorruptedLogException("Wrong length of record. #4");


                                int v = 0;
                                int count = 0;
                                if (m.DENC == 1)
                                { v = m[0x03]; count = m[0x04]; }
                                else
                                { v = m[0x04]; count = m[0x05]; }



                                // For example, v = 1 and count = 44 add 300.
                                amount += (count + v * 256);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
            return amount;
        }

        /// <summary>
        /// Writes one sensor's series to targetFile, replacing any existing file. Raw values are
        /// cast to int, which drops any fraction, and converted through Converter.DecodeValue with
        /// the sensor's format. The location argument is used, not the Location field. Missing
        /// values, format, interval or start time for the sensor throw KeyNotFoundException.
        /// </summary>
        public void saveToDTA(string targetFile, int SerialNumber, Sensor sensor, string location)
        {
            if (System.IO.File.Exists(targetFile))
                System.IO.File.Delete(targetFile);

            var floatValues = values[(int)sensor].ToArray();
            for (int i = 0; i < floatValues.Length; i++)
                floatValues[i] = Classes.Converter.DecodeValue(dataFormats[(int)sensor], (int)floatValues[i]);


            // Unit letter for the DTA header: H, A or V for these three formats, and empty for any
            // other.
            string predUnit_3car = "";
            if (dataFormats[(int)sensor] == Classes.DataFormat.RHUM_0_100)
                predUnit_3car = "H";
            else if (dataFormats[(int)sensor] == Classes.DataFormat.AC_CURR_0_10A)
                predUnit_3car = "A";
            else if (dataFormats[(int)sensor] == Classes.DataFormat.VOLT_10mV)
                predUnit_3car = "V";

            using (FileStream f = System.IO.File.Create(targetFile))
            {
                // The header takes four comment lines. A non-blank location claims the last line,
                // and comment lines fill from the first. Once the free lines are used up, the
                // remaining comment lines are appended to the last used line after a space.
                // Example: location "Lab" with comments a, b, c, d gives "a", "b", "c d", "Lab".
                var comments4 = new string[] { "", "", "", "" };
                var linesLeft = 4;
                if ((location != null) && (location.Trim().Length > 0))
                {
                    comments4[3] = location;
                    linesLeft--;
                }

                var pos = 0;
                foreach (var comment in comments.Split('\n'))
                {
                    var commentLine = comment.Replace("\r", "");
                    if (linesLeft > 0)
                    {
                        comments4[pos] += comment.Replace("\r", "");
                        linesLeft--;
                        if (linesLeft > 0)
                            pos++;
                    }
                    else
                        comments4[pos] += " " + commentLine;
                }
                // Each header line is cut to its first 40 characters.
                if (comments4[0].Length > 40)
                    comments4[0] = comments4[0].Substring(0, 40);
                if (comments4[1].Length > 40)
                    comments4[1] = comments4[1].Substring(0, 40);
                if (comments4[2].Length > 40)
                    comments4[2] = comments4[2].Substring(0, 40);
                if (comments4[3].Length > 40)
                    comments4[3] = comments4[3].Substring(0, 40);


                // Files for sensors 2 and 3 get a _2 or _3 suffix; the battery sensor and sensor 1
                // use the plain number.
                var serialNumber = SerialNumber.ToString();
                if (sensor == Sensor.Sensor2)
                    serialNumber += "_2";
                else if (sensor == Sensor.Sensor3)
                    serialNumber += "_3";

                // Start times are built as UTC and converted to local time for the file.
                ZenlaVo.Lib.DTAFile.Save(f,
                                    floatValues,
                                  intervals[(int)sensor],
                                    serialNumber,
                                    comments4,
                                    startTimes[(int)sensor].ToLocalTime(),
                                    predUnit_3car);
            }
        }

        /// <summary>
        /// Creates the sensor's list on first use, so values can arrive before any interval or
        /// format is known.
        /// </summary>
        public void addValue(Sensor sensor, double value)
        {
            if (!values.ContainsKey((int)sensor))
                values[(int)sensor] = new List<double>();

            values[(int)sensor].Add(value);
        }

        public void setInterval(Sensor sensor, int intervalInSeconds)
        {
            intervals[(int)sensor] = intervalInSeconds;
        }

        public void setDataFormat(Sensor sensor, Classes.DataFormat dataFormat)
        {
            dataFormats[(int)sensor] = dataFormat;
        }

        public int getInterval(Sensor sensor)
        {
            return intervals[(int)sensor];
        }

        public void setTimeStamp(Sensor sensor, DateTime timeStamp)
        {
            startTimes[(int)sensor] = timeStamp;
        }

        public DateTime getTimeStamp(Sensor sensor)
        {
            return startTimes[(int)sensor];
        }

        /// <summary>
        /// Unlike the other getters, this one returns 0 instead of throwing for a sensor that has
        /// no values.
        /// </summary>
        public int getValueCount(Sensor sensor)
        {
            if (!values.ContainsKey((int)sensor))
                return 0;
            return values[(int)sensor].Count;
        }
    }


    public class DatalogSensor
    {
    }
    /// <summary>
    /// Holds the identifiers of a stored log. Location is not cached: every get or set goes to
    /// Database, keyed by serial number, log id and the parameter name "Location".
    /// </summary>
    public class DatalogObject
    {
        private string logId;
        private int serialNumber;
        public DateTime? LastMeasurement { get; set; }
        public string Location {
            get
            {
                return Database.getLogsParameter(serialNumber, logId, "Location", null);
            }
            set
            {
                Database.setLogsParameter(serialNumber, logId, "Location", value);
            }
        }
        public Dictionary<int, DatalogSensor> Sensors { get; set; }
        public DatalogObject(int serialNumber, string logId)
        {
            this.serialNumber = serialNumber;
            this.logId = logId;
        }
    }
}
