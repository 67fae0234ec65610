using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNERIO.CRC
{
    /// <summary>
    /// CRC-16/MODBUS (reflected polynomial 0xA001, init 0xFFFF, no final xor).
    /// As ushort the CRC of a frame that ends with its own CRC is 0; as byte[] it is low byte first.
    /// </summary>
    public static class Modbus
    {
        public static T CalculateCrc<T>(IEnumerable<Byte> data)
        {
            UInt16 crc = 0xFFFF;

            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Reflected shift per bit; the standard check input "123456789" gives 0x4B37.
                    crc = (UInt16)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }

            if (typeof(T) == typeof(byte[]))
            {
                // Low byte first, the order the CRC is appended to a Modbus frame.
                return (T)(object)new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
            }
            // Throws when T cannot hold the value, such as byte for anything above 255.
            return (T)Convert.ChangeType(crc, typeof(T));
        }

        public static T CalculateCrc<T>(IEnumerable<Byte> data, int offset, int count)
        {
            return CalculateCrc<T>(data.Skip(offset).Take(count));
        }
    }
}
