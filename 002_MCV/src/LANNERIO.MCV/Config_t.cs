/*
 * Holds a raw configuration image as a byte array, together with the item descriptions that define
 * its layout, and reads, writes, exports and persists it. Items are found by index, or by name
 * plus occurrence count through FindIndex. GetData decodes little-endian bytes, bits and nibbles
 * at an item's Offset, and SetData converts a value with ConvertDataType before encoding it back.
 * Reading or writing past the end grows Data to the item's needed length, and Trim cuts or pads it
 * to the furthest end of any item. Descriptions go to and from XML through XmlSerializer, while
 * Data is saved separately as a plain binary file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using LANNERIO.DataTypes;
using LANNERIO.DV.Common;

namespace LANNERIO.MCV
{
    [Serializable]
    [XmlInclude(typeof(ConfigType_t))]
    [XmlInclude(typeof(Frac16))]
    [XmlInclude(typeof(SFrac16))]
    [XmlInclude(typeof(ControllerConfigVariant))]
    [XmlInclude(typeof(UserConfigVariant))]
    [XmlInclude(typeof(MotorFanConfigVariant))]
    [XmlInclude(typeof(Nibble))]
    [XmlInclude(typeof(U24))]
    public partial struct Config_t
    {
        /// <summary>
        /// Raw image, excluded from XML and written by SaveConfig instead. Config_t is a struct, so
        /// methods that resize or replace arrays change only the instance they run on. Copies made
        /// earlier keep the old references and still share byte edits until one side resizes.
        /// </summary>
        [XmlIgnore]
        public Byte[] Data;
        public ConfigType_t ConfigType;
        public int ConfigVersion;
        /// <summary>
        /// Layout of Data. Items may share bytes, such as several Bit items in one byte, and names
        /// may repeat, which FindIndex tells apart by count.
        /// </summary>
        public ContentDescription_t[] ContentDescriptions;
        /// <summary>this function return true if all data is 0</summary>
        public bool EmptyConfig { get { return Data == null ? true : Data.Length == 0 ? true : Data.All(b => 0 == b); } }
        public void Add()
        {
            Add(ContentDescription_t.Default);
        }
        /// <summary>
        /// Arrays cannot grow, so the items are copied to a list, extended and turned back into a
        /// new array. A null array starts out empty.
        /// </summary>
        public void Add(ContentDescription_t cd)
        {
            if (ContentDescriptions == null)
                ContentDescriptions = new ContentDescription_t[0];

            var cdn = new List<ContentDescription_t>(ContentDescriptions);
            cdn.Add(cd);
            ContentDescriptions = cdn.ToArray();
        }
        public void Insert(int index)
        {
            Insert(index, ContentDescription_t.Default);
        }
        /// <summary>
        /// index may range from 0 to the current count; List.Insert throws
        /// ArgumentOutOfRangeException for anything else.
        /// </summary>
        public void Insert(int index, ContentDescription_t cd)
        {
            if (ContentDescriptions == null)
                ContentDescriptions = new ContentDescription_t[0];

            var cdn = new List<ContentDescription_t>(ContentDescriptions);
            cdn.Insert(index, cd);
            ContentDescriptions = cdn.ToArray();
        }
        /// <summary>
        /// Removes count items starting at index. Data and the offsets of the remaining items are
        /// left unchanged.
        /// </summary>
        public void RemoveRange(int index, int count)
        {
            var cdn = new List<ContentDescription_t>(ContentDescriptions);
            cdn.RemoveRange(index, count);
            ContentDescriptions = cdn.ToArray();
        }
        public void RemoveAll()
        {
            ContentDescriptions = new ContentDescription_t[0];
        }
        /// <summary>
        /// Returns the index of the count-th item with that name, where count 1 means the first
        /// match: for names a, b, a, FindIndex("a", 2) returns 2. Returns -1 when there are fewer
        /// matches, and throws when count is below 1.
        /// </summary>
        public int FindIndex(String name, int count = 1)
        {
            var ret = -1; ;

            if (count < 1)
                throw new ArgumentOutOfRangeException("count");

            for (int i = 0; i < ContentDescriptions.Length; i++)
            {
                if (ContentDescriptions[i].Name == name)
                {
                    if ((count -= 1) == 0)
                    {
                        ret = i;
                        break;
                    }
                }
            }

            return ret;
        }
        public String[] GetNameList()
        {
            var ret = new String[ContentDescriptions.Length];

            for (int i = 0; i < ContentDescriptions.Length && i < ret.Length; i++)
            {
                ret[i] = ContentDescriptions[i].Name;
            }
            return ret;
        }
        /// <summary>
        /// Needed data length is the largest item end rather than a sum, because items sit at fixed
        /// offsets. Items ending at 4 and 10 give 10, and no items give 0.
        /// </summary>
        public int EstimerConfigLength()
        {
            var ret = 0;
            foreach (var cd in ContentDescriptions)
            {
                ret = Math.Max(ret, cd.GetNeedetLength());
            }
            return ret;
        }
        private bool CheckOverlappingData()
        {
            return true;
        }
        private bool CheckBounderisData()
        {
            return true;
        }
        private bool CheckGapData()
        {
            return true;
        }
        /// <summary>
        /// Decodes the item at index from Data. If Data is null or shorter than the item's end,
        /// Data is grown with zero bytes and the type's default is returned without reading.
        /// </summary>
        public object GetData(int index)
        {
            var cr = ContentDescriptions[index];
            var EstimetLength = cr.GetNeedetLength();
            object ret;

            if (Data == null || EstimetLength > this.Data.Length)
            {

                Array.Resize(ref Data, EstimetLength);
                ret = GetDefaultValue(cr.DataType);
            }
            else
            {
                switch (cr.DataType)
                {
                    case DataType.Bit:
                        // Bit 10 at Offset 0 tests mask 0x04 of Data[1].
                        ret = (Data[cr.Offset + cr.bit / 8] & (1 << (cr.bit % 8))) != 0; break;
                    case DataType.U8:
                        ret = (Data[cr.Offset]); break;
                    case DataType.S8:
                        ret = ((sbyte)Data[cr.Offset]); break;
                    case DataType.U16:
                        // Multi-byte values are little endian, so bytes 34 12 read as 0x1234.
                        ret = (UInt16)((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8)); break;
                    case DataType.S16:
                        ret = (Int16)((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8)); break;
                    case DataType.U24:
                        ret = new U24((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8) + (Data[cr.Offset + 2] << 16)); break;
                    case DataType.U32:
                        ret = (UInt32)((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8) + (Data[cr.Offset + 2] << 16) + (Data[cr.Offset + 3] << 24)); break;
                    case DataType.S32:
                        ret = (Int32)((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8) + (Data[cr.Offset + 2] << 16) + (Data[cr.Offset + 3] << 24)); break;
                    case DataType.SFrac16:
                        // Bytes 0 and 1 hold the 16-bit value and byte 2 the signed scale, the
                        // same layout SetData writes.
                        ret = new SFrac16((short)((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8)), (sbyte)Data[cr.Offset + 2]);
                        break;
                    case DataType.Frac16:
                        ret = new Frac16((short)((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8))); break;
                    case DataType.Variant:
                        ret = new ControllerConfigVariant((ushort)((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8))); break;
                    case DataType.MotorFanConfigVariant:
                        ret = new MotorFanConfigVariant((ushort)((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8))); break;
                    case DataType.UserConfigVariant:
                        ret = new UserConfigVariant((ushort)((Data[cr.Offset] << 0) + (Data[cr.Offset + 1] << 8))); break;
                    case DataType.U4:
                        // Reads four consecutive bits from bit onward, least significant first,
                        // carrying into the next byte. At bit 6, bits 6 and 7 of Data[Offset] and
                        // bits 0 and 1 of Data[Offset + 1] become nibble bits 0 to 3.
                        var position = cr.Offset;
                        var bit = cr.bit;
                        var value = (byte)0;
                        for (int i = 0; i < 4; i++)
                        {
                            position += bit >> 3;
                            bit &= 7;
                            value |= (byte)(((Data[position] & (1 << bit)) > 0) ? 1 << i : 0);
                            bit++;
                        }
                        ret = new Nibble((int)value);
                        break;
                    case DataType.InfoText:
                        ret = ("");
                        break;
                    default:
                        ret = null;
                        break;
                }
            }

            return ret;
        }
        /// <summary>
        /// Returns null instead of throwing when there is no count-th item with that name.
        /// </summary>
        public object GetData(string name, int count = 1)
        {
            var index = FindIndex(name, count);
            if (index >= 0)
                return GetData(index);
            else
                return null;
        }
        public T GetData<T>(int index)
        {
            return Convert<T>(GetData(index));
        }
        /// <summary>
        /// Unlike GetData(string), a missing name gives GetDefault&lt;T&gt;() rather than null.
        /// </summary>
        public T GetData<T>(string name, int count = 1)
        {
            T ret;
            var index = FindIndex(name, count);

            if (index >= 0)
                ret = Convert<T>(GetData(index));
            else
                ret = this.GetDefault<T>();
            return ret;
        }
        /// <summary>
        /// Returns false only when reading or converting throws, leaving value at
        /// GetDefault&lt;T&gt;(). An unknown name does not throw here, so the method still returns
        /// true with the default.
        /// </summary>
        public bool TryGetData<T>(out T value, string name, int count = 1)
        {
            var ret = false;
            value = this.GetDefault<T>();

            try
            {
                value = this.GetData<T>(name, count);
                ret = true;
            }
            catch { }

            return ret;
        }
        /// <summary>
        /// Gives an empty array, an empty string, a new instance for other classes through
        /// Activator.CreateInstance (which needs a public parameterless constructor), or default
        /// for value types.
        /// </summary>
        private T GetDefault<T>()
        {
            T ret;
            Type type = typeof(T);

            if (type.IsArray)
            {
                ret = (T)(Array.CreateInstance(type.GetElementType(), 0) as object);
            }
            else if (type.IsClass)
            {
                ret = (T)(type == typeof(String) ? String.Empty : Activator.CreateInstance(type));
            }
            else
            {
                ret = default(T);
            }
            return ret;
        }
        private static T Convert<T>(object obj)
        {
            if (obj is T)
                return (T)obj;
            if (typeof(T) == typeof(String))
                return (T)(object)obj.ToString();
            if (typeof(IConvertible).IsAssignableFrom(typeof(T)))
                return (T)System.Convert.ChangeType(ToDouble(obj), typeof(T));
            return (T)ConvertDataType(obj, GetDataType(default(T)));
        }
        /// <summary>
        /// Encodes data into the item at index. Data is grown first if it is shorter than the
        /// item's end. data is then converted to the item's type with clamping, so writing Int32
        /// 300 to a U8 stores 255. For Bit and U4, bits outside the item keep their values.
        /// </summary>
        public void SetData(object data, int index)
        {
            var cr = ContentDescriptions[index];
            var EstimetLength = cr.GetNeedetLength();

            if (Data == null || EstimetLength > this.Data.Length)
                Array.Resize(ref Data, EstimetLength);

            data = ConvertDataType(data, cr.DataType);
            switch (cr.DataType)
            {
                case DataType.Bit:
                    if ((bool)data)
                        Data[cr.Offset + cr.bit / 8] |= (byte)(1 << (cr.bit % 8));
                    else
                        Data[cr.Offset + cr.bit / 8] &= (byte)~(1 << (cr.bit % 8));
                    break;
                case DataType.U4:
                    var position = cr.Offset;
                    var bit = cr.bit;
                    for (int i = 0; i < 4; i++)
                    {
                        position += bit >> 3;
                        bit &= 7;
                        if ((((Nibble)data).value & (1 << i)) != 0)
                            Data[position] |= (byte)(1 << bit);
                        else
                            Data[position] &= (byte)~(1 << bit);
                        bit++;
                    }
                    break;
                case DataType.SFrac16:
                    // SFrac16 stores its value and its scale separately, so it is not written
                    // through ToRaw.
                    SetBytes(cr.Offset, ((SFrac16)data).value, 2);
                    Data[cr.Offset + 2] = (byte)((SFrac16)data).scale;
                    break;
                case DataType.InfoText:
                    break;
                default:
                    // Other types write their raw integer little endian over GetLength bytes, so
                    // U24 0x123456 is stored as 56 34 12.
                    SetBytes(cr.Offset, ToRaw(data), GetLength(cr.DataType));
                    break;
            }
        }
        /// <summary>
        /// Writes the low length bytes of value, least significant first, and drops any higher
        /// bytes.
        /// </summary>
        private void SetBytes(int offset, long value, int length)
        {
            for (int i = 0; i < length; i++)
                Data[offset + i] = (byte)(value >> (8 * i));
        }
        /// <summary>
        /// Throws ArgumentException when the name is unknown, unlike GetData(string), which returns
        /// null.
        /// </summary>
        public void SetData(object data, String name, int count = 1)
        {
            var index = FindIndex(name, count);
            if (index < 0)
                throw new ArgumentException("There is no data named " + name, "name");
            SetData(data, index);
        }
        /// <summary>
        /// Converts to the item's type before SetData. SetData's own conversion then returns the
        /// value unchanged, because its type already matches.
        /// </summary>
        public void ConvertSetData(object data, String name, int count = 1)
        {
            var index = FindIndex(name, count);
            if (index < 0)
                throw new ArgumentException("There is no data named " + name, "name");

            data = ConvertDataType(data, index);

            SetData(data, index);
        }
        /// <summary>
        /// Reads the item's current value and checks it against its Min and Max, so reading may
        /// grow Data as GetData does. An unknown name gives index -1, and the array access throws.
        /// </summary>
        public bool DataIsInRange(string name, int count = 1)
        {
            var index = FindIndex(name, count);
            return ContentDescriptions[index].CheckIfInRange(GetData(index));
        }

        /// <summary>
        /// Parses text into the type of the named item. An unknown name makes the array lookup
        /// throw.
        /// </summary>
        public object Parse(string s, string name, int count = 1)
        {
            var index = FindIndex(name, count);
            return Parse(s, index);
        }
        public object Parse(string s, int index)
        {
            return Parse(s, ContentDescriptions[index].DataType);
        }
        /// <summary>
        /// Sets Data to exactly EstimerConfigLength bytes: bytes past the furthest item are cut
        /// off, and a short array is padded with zeros.
        /// </summary>
        public void Trim()
        {
            var length = EstimerConfigLength();
            if (Data == null || length != Data.Length)
                Array.Resize(ref Data, length);
        }
        /// <summary>
        /// Produces a semicolon-separated table with a header row and one row per item, each line
        /// ending in \n. Values come from GetData, so Data may grow while exporting.
        /// </summary>
        public string GetCSV()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Name;Value;Unit;Description;Resolution;Default value\n");
            for (int i = 0; i < ContentDescriptions.Length; i++)
                sb.AppendFormat("{0};{1};{2};{3};{4};{5}\n", ContentDescriptions[i].Name, GetData(i), ContentDescriptions[i].Unit, ContentDescriptions[i].Description, ContentDescriptions[i].Resolution, ContentDescriptions[i].DefaultValue);

            return sb.ToString();
        }
        /// <summary>
        /// Builds a fixed-width text table. Every column is padded to its widest cell, header
        /// included, and +---+ lines frame the table at the top, below the header and at the end.
        /// </summary>
        public string GetText()
        {
            var sb = new StringBuilder();
            List<List<String>> l = new List<List<string>>();

            l.Add(new List<String> { "Name", "Value", "Unit", "Description", "Resolution", "Default value" });
            for (int i = 0; i < ContentDescriptions.Length; i++)
                l.Add(new List<String> { ContentDescriptions[i].Name, GetData(i).ToString(), ContentDescriptions[i].Unit, ContentDescriptions[i].Description, ContentDescriptions[i].Resolution.ToString(), ContentDescriptions[i].DefaultValue.ToString() });

            // Holds the width of each column. The separator line adds 2 to cover the space on each
            // side of a cell.
            int[] maxStringLength = new int[6];
            for (int i = 0; i < maxStringLength.Length; i++)
                maxStringLength[i] = l.Max(s => s[i].Length);

            var Line = new Action(() =>
            {
                sb.Append("+");
                for (int i = 0; i < maxStringLength.Length; i++)
                    sb.Append(new String('-', maxStringLength[i] + 2) + "+");
                sb.AppendLine();

            });
            Line();
            for (int i = 0; i < l.Count; i++)
            {
                sb.AppendFormat("| {0} | {1} | {2} | {3} | {4} | {5} |\n", l[i][0].PadRight(maxStringLength[0]), l[i][1].PadRight(maxStringLength[1]), l[i][2].PadRight(maxStringLength[2]), l[i][3].PadRight(maxStringLength[3]), l[i][4].PadRight(maxStringLength[4]), l[i][5].PadRight(maxStringLength[5]));

                if (i == 0)
                    Line();
            }

            Line();
            return sb.ToString();
        }
        /// <summary>
        /// Loads only ConfigType, ConfigVersion and ContentDescriptions, because XmlSerializer
        /// ignores Data; load the bytes with LoadConfig. The XmlInclude attributes let the
        /// object-typed Min, Max and DefaultValue hold the config types. Deserialization errors
        /// arrive as InvalidOperationException and are passed on to the caller.
        /// </summary>
        public static Config_t LoadConfigDescription(String filename)
        {
            Config_t ret;
            using (var sr = new StreamReader(filename))
            {
                try
                {
                    var x = new XmlSerializer(typeof(Config_t));
                    ret = (Config_t)x.Deserialize(sr);
                }
                catch (InvalidOperationException e)
                {
                    throw e;
                }
            }

            return ret;
        }
        /// <summary>
        /// Reads a raw image of at most 256 bytes; a longer file throws InvalidDataException. The
        /// returned bytes are not checked against any description.
        /// </summary>
        public static byte[] LoadConfig(String filename)
        {
            Byte[] ret;
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (fs.Length > 256)
                    throw new InvalidDataException("The File is to longe");
                ret = new byte[fs.Length];
                fs.Read(ret, 0, (int)fs.Length);
            }

            return ret;
        }
        /// <summary>
        /// Writes the descriptions only. Data is not part of the XML and must be written with
        /// SaveConfig.
        /// </summary>
        public static void SaveConfigDescription(String filename, Config_t config)
        {
            using (var sw = new StreamWriter(filename))
            {
                var x = new XmlSerializer(typeof(Config_t));

                try
                {
                    x.Serialize(sw, config);
                }
                catch (Exception)
                {
                    throw;
                }

            }
        }
        /// <summary>
        /// Trim runs first so the file holds exactly the bytes the descriptions cover.
        /// FileMode.Create creates a new file or overwrites an existing one.
        /// </summary>
        public void SaveConfig(String filename)
        {
            Trim();
            using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
                fs.Write(Data, 0, Data.Length);
        }
    }
}
