/*
 * Turns objects derived from SerializedStuct into a packed byte message and back, driven by the
 * SerializedType attributes on their members. getFields collects the attributed members by
 * reflection. toBytes walks them and feeds each value, according to its Coding, into a
 * BitAgregator that packs bits least significant first and whole integers big-endian. fromStream
 * walks the same list on a fresh instance and pulls each value out of a BitReader through
 * ExtractTypeFromStream, so both directions depend on one shared member order. Nested structs,
 * arrays and dictionaries recurse through the same calls and share one reader position, and
 * toString and GetEnumDescription render an instance as indented text.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using Classes;
using System.ComponentModel;

namespace Serializer
{
    /// <summary>
    /// Holds only static methods and nested helper types; instances carry no state.
    /// </summary>
    public class Serializer
    {
        /// <summary>
        /// One attributed member found by getFields: its coding attribute, member kind and
        /// reflection handle, its declared type, whether it is marked Optional, and the value it
        /// held when collected.
        /// </summary>
        private class SerializedEntry
        {
            public string Name;
            public SerializedType Type;
            public object Value;
            public Type FieldType;
            public MemberTypes MemberType;
            public MemberInfo Member;
            public bool IsOptional;

            /// <summary>
            /// Writes through FieldInfo or PropertyInfo depending on the member kind, and any other
            /// kind throws. Getter-only reserved properties are never passed here, because
            /// ExtractTypeFromStream returns false for ReservedBytes.
            /// </summary>
            public void setValue(SerializedStuct instance, object value)
            {
                if (MemberType == MemberTypes.Field)
                {
                    ((Member as System.Reflection.FieldInfo)).SetValue(instance, value);
                    return;
                }

                if (MemberType == MemberTypes.Property)
                {
                    ((Member as System.Reflection.PropertyInfo)).SetValue(instance, value, null);
                    return;
                }

                throw new NotImplementedException("SerializedEntry.setValue");
            }

            /// <summary>
            /// Read counterpart of setValue, with the same dispatch on member kind.
            /// </summary>
            public object getValue(SerializedStuct instance)
            {
                if (MemberType == MemberTypes.Field)
                {
                    return ((Member as System.Reflection.FieldInfo)).GetValue(instance);
                }

                if (MemberType == MemberTypes.Property)
                {
                    return ((Member as System.Reflection.PropertyInfo)).GetValue(instance, null);
                }

                throw new NotImplementedException("SerializedEntry.getValue");
            }
        }

        /// <summary>
        /// Checks that there are no [SerializedType] fields at serializable classes. There can be properties but not fields.
        /// </summary>
        [TempReportCore.UnitTests.Test]
        public static void selfTest1()
        {
            // Only types deriving directly from SerializedStuct are scanned, and GetFields without
            // flags returns public fields only, so deeper subclasses and non-public fields are not
            // checked.
            Assembly assembly = Assembly.GetExecutingAssembly();
            Type[] types = assembly.GetTypes();
            foreach (Type t in types)
            {
                if (t.BaseType == typeof(SerializedStuct))
                {
                    FieldInfo[] infos = t.GetFields();

                    foreach (FieldInfo info in infos)
                    {
                        object[] atts = info.GetCustomAttributes(true);
                        foreach (object att in atts)
                        {
                            if (att is SerializedType)
                            {
                                // The first offending class ends the scan, so one run reports one
                                // class.
                                throw new Exception("Class " + t.ToString() + " contains FIELD with SerializedType attribute.");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns every public or non-public instance member that carries a SerializedType
        /// attribute, in the order GetMembers reports them. toBytes, fromStream and toString all
        /// rely on this order, which therefore is the wire layout. Attributed members that are
        /// neither fields nor properties are dropped.
        /// </summary>
        private static List<SerializedEntry> getFields(SerializedStuct instance)
        {
            List<SerializedEntry> attribs = new List<SerializedEntry>();

            foreach (MemberInfo i in instance.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (object att in i.GetCustomAttributes(true))
                {
                    if (att is SerializedType)
                    {
                        SerializedEntry entry = new SerializedEntry();

                        entry.Name = i.Name;
                        entry.Type = att as SerializedType;
                        entry.FieldType = i.DeclaringType;
                        entry.MemberType = i.MemberType;
                        entry.Member = i;

                        // fromStream treats the first member with this flag as the point from
                        // which the message may be cut short.
                        entry.IsOptional = i.IsDefined(typeof(Optional), true);

                        if (i.MemberType == MemberTypes.Property)
                        {
                            // The value is captured now and only toString reads entry.Value.
                            // fromStream calls getFields on a newly constructed instance, so there
                            // the captured values are whatever the constructor set.
                            entry.Value = (i as System.Reflection.PropertyInfo).GetValue(instance, null);
                            // FieldType becomes the member's own type. The Byte and Bits cases
                            // test it with IsEnum, and the Struct, Array and Dictionary cases use
                            // it to build values.
                            entry.FieldType = (i as System.Reflection.PropertyInfo).PropertyType;
                            attribs.Add(entry);
                        }
                        else if (i.MemberType == MemberTypes.Field)
                        {
                            entry.Value = (i as System.Reflection.FieldInfo).GetValue(instance);
                            entry.FieldType = (i as System.Reflection.FieldInfo).FieldType;
                            attribs.Add(entry);
                        }
                    }
                }
            }

            return attribs;
        }

        /// <summary>
        /// Packs values into bytes least significant bit first. buffer holds the pending bits not
        /// yet emitted and inBuffer counts them; whole bytes move to data through flush as soon as
        /// eight bits are pending.
        /// </summary>
        public class BitAgregator
        {
            private List<byte> data = new List<byte>();

            ulong buffer;
            int inBuffer = 0;

            /// <summary>
            /// A byte goes through the bit path too, so after an odd number of bits it straddles
            /// two output bytes, as traced in AddBits.
            /// </summary>
            public void AddByte(byte value)
            {
                AddBits(value, 8);
            }

            /// <summary>
            /// Writes the low 32 bits big-endian; for example 0x00000102 becomes 00 00 01 02.
            /// </summary>
            public void Add4Bytes(ulong value)
            {
                AddByte((byte)((value & 0xFF000000) >> 24));
                AddByte((byte)((value & 0xFF0000) >> 16));
                AddByte((byte)((value & 0xFF00) >> 8));
                AddByte((byte)(value & 0xFF));
            }

            /// <summary>
            /// Same as Add4Bytes for the low 24 bits, so 0x000001 becomes 00 00 01.
            /// </summary>
            public void Add3Bytes(ulong value)
            {
                AddByte((byte)((value & 0xFF0000) >> 16));
                AddByte((byte)((value & 0xFF00) >> 8));
                AddByte((byte)(value & 0xFF));
            }

            public void AddBytes(byte[] bytes)
            {
                foreach(byte b in bytes)
                {
                    AddByte(b);
                }
            }

            /// <summary>
            /// Emits any remaining partial byte, with its unused high bits zero; with 3 bits
            /// pending, one more byte is added. This drains the buffer, so it is meant to be called
            /// once, after the last Add.
            /// </summary>
            public byte[] GetArrayOfBytes()
            {
                while (inBuffer > 0)
                {
                    data.Add((byte)(buffer & 0xFF));
                    buffer >>= 8;
                    inBuffer -= 8;
                }

                return data.ToArray();
            }

            public void AddBit(byte value)
            {
                AddBits(value, 1);
            }

            /// <summary>
            /// The value is masked to its low bits and placed above the pending ones. Example: with
            /// 3 pending bits p, AddByte(0xFF) shifts 0xFF to 0x7F8 and inBuffer becomes 11. flush
            /// then emits 0xF8 combined with p, and the top three bits of 0xFF (0x7) stay pending.
            /// </summary>
            public void AddBits(byte value, int bits)
            {
                if (bits == 0)
                {
                    return;
                }

                // Masks exist only for counts 1 to 8, and callers here pass only those counts.
                ulong filter = 0;
                switch (bits)
                {
                    case 1:
                        filter = 0x1;
                        break;
                    case 2:
                        filter = 0x3;
                        break;
                    case 3:
                        filter = 0x7;
                        break;
                    case 4:
                        filter = 0xF;
                        break;
                    case 5:
                        filter = 0x1F;
                        break;
                    case 6:
                        filter = 0x3F;
                        break;
                    case 7:
                        filter = 0x7F;
                        break;
                    case 8:
                        filter = 0xFF;
                        break;
                }

                ulong v = (value & filter);
                v <<= inBuffer;

                buffer |= v;
                inBuffer += bits;
                // Flushing after every add keeps fewer than 8 bits pending, so the 64-bit buffer
                // never overflows.
                flush();
            }

            /// <summary>
            /// Adds data from buffer to byte array while possible
            /// </summary>
            private void flush()
            {
                while (inBuffer >= 8)
                {
                    data.Add((byte)(buffer & 0xFF));
                    buffer >>= 8;
                    inBuffer -= 8;
                }
            }
        }

        /// <summary>
        /// Appends each attributed member in getFields order according to its Coding and returns
        /// the packed bytes, with any trailing partial byte zero-padded. Byte-sized values that
        /// follow bit fields are not realigned to a byte boundary.
        /// </summary>
        public static byte[] toBytes(SerializedStuct instance)
        {
            BitAgregator agregator = new BitAgregator();

            foreach (SerializedEntry entry in getFields(instance))
            {
                Coding t = entry.Type.Type;
                switch (t)
                {
                    case Coding.Integer2:
                        {
                            // The boxed value must be an int for this unboxing cast. Integer2
                            // keeps the low 16 bits, so 0x1234 is written 12 34.
                            int value = (int)entry.getValue(instance);
                            agregator.AddByte((byte)((value & 0xFF00) >> 8));
                            agregator.AddByte((byte)(value & 0xFF));
                        }
                        break;
                    case Coding.Integer3:
                        {
                            // Integer3 keeps the low 24 bits of an int, so NodeSerialID 1 goes out
                            // as 00 00 01 and any higher bits are dropped.
                            int value = (int)entry.getValue(instance);
                            agregator.AddByte((byte)((value & 0xFF0000) >> 16));
                            agregator.AddByte((byte)((value & 0xFF00) >> 8));
                            agregator.AddByte((byte)(value & 0xFF));
                        }
                        break;
                    case Coding.Integer4:
                        {
                            // Integer4 requires the member to be a uint, since unboxing needs the
                            // exact type; an int member here throws InvalidCastException.
                            uint value = (uint)entry.getValue(instance);
                            agregator.AddByte((byte)((value & 0xFF000000) >> 24));
                            agregator.AddByte((byte)((value & 0xFF0000) >> 16));
                            agregator.AddByte((byte)((value & 0xFF00) >> 8));
                            agregator.AddByte((byte)(value & 0xFF));
                        }
                        break;
                    case Coding.Integer6:
                        {
                            // Integer6 requires a ulong and writes its low 48 bits as six bytes.
                            ulong value = (ulong)entry.getValue(instance);
                            agregator.AddByte((byte)((value & 0xFF0000000000) >> 40));
                            agregator.AddByte((byte)((value & 0xFF00000000) >> 32));
                            agregator.AddByte((byte)((value & 0xFF000000) >> 24));
                            agregator.AddByte((byte)((value & 0xFF0000) >> 16));
                            agregator.AddByte((byte)((value & 0xFF00) >> 8));
                            agregator.AddByte((byte)(value & 0xFF));
                        }
                        break;
                    case Coding.NullableDateTime01012001:
                        {
                            // A null time is sent as 0 seconds, the same bytes as 2001-01-01
                            // 00:00:00 UTC itself, and fromStream reads both back as null.
                            int seconds = 0;
                            DateTime? time = (DateTime?)entry.getValue(instance);
                            if (time.HasValue)
                            {
                                // Local or unspecified times are converted to UTC first. The
                                // difference from 2001-01-01 UTC is truncated to whole seconds, so
                                // 2001-01-01 00:01:40 UTC gives 100, written 00 00 00 64.
                                time = time.Value.ToUniversalTime();
                                TimeSpan ts = time.Value - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                seconds = (int)ts.TotalSeconds;
                            }
                            agregator.AddByte((byte)((seconds & 0xFF000000) >> 24));
                            agregator.AddByte((byte)((seconds & 0xFF0000) >> 16));
                            agregator.AddByte((byte)((seconds & 0xFF00) >> 8));
                            agregator.AddByte((byte)((seconds & 0xFF) >> 0));
                        }
                        break;                    
                    case Coding.DateTime01012001:
                        {
                            DateTime time = (DateTime)entry.getValue(instance);
                            // DateTime.MinValue marks an unset time and is sent as four zero
                            // bytes, which fromStream reads back as null.
                            if (time == DateTime.MinValue)
                            {
                                agregator.AddByte(0);
                                agregator.AddByte(0);
                                agregator.AddByte(0);
                                agregator.AddByte(0);
                            }
                            else
                            {
                                time = time.ToUniversalTime();
                                TimeSpan ts = time - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                // Times before 2001 give a negative count, which is written as its
                                // 32-bit two's complement.
                                int seconds = (int)ts.TotalSeconds;

                                agregator.AddByte((byte)((seconds & 0xFF000000) >> 24));
                                agregator.AddByte((byte)((seconds & 0xFF0000) >> 16));
                                agregator.AddByte((byte)((seconds & 0xFF00) >> 8));
                                agregator.AddByte((byte)((seconds & 0xFF) >> 0));
                            }
                        }
                        break;
                    case Coding.Byte:
                        {
                            byte value = 0;
                            // Enum members are unboxed as int, so their enum must have int as its
                            // underlying type. Other members must be boxed bytes.
                            if (entry.FieldType.IsEnum)
                            {
                                value = (byte)((int)entry.getValue(instance));
                            }
                            else
                            {
                                value = (byte)entry.getValue(instance);
                            }

                            agregator.AddByte(value);
                        }
                        break;
                    case Coding.Bits1:
                        {
                            byte value = 0;
                            if (entry.FieldType.IsEnum)
                            {
                                value = (byte)((int)entry.getValue(instance));
                            }
                            else
                            {
                                value = (byte)entry.getValue(instance);
                            }

                            // AddBit keeps only the lowest bit of the value.
                            agregator.AddBit(value);
                        }
                        break;
                    case Coding.Bits2:
                        {
                            byte value = 0;
                            object o = entry.getValue(instance);
                            if (entry.FieldType.IsEnum)
                            {
                                value = (byte)((int)o);
                            }
                            else if (o is int)
                            {
                                value = (byte)((int)o);
                            }
                            else
                            {
                                value = (byte)o;
                            }

                            // AddBits keeps only the low 2 bits, so 5 (binary 101) is written as
                            // 01.
                            agregator.AddBits(value, 2);
                        }
                        break;
                    // Bits3 to Bits7 repeat the Bits1 pattern with wider masks.
                    case Coding.Bits3:
                        {
                            byte value = 0;
                            if (entry.FieldType.IsEnum)
                            {
                                value = (byte)((int)entry.getValue(instance));
                            }
                            else
                            {
                                value = (byte)entry.getValue(instance);
                            }

                            agregator.AddBits(value, 3);
                        }
                        break;
                    case Coding.Bits4:
                        {
                            byte value = 0;
                            if (entry.FieldType.IsEnum)
                            {
                                value = (byte)((int)entry.getValue(instance));
                            }
                            else
                            {
                                value = (byte)entry.getValue(instance);
                            }

                            agregator.AddBits(value, 4);
                        }
                        break;
                    case Coding.Bits5:
                        {
                            byte value = 0;
                            if (entry.FieldType.IsEnum)
                            {
                                value = (byte)((int)entry.getValue(instance));
                            }
                            else
                            {
                                value = (byte)entry.getValue(instance);
                            }

                            agregator.AddBits(value, 5);
                        }
                        break;
                    case Coding.Bits6:
                        {
                            byte value = 0;
                            if (entry.FieldType.IsEnum)
                            {
                                value = (byte)((int)entry.getValue(instance));
                            }
                            else
                            {
                                value = (byte)entry.getValue(instance);
                            }

                            agregator.AddBits(value, 6);
                        }
                        break;
                    case Coding.Bits7:
                        {
                            byte value = 0;
                            if (entry.FieldType.IsEnum)
                            {
                                value = (byte)((int)entry.getValue(instance));
                            }
                            else
                            {
                                value = (byte)entry.getValue(instance);
                            }

                            agregator.AddBits(value, 7);
                        }
                        break;
                    case Coding.ReservedBytes:
                        {
                            // Reserved space is always written as Length zero bytes, for example 6
                            // for reserved3 in LoggerTask; the member's own value is never read.
                            for (int i = 0; i < entry.Type.Length; i++)
                            {
                                agregator.AddByte(0);
                            }
                        }
                        break;
                    case Coding.Bytes:
                        {
                            // Bytes writes the array as it is, with no length prefix. The reader
                            // takes exactly the attribute's Length bytes, so the array must hold
                            // that many to round-trip, and a null array throws.
                            byte[] data = (byte[])entry.getValue(instance);
                            agregator.AddBytes(data);
                        }
                        break;
                    case Coding.Struct:
                        {
                            SerializedStuct obj = (SerializedStuct)entry.getValue(instance);

                            // A missing nested struct is replaced by a default instance, so its
                            // full layout still takes up its bytes. Activator.CreateInstance needs
                            // a public parameterless constructor for this.
                            if (obj == null)
                            {
                                obj = (SerializedStuct)Activator.CreateInstance(entry.FieldType);
                            }

                            // The nested bytes are added one at a time through AddByte, so they
                            // shift along with any pending bits of the outer message.
                            byte[] data = obj.ToBytes();
                            agregator.AddBytes(data);
                        }
                        break;
                    case Coding.BooleanByte:
                        {
                            // BooleanByte writes 1 or 0, and the reader treats only 1 as true.
                            if ((bool)entry.getValue(instance))
                            {
                                agregator.AddByte(1);
                            }
                            else
                            {
                                agregator.AddByte(0);
                            }
                        }
                        break;
                    case Coding.BooleanBit:
                        {
                            if ((bool)entry.getValue(instance))
                            {
                                agregator.AddBit(1);
                            }
                            else
                            {
                                agregator.AddBit(0);
                            }
                        }
                        break;
                    case Coding.LengthAndBytes:
                        {
                            // The length byte is a cast of data.Length, so only the low 8 bits
                            // survive: 300 elements write 44. Each element is unboxed to byte, so
                            // the element type must be byte or an enum based on byte.
                            Array data = (Array)entry.getValue(instance);

                            if (data == null)
                            {
                                // A null array is sent as length 0, which reads back as an empty
                                // array.
                                agregator.AddByte(0);
                            }
                            else
                            {
                                agregator.AddByte((byte)(data.Length));
                                foreach (var t1 in data)
                                {
                                    agregator.AddByte((byte)t1);
                                }
                            }
                        }
                        break;
                    default:
                        // Dictionary, Array and Length2AndBytes, handled only by
                        // ExtractTypeFromStream, land here, so those codings can be read but not
                        // written.
                        throw new Exception("Unknown type : " + entry.Type.Type.ToString());

                }
            }

            return agregator.GetArrayOfBytes();
        }

        /// <summary>
        /// Reads bits from a byte array, by default least significant bit first within each byte,
        /// the same order in which BitAgregator writes them. The first byte is loaded in the
        /// constructor and each later byte only when a bit beyond the current one is needed.
        /// Running out of data raises IndexOutOfRangeException, which fromStream uses as its
        /// end-of-data signal.
        /// </summary>
        public class BitReader : IDisposable
        {
            private int _bit;
            private byte _currentByte;
            private Stream _stream;

            public BitReader(byte[] data)
            {
                _stream = new MemoryStream(data);

                int t = _stream.ReadByte();

                // source stream is empty
                if (t == -1)
                {
                    throw new IndexOutOfRangeException();
                }

                _bit = 0;
                _currentByte = (byte)t;
            }


            #region IDisposable Members

            public void Dispose()
            {
                if (_stream != null)
                {
                    _stream.Dispose();
                }
            }

            #endregion

            public bool ReadBit()
            {
                return ReadBit(false);
            }

            /// <summary>
            /// bigEndian takes bits from the top of the byte downward instead. None of the read
            /// methods here pass true.
            /// </summary>
            public bool ReadBit(bool bigEndian)
            {
                bool bit;
                // _bit reaches 8 only after the last bit of the current byte has been used, so the
                // next byte is fetched lazily. A message that ends exactly on a byte boundary is
                // never read past its end.
                if (_bit == 8)
                {
                    int nextByte = _stream.ReadByte();
                    if (nextByte == -1)
                    {
                        throw new IndexOutOfRangeException();
                    }
                    _bit = 0;
                    _currentByte = (byte)nextByte;
                }

                if (!bigEndian)
                {
                    bit = (_currentByte & (1 << _bit)) > 0;
                }
                else
                {
                    bit = (_currentByte & (1 << (7 - _bit))) > 0;
                }

                _bit++;
                return bit;
            }

            /// <summary>
            /// Integer reads are big-endian. C# evaluates the operands left to right, so the first
            /// byte read is the most significant; bytes 12 34 give 0x1234.
            /// </summary>
            public int readInteger2()
            {
                return 0
                    + (readByte() << 8)
                    + (readByte() << 0);
            }

            public int readInteger3()
            {
                return 0
                    + (readByte() << 16)
                    + (readByte() << 8)
                    + (readByte() << 0);
            }

            /// <summary>
            /// Bytes are widened to uint before shifting, so a top byte of 0x80 or more gives a
            /// large unsigned value rather than a negative int.
            /// </summary>
            public uint readInteger4()
            {
                return
                    (0
                     + (((uint) readByte()) << 24)
                     + (((uint) readByte()) << 16)
                     + (((uint) readByte()) << 8)
                     + (((uint) readByte()) << 0)
                    );
            }
            /// <summary>
            /// Reads 48 bits, matching the Integer6 case of toBytes.
            /// </summary>
            public ulong readInteger6()
            {
                return
                    (0
                    + (((ulong)readByte()) << 40)
                    + (((ulong)readByte()) << 32)
                    + (((ulong)readByte()) << 24)
                    + (((ulong)readByte()) << 16)
                    + (((ulong)readByte()) << 8)
                    + (((ulong)readByte()) << 0)
                    );
            }

            /// <summary>
            /// Each bit read is placed at the top and shifted down, so after eight bits the first
            /// bit read sits at bit 0 and the last at bit 7. An aligned byte 0xA5 is therefore read
            /// back unchanged. Alignment is not required, and one byte may span two source bytes.
            /// </summary>
            public byte readByte()
            {
                byte value = 0;
                for (int i = 0; i < 7; i++)
                {
                    value |= (byte)((ReadBit() ? 0x80 : 0));
                    value >>= 1;
                }
                value |= (byte)((ReadBit() ? 0x80 : 0));
                return value;
            }

            /// <summary>
            /// Uses the shift-down scheme of readByte, with a final shift that drops the unused
            /// high positions. The first bit read lands in bit 0 and the second in bit 1, matching
            /// AddBits.
            /// </summary>
            public byte read2Bits()
            {
                byte value = 0;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 6;

                return value;
            }

            /// <summary>
            /// read3Bits to read5Bits follow the same pattern, the final shift being 8 minus the
            /// bit count: 5, 4 and 3.
            /// </summary>
            public byte read3Bits()
            {
                byte value = 0;
                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 5;

                return value;
            }

            public byte read4Bits()
            {
                byte value = 0;
                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;
                
                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 4;

                return value;
            }

            public byte read5Bits()
            {
                byte value = 0;
                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 1;

                if (ReadBit())
                {
                    value |= 0x80;
                }
                value >>= 3;

                return value;
            }
        }

        public class WrongMessageSizeException : Exception
        {
            public WrongMessageSizeException()
            {
            }
        }

        /// <param name="offset">Number of bytes to skip from the start of the data</param>
        public static SerializedStuct fromStream(Type type, byte[] data, int offset)
        {
            // Null or empty input yields null rather than an exception.
            if (data == null)
            {
                return null;
            }
            if (data.Length == 0)
            {
                return null;
            }

            // offset whole bytes are skipped first. Any IndexOutOfRangeException, whether from the
            // offset running past the data or from a required member being missing, becomes a null
            // result; other exceptions propagate.
            try
            {
                BitReader reader = new BitReader(data);
                for (int i = 0; i < offset; i++)
                {
                    reader.readByte();
                }
                return fromStream(type, ref reader);
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }            
        }

        /// <summary>
        /// Reads one value of the given Coding and boxes it in result: Integer2 and Integer3 as
        /// int, Integer4 as uint, Integer6 as ulong, Byte and the Bits codings as byte, booleans as
        /// bool, and dates as DateTime or null. It returns false only for ReservedBytes, telling
        /// the caller that the bytes were consumed but nothing should be set. serType supplies
        /// Length for Bytes and ReservedBytes, and fieldType is the type to build for Struct, Array
        /// and Dictionary.
        /// </summary>
        private static bool ExtractTypeFromStream(SerializedType serType, Type fieldType, Coding coding, ref BitReader data, out object result)
        {
            switch (coding)
            {
                case Coding.Dictionary:
                    {
                        // The result is a Dictionary with the member's first generic argument as
                        // key type and object as value type. On the wire it is a count byte
                        // followed by that many pairs, each a key byte and then its value.
                        Type fieldKeyType = fieldType.GetGenericArguments()[0];
                        byte n = data.readByte();
                        Type[] keyValueTypeArgs = new Type[2] { fieldKeyType, typeof(object) };
                        IDictionary d = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(keyValueTypeArgs));
                        for (int i = 0; i < n; i++)
                        {
                            byte key = data.readByte();
                            // The key byte is turned into an enum member name, and that member
                            // must carry SerializedType for the value's coding and ObjectType for
                            // the type to read it as. Values keep the boxed type produced here,
                            // such as byte, which is why GetField in RefreshBatchAnswer converts
                            // enum targets with Enum.ToObject.
                            MemberInfo fieldKey = fieldKeyType.GetMember(Enum.GetName(fieldKeyType, key))[0];
                            object[] att1 = fieldKey.GetCustomAttributes(typeof(SerializedType), false);
                            object[] att2 = fieldKey.GetCustomAttributes(typeof(ObjectType), false);
                            object o;
                            if (ExtractTypeFromStream(att1[0] as SerializedType, (att2[0] as ObjectType).type, (att1[0] as SerializedType).Type, ref data, out o))
                            {
                                // A key whose coding is ReservedBytes consumes its bytes but adds
                                // no entry, and a repeated key makes IDictionary.Add throw.
                                d.Add(Enum.Parse(fieldKeyType, key.ToString()), o);
                            }                            
                        }
                        result = d;
                        return true;
                    }
                case Coding.Array:
                    {
                        // A count byte, at most 255, is followed by that many nested structs of
                        // the element type, each read from the shared reader.
                        byte n = data.readByte();

                        Array instance = Array.CreateInstance(fieldType.GetElementType(), n);

                        for (int i = 0; i < n; i++)
                        {
                            SerializedStuct obj = fromStream(fieldType.GetElementType(), ref data);
                            instance.SetValue(obj, i);
                        }

                        result = instance;

                        return true;
                    }
                case Coding.Struct:
                    {
                        // The nested fields are read from the same reader, so they consume the
                        // bytes that directly follow.
                        SerializedStuct obj = fromStream(fieldType, ref data);
                        result = obj;
                        return true;
                    }
                case Coding.Bits1:
                    {
                        // Bits1 yields a byte 0 or 1, while BooleanBit below yields a bool from
                        // the same single bit.
                        result = (byte)(data.ReadBit() ? 1 : 0);
                        return true;
                    }
                case Coding.Bits2:
                    {
                        result = data.read2Bits();
                        return true;
                    }
                case Coding.Bits3:
                    {
                        result = data.read3Bits();
                        return true;
                    }
                case Coding.Bits4:
                    {
                        result = data.read4Bits();                        
                        return true;
                    }
                case Coding.Bits5:
                    {
                        result = data.read5Bits();
                        return true;
                    }
                case Coding.Bits6:
                    {
                        // Bits6 and Bits7 are assembled from smaller reads. The left operand is
                        // evaluated first, so the low 5 bits come first, followed by bit 5, or by
                        // bits 5 and 6 for Bits7, matching the least-significant-first order of
                        // AddBits.
                        result = (byte)(data.read5Bits() | (data.ReadBit() ? 0x20 : 0));
                        return true;
                    }
                case Coding.Bits7:
                    {
                        result = (byte)(data.read5Bits() | (data.read2Bits() << 5));
                        return true;
                    }
                case Coding.BooleanBit:
                    {
                        result = data.ReadBit();
                        return true;
                    }
                case Coding.Integer2:
                    {
                        result = data.readInteger2();
                        return true;
                    }
                case Coding.Integer3:
                    {
                        result = data.readInteger3();                        
                        return true;
                    }
                case Coding.Integer4:
                    {
                        result = data.readInteger4();                        
                        return true;
                    }
                case Coding.Integer6:
                    {
                        result = data.readInteger6();                        
                        return true;
                    }
                case Coding.ReservedBytes:
                    {
                        // Reserved bytes are skipped without being inspected. Returning false
                        // keeps fromStream from writing to the getter-only reserved properties.
                        for (int i = 0; i < serType.Length; i++)
                        {
                            data.readByte();
                        }
                        result = null;
                        return false;
                    }
                case Coding.Bytes:
                    {
                        // Bytes has no length on the wire; the attribute's Length decides how many
                        // bytes are taken.
                        int len = serType.Length;
                        byte[] t = new byte[len];
                        for (int i = 0; i < len; i++)
                        {
                            t[i] = data.readByte();
                        }
                        result = t;
                        return true;
                    }
                case Coding.LengthAndBytes:
                    {
                        // A single length byte allows 0 to 255 bytes, and 0 gives an empty array.
                        int len = data.readByte();
                        byte[] t = new byte[len];
                        for (int i = 0; i < len; i++)
                        {
                            t[i] = data.readByte();
                        }
                        result = t;
                        return true;
                    }
                case Coding.Length2AndBytes:
                    {
                        // The length is two bytes, big-endian, so 01 02 gives 258 bytes.
                        int len = data.readByte();
                        len *= 256;
                        len += data.readByte();

                        byte[] t = new byte[len];
                        for (int i = 0; i < len; i++)
                        {
                            t[i] = data.readByte();
                        }
                        result = t;
                        return true;
                    }
                case Coding.Byte:
                    {
                        result = data.readByte();
                        return true;
                    }
                case Coding.BooleanByte:
                    {
                        // Only exactly 1 reads as true; 0 and any other value, such as 2, read as
                        // false.
                        if (data.readByte() == 1)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                        return true;
                    }
                case Coding.DateTime01012001:
                    {
                        DateTime dtStart = new DateTime(2001, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
                        
                        // The count is read unsigned and widened to long, so every 32-bit value
                        // gives a non-negative offset. A count of 100 yields 2001-01-01 00:01:40
                        // UTC, which is returned as local time.
                        long seconds = data.readInteger4();

                        if (seconds == 0)
                        {
                            // Zero means no time. For a non-nullable DateTime member, reflection
                            // stores null as default(DateTime), which is DateTime.MinValue and
                            // which toBytes writes back as zero.
                            result = null;
                        }
                        else
                        {                            
                            DateTime dt = dtStart.AddSeconds(seconds);
                            result = dt.ToLocalTime();
                        }
                        return true;
                    }
                case Coding.NullableDateTime01012001:
                    {
                        DateTime? dtStart = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        
                        // Decoded the same way as DateTime01012001, with zero giving null.
                        long seconds = data.readInteger4();

                        if (seconds == 0)
                        {
                            result = null;
                        }
                        else
                        {
                            DateTime dt = dtStart.Value;
                            dt = dt.AddSeconds(seconds);
                            result = dt.ToLocalTime();
                        }

                        return true;
                    }
                default :
                    // Any Coding without a case here throws, and the byte-array overload of
                    // fromStream does not catch this exception.
                    throw new Exception("Unknown type!");
            }
        }

        /// <summary>
        /// Builds the instance through its public parameterless constructor, then fills each
        /// attributed member in getFields order from the shared reader. The reader is left just
        /// after the last member read, so callers handling Array, Struct and Dictionary values
        /// carry on from there.
        /// </summary>
        public static SerializedStuct fromStream(Type type, ref BitReader data)
        {
            SerializedStuct instance = (SerializedStuct)type.GetConstructor(Type.EmptyTypes).Invoke(null);

            bool optionalMode = false; // when optional fields are started

            foreach (SerializedEntry entry in getFields(instance))
            {
                // Once the first Optional member is seen the flag stays set, so that member and
                // every later one may be missing from the data.
                if (entry.IsOptional)
                {
                    optionalMode = true;
                }

                try
                {
                    object value;
                    // A false result, which comes from ReservedBytes, leaves the member untouched.
                    if (ExtractTypeFromStream(entry.Type, entry.FieldType, entry.Type.Type, ref data, out value))
                    {
                        entry.setValue(instance, value);
                    }
                }
                catch (IndexOutOfRangeException ex)
                {
                    // Running out of data before the first Optional member propagates the
                    // exception. After it, the missing member keeps its constructor value and the
                    // loop goes on, with each later member failing the same way once the data is
                    // exhausted.
                    if (!optionalMode)
                    {
                        throw ex;
                    }
                }
                
            }

            return instance;
        }

        /// <summary>
        /// Produces the class name followed by one indented "name : value" line per member, using
        /// the values getFields captured. Enums print their Description when they have one, and
        /// LengthAndBytes prints its length and the array object. Nested structs are rendered in
        /// full under their own unindented header, and reserved space is left out.
        /// </summary>
        public static string toString(SerializedStuct instance)
        {
            string s = instance.GetType().Name + ":\n";

            foreach (SerializedEntry entry in getFields(instance))
            {
                Coding t = entry.Type.Type;
                switch (t)
                {
                    default:
                    {
                        if (entry.FieldType.IsEnum)
                        {
                            s += "    " + entry.Name + " : " + GetEnumDescription(entry.FieldType, entry.Value) + "\n";
                        }
                        else
                        {
                            s += "    " + entry.Name + " : " + entry.Value + "\n";
                        }
                    }
                        break;

                    case Coding.LengthAndBytes:
                    {
                        byte[] data = (byte[])entry.Value;
                        // Concatenating the array prints its type name rather than its contents,
                        // and a null array shows length 0.
                        s += "    " + entry.Name + "[" + (data?.Length ?? 0) + "] : " + data + "\n";
                    }
                        break;

                    case Coding.Struct:
                    {
                        // A null nested struct is shown as a default instance, matching what
                        // toBytes sends for it.
                        s += toString((entry.Value ?? Activator.CreateInstance(entry.FieldType)) as SerializedStuct);
                    }
                        break;
                    case Coding.ReservedBytes:
                        break;
                }
            }

            return s;
        }

        public static string GetEnumDescription(Enum instance)
        {
            return GetEnumDescription(instance.GetType(), instance);
        }

        public static string GetEnumDescription(Type type, object instance)
        {
            // The field is looked up by the value's name. A value with no single named member,
            // such as an undefined number or a combination of flags, has a ToString that matches
            // no field and is returned as it is; an undefined value 7 prints as 7.
            FieldInfo fi = type.GetField(instance.ToString());
            if (fi == null)
            {
                return instance.ToString();
            }

            DescriptionAttribute[] attrs =
               (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

            // Only the first Description attribute is used, and a member without one prints its
            // name.
            if (attrs != null && attrs.Length > 0)
                return attrs[0].Description;
            else
                return instance.ToString();
        }

    }
}
