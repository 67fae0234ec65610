// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// Reply builder: one preallocated buffer, CRC-16/MODBUS appended low byte first.
using System;
using LANNERIO.ModBus;

namespace MCVDevice
{
    internal sealed class Reply
    {
        public readonly byte[] Buffer = new byte[300];
        public int Length;

        public void Clear() { Length = 0; }

        public void Begin(byte id, byte function)
        {
            Length = 0;
            Add(id);
            Add(function);
        }

        public void Add(byte b) { Buffer[Length++] = b; }

        public void AddU16(ushort v)
        {
            Buffer[Length++] = (byte)(v >> 8);
            Buffer[Length++] = (byte)v;
        }

        public void AddBytes(byte[] src, int offset, int count)
        {
            System.Buffer.BlockCopy(src, offset, Buffer, Length, count);
            Length += count;
        }

        /// <summary>Appends the CRC; the reply is then complete.</summary>
        public void Finish()
        {
            ushort crc = LANNERIO.CRC.Modbus.CalculateCrc<ushort>(new ArraySegment<byte>(Buffer, 0, Length));
            Buffer[Length++] = (byte)crc;
            Buffer[Length++] = (byte)(crc >> 8);
        }

        /// <summary>Standard exception frame [id fc|0x80 code crc].</summary>
        public void Exception(byte id, byte function, ModbusExceptionType code)
        {
            Begin(id, (byte)(function | 0x80));
            Add((byte)code);
            Finish();
        }

        /// <summary>CRC-16/MODBUS of data[offset .. offset+count) (0 for a block that ends with its own CRC).</summary>
        public static ushort Crc(byte[] data, int offset, int count)
        {
            return LANNERIO.CRC.Modbus.CalculateCrc<ushort>(new ArraySegment<byte>(data, offset, count));
        }

        /// <summary>Writes the CRC of data[offset .. offset+count) behind it, low byte first.</summary>
        public static void PutCrc(byte[] data, int offset, int count)
        {
            ushort crc = Crc(data, offset, count);
            data[offset + count] = (byte)crc;
            data[offset + count + 1] = (byte)(crc >> 8);
        }

        /// <summary>Echo of the first 6 bytes of the request (FC 05/06/0F/10 answers).</summary>
        public void Echo6(byte[] request)
        {
            Length = 0;
            AddBytes(request, 0, 6);
            Finish();
        }
    }
}
