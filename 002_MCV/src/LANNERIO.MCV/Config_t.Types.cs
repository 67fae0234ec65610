/*
 * Defines the value types a config item can hold and the per-item layout record, plus the
 * type-driven helpers the rest of Config_t relies on: byte sizes, default, minimum and maximum
 * values, string parsing, mapping a runtime object back to its DataType, and converting any value
 * into the shape a DataType expects. ContentDescription_t ties a name to an Offset, a bit position
 * and a DataType. Assigning its DataType re-converts Min, Max and DefaultValue through
 * ConvertDataType, which clamps numbers to the new type's range. GetLength and GetNeedetLength
 * size the byte array, and the instance ConvertDataType overloads look up an item's type by index
 * or by name.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using LANNERIO.DataTypes;
using LANNERIO.DV.Common;

namespace LANNERIO.MCV
{
    public partial struct Config_t
    {
        /// <summary>
        /// Members take implicit byte values by position, with Bit as 0, so inserting or reordering
        /// members renumbers every later one. Unknown has no case in any switch below, so the
        /// length, default, limit and parse helpers throw for it.
        /// </summary>
        public enum DataType : byte
        {
            Bit,
            U8,
            S8,
            U16,
            S16,
            U24,
            U32,
            S32,
            Frac16,
            SFrac16,

            /// <summary>
            /// Variant and the two named variants are 16-bit raw values, two bytes in GetLength.
            /// InfoText is a descriptive entry that occupies no bytes and always reads as an empty
            /// string.
            /// </summary>
            Variant,
            U4,
            InfoText,
            MotorFanConfigVariant,
            UserConfigVariant,
            Unknown,
        }

        /// <summary>Describe the config data for a unit.</summary>
        [Serializable]
        [XmlInclude(typeof(SFrac16))]
        [XmlInclude(typeof(Frac16))]
        [XmlInclude(typeof(ControllerConfigVariant))]
        [XmlInclude(typeof(UserConfigVariant))]
        [XmlInclude(typeof(MotorFanConfigVariant))]
        [XmlInclude(typeof(Nibble))]
        [XmlInclude(typeof(U24))]
        public partial struct ContentDescription_t
        {
            /// <summary>
            /// Template that Config_t.Add() and Insert(int) use for new items: a signed 16-bit item
            /// at offset 0 with S16 limits. The initializer's DataType assignment runs the setter
            /// first, and then Min, Max and DefaultValue are set explicitly to the same S16 values.
            /// </summary>
            public static readonly ContentDescription_t Default = new ContentDescription_t
            {
                Offset = 0,
                bit = 0,
                Name = "name",
                DataType = DataType.S16,
                Resolution = 1,
                Unit = "",
                Description = "",
                Min = GetMinValue(DataType.S16),
                Max = GetMaxValue(DataType.S16),
                DefaultValue = GetDefaultValue(DataType.S16)
            };

            /// <summary>
            /// Backing field of DataType, assigned only in the property setter. A
            /// default-initialized struct has Bit here with null Min, Max and DefaultValue, because
            /// no setter has run.
            /// </summary>
            DataType dataType;
            /// <summary>
            /// Byte index in Config_t.Data where the item's first byte lies.
            /// </summary>
            public Int32 Offset;
            /// <summary>
            /// For Bit and U4 this may exceed 7, and the byte index advances by bit / 8, so bit 10
            /// at Offset 0 is bit 2 of Data[1].
            /// </summary>
            public Byte bit; // count form LSB
            public String Name;
            public Single Resolution; // unit/digit/smalest numerical unit // Need to be convertable.
            public String Unit;
            public String Description;
            /// <summary>
            /// Min, Max and DefaultValue are boxed values whose runtime type matches DataType, or a
            /// string for InfoText. CheckIfInRange casts Min and Max to IComparable.
            /// </summary>
            public Object Min;
            public Object Max;
            public Object DefaultValue;
            public DataType DataType
            {
                get { return dataType; }
                // Order of assignment matters for object initializers and loading. Limits assigned
                // before DataType are converted to the new type, while limits assigned after it
                // replace the converted ones.
                set
                {
                    dataType = value;
                    UpdataMinMaxDefaultValue();
                }
            }
            /// <summary>
            /// Null or string limits are replaced by the type's own limit or default; InfoText uses
            /// empty strings. Other values are converted with clamping: switching from U16 with Max
            /// 65535 to S8 turns Max into 127, while a Min of 0 stays 0 as an SByte.
            /// </summary>
            private void UpdataMinMaxDefaultValue()
            {
                if (Min == null || Min is String) // an InfoText has no limits or default to convert
                    Min = GetMinValue(DataType);
                else
                    Min = Config_t.ConvertDataType(Min, DataType);

                if (Max == null || Max is String)
                    Max = GetMaxValue(DataType);
                else
                    Max = Config_t.ConvertDataType(Max, DataType);

                if (DefaultValue == null || DefaultValue is String)
                    DefaultValue = GetDefaultValue(DataType);
                else
                    DefaultValue = Config_t.ConvertDataType(DefaultValue, DataType);
            }
            /// <summary>
            /// Returns the exclusive end of the bytes this item touches, which Config_t uses to
            /// size Data.
            /// </summary>
            public Int32 GetNeedetLength()
            {
                return GetNeedetLength(this);
            }

            /// <summary>
            /// Offset plus the type's byte size, plus whole bytes spanned by the bit position. For
            /// Bit at Offset 0, bit 10: 0 + 1 + 1 = 2, so Data[1] is in range. For U4 at Offset 2,
            /// bit 6, the nibble covers bits 6 to 9, and 2 + 1 + (6 + 3) / 8 = 4 reaches Data[3].
            /// At bit 4, (4 + 3) / 8 = 0, so the nibble fits in Data[2].
            /// </summary>
            static Int32 GetNeedetLength(ContentDescription_t cd)
            {
                var ret = 0;

                ret += cd.Offset;
                ret += GetLength(cd.DataType);
                if (cd.DataType == DataType.Bit)
                    ret += cd.bit / 8;
                else if (cd.DataType == DataType.U4)
                    ret += ((cd.bit + 3) / 8); // +3 is added to counter the missing U4 that only use 4 bits
                                               // the other bit types use 8 bits

                return ret;
            }
            /// <summary>
            /// True when Min &lt;= value &lt;= Max, and always true for InfoText. value must have
            /// the same runtime type as Min and Max, as GetData returns, because the framework's
            /// primitive CompareTo(object) throws ArgumentException for a value of another type.
            /// </summary>
            public Boolean CheckIfInRange(Object value)
            {
                if (DataType != DataType.InfoText)
                {
                    var notAboveMax = ((IComparable)Max).CompareTo(value) >= 0;
                    var notBelowMin = ((IComparable)Min).CompareTo(value) <= 0;
                    return notAboveMax && notBelowMin;
                }
                return true;
            }
        }
        /// <summary>
        /// Number of bytes read or written starting at Offset. Bit and U4 count one byte, which
        /// GetNeedetLength widens when the bit position spills over. SFrac16 counts three bytes, a
        /// 16-bit value plus a scale byte, as GetData and SetData lay it out. An unlisted value
        /// such as Unknown throws ArgumentException.
        /// </summary>
        private static int GetLength(DataType dataType)
        {
            var ret = 1;
            switch (dataType)
            {
                case DataType.InfoText:
                    ret = 0; break;
                case DataType.Bit:
                case DataType.U8:
                case DataType.S8:
                case DataType.U4:
                    ret = 1;
                    break;
                case DataType.U16:
                case DataType.S16:
                case DataType.Frac16:
                case DataType.Variant:
                case DataType.MotorFanConfigVariant:
                case DataType.UserConfigVariant:
                    ret = 2;
                    break;
                case DataType.U24:
                case DataType.SFrac16:
                    ret = 3;
                    break;
                case DataType.U32:
                case DataType.S32:
                    ret = 4;
                    break;
                default:
                    throw new ArgumentException();

            }
            return ret;
        }
        /// <summary>
        /// Returns the zero value of the exact runtime type each DataType uses, so ConvertDataType
        /// can compare types against it; InfoText gives an empty string. Unknown throws.
        /// </summary>
        public static object GetDefaultValue(DataType dataType)
        {
            object ret = null;
            switch (dataType)
            {
                case DataType.Bit: ret = (Boolean)false; break;
                case DataType.U8: ret = (Byte)0; break;
                case DataType.S8: ret = (SByte)0; break;
                case DataType.U16: ret = (UInt16)0; break;
                case DataType.S16: ret = (Int16)0; break;
                case DataType.U24: ret = new U24(); break;
                case DataType.U32: ret = (UInt32)0; break;
                case DataType.S32: ret = (Int32)0; break;
                case DataType.SFrac16: ret = new SFrac16(); break;
                case DataType.Frac16: ret = new Frac16(); break;
                case DataType.Variant: ret = new ControllerConfigVariant(); break;
                case DataType.MotorFanConfigVariant: ret = new MotorFanConfigVariant(); break;
                case DataType.UserConfigVariant: ret = new UserConfigVariant(); break;
                case DataType.U4: ret = new Nibble(); break;
                case DataType.InfoText:
                    ret = (""); break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return ret;
        }
        /// <summary>
        /// Lowest value per type. Bit uses false and true as limits so the same IComparable check
        /// works for flags. InfoText gets an empty string, which UpdataMinMaxDefaultValue treats as
        /// having no limit.
        /// </summary>
        public static object GetMinValue(DataType dataType)
        {
            object ret = null;
            switch (dataType)
            {
                case DataType.Bit: ret = (Boolean)false; break;
                case DataType.U8: ret = Byte.MinValue; break;
                case DataType.S8: ret = SByte.MinValue; break;
                case DataType.U16: ret = UInt16.MinValue; break;
                case DataType.S16: ret = Int16.MinValue; break;
                case DataType.U24: ret = U24.MinValue; break;
                case DataType.U32: ret = UInt32.MinValue; break;
                case DataType.S32: ret = Int32.MinValue; break;
                case DataType.SFrac16: ret = SFrac16.MinValue; break;
                case DataType.Frac16: ret = Frac16.MinValue; break;
                case DataType.Variant: ret = ControllerConfigVariant.MinValue; break;
                case DataType.UserConfigVariant: ret = UserConfigVariant.MinValue; break;
                case DataType.MotorFanConfigVariant: ret = MotorFanConfigVariant.MinValue; break;
                case DataType.U4: ret = Nibble.MinValue; break;
                case DataType.InfoText:
                    ret = (""); break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return ret;
        }
        /// <summary>
        /// Upper limits that mirror GetMinValue. The two methods and GetDefaultValue must yield the
        /// same runtime type for each DataType.
        /// </summary>
        public static object GetMaxValue(DataType dataType)
        {
            object ret = null;
            switch (dataType)
            {
                case DataType.Bit: ret = (Boolean)true; break;
                case DataType.U8: ret = Byte.MaxValue; break;
                case DataType.S8: ret = SByte.MaxValue; break;
                case DataType.U16: ret = UInt16.MaxValue; break;
                case DataType.S16: ret = Int16.MaxValue; break;
                case DataType.U24: ret = U24.MaxValue; break;
                case DataType.U32: ret = UInt32.MaxValue; break;
                case DataType.S32: ret = Int32.MaxValue; break;
                case DataType.SFrac16: ret = SFrac16.MaxValue; break;
                case DataType.Frac16: ret = Frac16.MaxValue; break;
                case DataType.Variant: ret = ControllerConfigVariant.MaxValue; break;
                case DataType.MotorFanConfigVariant: ret = MotorFanConfigVariant.MaxValue; break;
                case DataType.UserConfigVariant: ret = UserConfigVariant.MaxValue; break;
                case DataType.U4: ret = Nibble.MaxValue; break;
                case DataType.InfoText:
                    ret = (""); break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return ret;
        }
        /// <summary>
        /// Parses text into the runtime type of dt. The framework's number and Boolean parsers
        /// apply their standard rules, using the current culture for numbers, and throw
        /// FormatException or OverflowException on bad or out-of-range text. InfoText ignores s,
        /// and Unknown throws InvalidEnumArgumentException.
        /// </summary>
        public static object Parse(string s, DataType dt)
        {
            object ret;
            switch (dt)
            {
                case DataType.Bit:
                    ret = Boolean.Parse(s); break;
                case DataType.U8:
                    ret = Byte.Parse(s); break;
                case DataType.S8:
                    ret = SByte.Parse(s); break;
                case DataType.U16:
                    ret = UInt16.Parse(s); break;
                case DataType.S16:
                    ret = Int16.Parse(s); break;
                case DataType.U24:
                    ret = U24.Parse(s); break;
                case DataType.U32:
                    ret = UInt32.Parse(s); break;
                case DataType.S32:
                    ret = Int32.Parse(s); break;
                case DataType.Frac16:
                    ret = Frac16.Parse(s); break;
                case DataType.SFrac16:
                    ret = SFrac16.Parse(s); break;
                case DataType.Variant:
                    ret = ControllerConfigVariant.Parse(s); break;
                case DataType.MotorFanConfigVariant:
                    ret = MotorFanConfigVariant.Parse(s); break;
                case DataType.UserConfigVariant:
                    ret = UserConfigVariant.Parse(s); break;
                case DataType.U4:
                    ret = Nibble.Parse(s); break;
                case DataType.InfoText:
                    ret = (""); break;
                default:
                    throw new InvalidEnumArgumentException();
            }
            return ret;
        }
        /// <summary>
        /// Reverse of GetDefaultValue: maps an object's exact runtime type to its DataType, so an
        /// Int32 gives S32. No type maps to InfoText, and a string or any other unlisted type
        /// throws ArgumentException.
        /// </summary>
        public static DataType GetDataType(Object obj)
        {
            DataType ret;

            if (obj.GetType() == typeof(Boolean))
                ret = DataType.Bit;
            else if (obj.GetType() == typeof(Byte))
                ret = DataType.U8;
            else if (obj.GetType() == typeof(SByte))
                ret = DataType.S8;
            else if (obj.GetType() == typeof(UInt16))
                ret = DataType.U16;
            else if (obj.GetType() == typeof(Int16))
                ret = DataType.S16;
            else if (obj.GetType() == typeof(U24))
                ret = DataType.U24;
            else if (obj.GetType() == typeof(UInt32))
                ret = DataType.U32;
            else if (obj.GetType() == typeof(Int32))
                ret = DataType.S32;
            else if (obj.GetType() == typeof(Frac16))
                ret = DataType.Frac16;
            else if (obj.GetType() == typeof(SFrac16))
                ret = DataType.SFrac16;
            else if (obj.GetType() == typeof(ControllerConfigVariant))
                ret = DataType.Variant;
            else if (obj.GetType() == typeof(UserConfigVariant))
                ret = DataType.UserConfigVariant;
            else if (obj.GetType() == typeof(MotorFanConfigVariant))
                ret = DataType.MotorFanConfigVariant;
            else if (obj.GetType() == typeof(Nibble))
                ret = DataType.U4;
            else
                throw new ArgumentException("Unknown type:" + obj.GetType());

            return ret;
        }
        /// <summary>
        /// Returns obj in the runtime type of dataType. A null gives the type's default, and a
        /// value already of that type comes back unchanged without clamping. Any value becomes text
        /// for InfoText, and a string is parsed. Anything else goes through a double clamped to the
        /// target's limits: Int32 300 to U8 clamps to 255.0, and ChangeType yields Byte 255.
        /// </summary>
        public static object ConvertDataType(Object obj, DataType dataType)
        {
            var ret = GetDefaultValue(dataType);

            if (obj == null || obj.GetType() == ret.GetType())
                return obj ?? ret;
            if (dataType == DataType.InfoText)
                return obj.ToString();
            if (obj is String)
                return Parse((String)obj, dataType);

            // a value beyond the new type's range (e.g. a Max when the type of an item is changed) becomes its limit
            var value = Math.Min(Math.Max(ToDouble(obj), ToDouble(GetMinValue(dataType))), ToDouble(GetMaxValue(dataType)));
            // Custom types are built from the clamped double: U24 rounds, while the variant
            // constructors truncate through the ushort cast. Primitive targets use
            // Convert.ChangeType, which rounds to nearest with ties to even, so 2.5 to U8 gives 2.
            switch (dataType)
            {
                case DataType.U24: return new U24((int)Math.Round(value));
                case DataType.Frac16: return (Frac16)value;
                case DataType.SFrac16: return (SFrac16)value;
                case DataType.Variant: return new ControllerConfigVariant((ushort)value);
                case DataType.MotorFanConfigVariant: return new MotorFanConfigVariant((ushort)value);
                case DataType.UserConfigVariant: return new UserConfigVariant((ushort)value);
                case DataType.U4: return new Nibble((int)value);
                default: return System.Convert.ChangeType(value, ret.GetType());
            }
        }
        /// <summary>Numerical value of a config value (the raw value of variants).</summary>
        private static double ToDouble(Object obj)
        {
            // Fractional types go through their own double conversion before the IConvertible
            // test, and values that are neither fall back to their raw integer.
            if (obj is Frac16) return (double)(Frac16)obj;
            if (obj is SFrac16) return (double)(SFrac16)obj;
            if (obj is IConvertible) return System.Convert.ToDouble(obj);
            return ToRaw(obj);
        }
        /// <summary>Integer that is stored for a config value (little endian in the data).</summary>
        private static long ToRaw(Object obj)
        {
            if (obj is Frac16) return ((Frac16)obj).RAW;
            if (obj is U24) return ((U24)obj).value;
            if (obj is Nibble) return ((Nibble)obj).value;
            if (obj is ControllerConfigVariant) return ((ControllerConfigVariant)obj).RAW;
            if (obj is MotorFanConfigVariant) return ((MotorFanConfigVariant)obj).RAW;
            if (obj is UserConfigVariant) return ((UserConfigVariant)obj).RAW;
            // Primitives go through Convert.ToInt64, including Boolean as 1 or 0 and negative
            // values. SetBytes then keeps the low bytes, so S16 -2 is written as FE FF.
            return System.Convert.ToInt64(obj);
        }
        /// <summary>
        /// Instance shortcuts that convert to the type of the item at index, or of the count-th
        /// item with that name. An unknown name yields index -1, and the array access throws
        /// IndexOutOfRangeException.
        /// </summary>
        public object ConvertDataType(Object obj, int index)
        {

            return ConvertDataType(obj, ContentDescriptions[index].DataType);
        }
        public object ConvertDataType(Object obj, string name, int count = 1)
        {

            return ConvertDataType(obj, ContentDescriptions[FindIndex(name, count)].DataType);
        }
    }
}
