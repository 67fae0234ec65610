using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LANNERIO.ModBus
{
    public static class ByteArrayHelpers
    {
        #region -- Bits to Bytes Conversion --
        /// <summary>
        /// Convert bool value array to a compact byte array (8 bool to 1 byte LSB)
        /// </summary>
        /// <param name="data">Source data.</param>
        /// <returns>All data packed into bytes (from LSB 0 bit)</returns>
        public static byte[] GetBytes(bool[] data)
        {
            byte[] ret = new byte[GetNeedBytesCountForGivenBits(data.Length)];

            for (int i = 0; i < data.Length; i++)
            {
                ret[i / 8] |= (byte)(data[i] ? (1 << (i % 8)) : 0);
            }

            return ret;
        }

        /// <summary>
        /// Convert bool value array to a compact byte array (8 bool to 1 byte LSB)
        /// </summary>
        /// <param name="data">Source data</param>
        /// <param name="offset">The position in the array at which to start copying</param>
        /// <param name="count">The number of bits to copy</param>
        /// <returns>All data packed into bytes (from LSB of byte 0) </returns>
        public static byte[] GetBytes(bool[] data, int offset, int count)
        {
            byte[] ret = new byte[GetNeedBytesCountForGivenBits(count)];

            for (int i = 0; i < count; i++)
            {
                int index = i + offset;
                ret[i / 8] |= (byte)(data[index] ? (1 << (i % 8)) : 0);
            }

            return ret;
        }

        /// <summary>
        /// Convert bool value array to a compact byte array (8 bool to 1 byte LSB)
        /// </summary>
        /// <param name="bits">Bit data.</param>
        /// <returns>All data packed into bytes (from LSB 0 bit)</returns>
        public static byte[] GetBytes(BitArray bits)
        {
            byte[] ret = new byte[(bits.Length - 1) / 8 + 1];
            bits.CopyTo(ret, 0);

            return ret;
        }
        #endregion

        #region -- Bytes to XXX Conversion --
        /// <summary>
        /// Get byte array from<see cref="Int32"/> value with given order (default is high byte first)
        /// </summary>
        /// <param name="value">A signed 32 bit integer.</param>
        /// <param name="BigEndian">Set it false to get the version for little endian</param>
        /// <returns>4 length byte array represent given value input</returns>
        public static byte[] GetBytes(Int32 value, Boolean BigEndian = true)
        {
            if(BigEndian)
            {
                return new byte[] 
                { 
                    (byte)((value >> 24) & 0xFF),
                    (byte)((value >> 16) & 0xFF),
                    (byte)((value >> 8) & 0xFF),
                    (byte)(value & 0xFF) 
                };
            }
            else
            {
                return new byte[] 
                { 
                    (byte)(value & 0xFF),
                    (byte)((value >> 8) & 0xFF),
                    (byte)((value >> 16) & 0xFF),
                    (byte)((value >> 24) & 0xFF)
                };
            }
        }

        /// <summary>
        /// Get byte array from <see cref="UInt32"/> value with given order (default is high byte first)
        /// </summary>
        /// <param name="value">A unsigned 32 bit integer.</param>
        /// <param name="BigEndian">Set it false to get the version for little endian</param>
        /// <returns>4 length byte array represent given value input</returns>
        public static byte[] GetBytes(UInt32 value, Boolean BigEndian = true)
        {
            byte[] ret = new byte[4];

            if (BigEndian)
            {
                ret[0] = (byte)((value >> 24) & 0xFF);
                ret[1] = (byte)((value >> 16) & 0xFF);
                ret[2] = (byte)((value >> 8) & 0xFF);
                ret[3] = (byte)(value & 0xFF) ;
            }
            else
            {
                ret[3] = (byte)((value >> 24) & 0xFF);
                ret[2] = (byte)((value >> 16) & 0xFF);
                ret[1] = (byte)((value >> 8) & 0xFF);
                ret[0] = (byte)(value & 0xFF);
            }

            return ret;
        }

        /// <summary>Create A Byte Array Out of a Short</summary>
        ///
        /// <param name="value">The Short value to convert to A Byte Array.</param>
        /// <param name="BigEndian">if set to <c>true</c> [big endian].</param>
        /// <returns>
        /// The converted A Byte Array value of the provided Short value.
        /// </returns>
        public static byte[] GetBytes(UInt16 value, Boolean BigEndian = true)
        {
            if (BigEndian)
            {
                return new byte[] 
                { 
                    (byte)(value >> 8),
                    (byte)(value & 0xFF)
                };
            }
            else
            {
                return new byte[] 
                { 
                    (byte)(value & 0xFF),
                    (byte)(value >> 8)
                };
            }
        }

        /// <summary>Create A Byte Array Out of an Array of Short Values</summary>
        ///
        /// <param name="value">The Array of Short Values to convert to A Byte Array.</param>
        /// <param name="BigEndian">if set to <c>true</c> [big endian].</param>
        /// <returns>The converted A Byte Array value of the provided Array of Short Values.</returns>
        public static byte[] GetBytes(UInt16[] value, Boolean BigEndian = true)
        {
            var result = new List<Byte>(value.Length * sizeof(UInt16));

            foreach (var item in value)
                result.AddRange(GetBytes(item, BigEndian));

            return result.ToArray();
        }

        /// <summary>Create A Byte Array Out of a Short</summary>
        ///
        /// <param name="value">The Short value to convert to A Byte Array.</param>
        /// <param name="BigEndian">if set to <c>true</c> [big endian].</param>
        /// <returns>
        /// The converted A Byte Array value of the provided Short value.
        /// </returns>
        public static byte[] GetBytes(Int16 value, Boolean BigEndian = true)
        {
            return GetBytes((UInt16)value, BigEndian);
        }

        /// <summary>
        /// Get a bit pack array from a byte array which has ordered bit mapping. 
        /// E.g. bit 0~7 in byte 0 map to address 0~7 , bit 0~7 in byte 1 map to address 8~15 etc..
        /// </summary>
        /// <param name="data">Source data</param>
        /// <param name="ByteOffset">The position in the byte array at which to start reading</param>
        /// <param name="BitCount">The number of bits will be read</param>
        /// <returns>Picked bool array</returns>
        public static bool[] GetBoolArrayFromBitMap(byte[] data, int ByteOffset, int BitCount)
        {
            bool[] ret = new bool[BitCount];

            for (int i = 0; i < BitCount; i++)
            {
                ret[i] = (data[ByteOffset + i / 8] & (1 << (i % 8))) != 0;
            }

            return ret;
        }
        #endregion

        #region -- Bytes to Actual Type Conversion --

        /// <summary>
        /// Get UInt16 value from byte array observing odering rule 
        /// </summary>
        /// <param name="data">Source data</param>
        /// <param name="ByteOffset">The position in the byte array at which to start reading</param>
        /// <param name="BigEndian">Set it to flase if need little endian converting</param>
        /// <returns>Converted value</returns>
        public static UInt16 GetUShortFromByte(this byte[] data, int ByteOffset = 0, bool BigEndian = true)
        {
            if(BigEndian)
            {
                return (UInt16)(data[ByteOffset] << 8 | data[ByteOffset + 1]);
            }
            else
            {
                return (UInt16)(data[ByteOffset + 1] << 8 | data[ByteOffset]);
            }
        }

        /// <summary>
        /// Returns a 16-bit signed integer converted from one byte at a specified position
        /// and another byte at the following position in a byte array, where
        /// the two bytes are in a specified order.
        /// </summary>
        /// <param name="bytes">The bytes to read, as a array.</param>
        /// <param name="startIndex">The index of the first byte to read.</param>
        /// <param name="isBigEndian">true if the byte at startIndex is the most significant; false if the byte at startIndex is the least significant.</param>
        public static Int16 GetShortFromByte(byte[] bytes, Int32 startIndex, Boolean isBigEndian)
        {
            if (isBigEndian)
            {
                return (Int16)((((UInt32)bytes[startIndex]) << 8) + bytes[startIndex + 1]);
            }
            else
            {
                return (Int16)(bytes[startIndex] + (((UInt32)bytes[startIndex + 1]) << 8));
            }
        }

        /// <summary>Get the short array from a byte array</summary>
        ///
        /// <param name="data">Source raw byte data</param>
        /// <param name="ByteOffset">Read start position</param>
        /// <param name="Count">Read length, if it is a negative value , the length will be calcuated automaticlly as ( DataLength - ByteOffset ) / 2</param>
        /// <param name="BigEndian">Need big or little endian conversion</param>
        /// <returns>
        /// The pick short array.
        /// </returns>
        public static Int16[] GetShortArrayFromByte(byte[] data, int ByteOffset = 0, int Count = -1, bool BigEndian = true)
        {
            if (Count < 0)
                Count = (data.Length - ByteOffset) / 2;

            Int16[] ret = new Int16[Count];
            for (int i = 0; i < Count; i++)
            {
                ret[i] = GetShortFromByte(data, ByteOffset + i * 2, BigEndian);
            }
            return ret;
        }

        /// <summary>
        /// Get int value from byte array observing odering rule
        /// </summary>
        /// <param name="data">Source data</param>
        /// <param name="ByteOffset">The position in the byte array at which to start reading</param>
        /// <param name="BigEndian">Set it to flase if need little endian converting</param>
        /// <returns>Converted value</returns>
        public static int GetIntFromByte(this byte[] data, int ByteOffset = 0, bool BigEndian = true)
        {
            if (BigEndian)
            {
                return (int)(((uint)data[ByteOffset] << 24) | ((uint)data[ByteOffset + 1] << 16) | ((uint)data[ByteOffset + 2] << 8) | data[ByteOffset + 3]);
                
            }
            else
            {
                return (int)(((uint)data[ByteOffset + 3] << 24) | (uint)(data[ByteOffset + 2] << 16) | (uint)(data[ByteOffset + 1] << 8) | data[ByteOffset]);
            }
        }

        /// <summary>Get the unsigned short array from a byte array</summary>
        ///
        /// <param name="data">Source raw byte data</param>
        /// <param name="ByteOffset">Read start position</param>
        /// <param name="Count">Read length, if it is a negative value , the length will be calcuated automaticlly as ( DataLength - ByteOffset ) / 2</param>
        /// <param name="BigEndian">Need big or little endian conversion</param>
        /// <returns>
        /// The unsigned pick short array.
        /// </returns>
        public static UInt16[] GetUShortArrayFromByte(this byte[] data, int ByteOffset = 0, int Count = -1, bool BigEndian = true)
        {
            if (Count < 0)
                Count = (data.Length - ByteOffset) / 2;

            UInt16[] ret = new UInt16[Count];
            for (int i = 0; i < Count; i++)
            {
                ret[i] = GetUShortFromByte(data, ByteOffset + i * 2, BigEndian);
            }
            return ret;
        }

        /// <summary>Get the unsigned integer array from a byte array</summary>
        ///
        /// <param name="data">Source raw byte data</param>
        /// <param name="ByteOffset">Read start position</param>
        /// <param name="Count">Read length </param>
        /// <param name="BigEndian">Need big or little endian conversion</param>
        /// <returns>
        /// The unsigned picked int array.
        /// </returns>
        public static UInt32[] GetUIntArrayFromByte(this byte[] data, int ByteOffset, int Count, bool BigEndian = true)
        {
            UInt32[] ret = new UInt32[Count];

            for (int i = 0; i < Count; i++)
            {
                if (BigEndian)
                {
                    ret[i] = ((UInt32)data[ByteOffset + i * 4] << 24) | ((UInt32)data[ByteOffset + i * 4 + 1] << 16) | ((UInt32)data[ByteOffset + i * 4 + 2] << 8) | data[ByteOffset + i * 4 + 3];

                }
                else
                {
                    ret[i] = ((UInt32)data[ByteOffset + i * 4 + 3] << 24) | (UInt32)(data[ByteOffset + i * 4 + 2] << 16) | (UInt32)(data[ByteOffset + i * 4 + 1] << 8) | data[ByteOffset + i * 4];
                }
            }

            return ret;
        }

        #endregion
        public static string ByteArrayToHexString(byte[] ba)
        {
            return ByteArrayToHexString(ba,0,ba.Length);
        }
        public static string ByteArrayToHexString(byte[] ba,int offset,int count)
        {
            return string.Join(" ", ba.Skip(offset).Take(count).Select(b => (b.ToString("X2"))));
        }

        public static int GetNeedBytesCountForGivenBits(int bits)
        {
            if (bits < 0) throw new ArgumentOutOfRangeException("bits", "shut be 0 or positive");
            return (bits / 8) + (bits % 8 > 0 ? 1 : 0);
        }
    }
}
