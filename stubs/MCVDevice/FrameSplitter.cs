// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// Frame splitting: requests arrive on stdin as bytes with no reliable gaps, so a request is
// cut by the length its function code (and for 0x43 its sub-command) implies, then its CRC
// is checked; a bad CRC or an unknown function drops one byte and the search starts again.
using System;
using LANNERIO.ModBus;

namespace MCVDevice
{
    internal sealed class FrameSplitter
    {
        public const int MaxFrame = 7 + 255 + 2;

        private readonly byte[] buffer = new byte[8192];
        private int count;

        public int Buffered { get { return count; } }

        public void Append(byte[] data, int n)
        {
            if (count + n > buffer.Length)
            {
                // cannot happen with a sane master; keep the newest bytes
                int drop = count + n - buffer.Length;
                Log.Line("input overflow, dropping " + drop + " bytes");
                Consume(Math.Min(drop, count));
            }
            Buffer.BlockCopy(data, 0, buffer, count, n);
            count += n;
        }

        /// <summary>
        /// Copies the next complete, CRC-valid request into frame and returns its length;
        /// 0 when more bytes are needed. Bytes that cannot start a request are dropped one by one.
        /// </summary>
        public int TryTake(byte[] frame)
        {
            while (count > 0)
            {
                int need = RequestLength(buffer, count);
                if (need == 0)
                    return 0;
                if (need < 0)
                {
                    Log.Line("unknown function 0x" + buffer[1].ToString("X2") + ", dropping 0x" + buffer[0].ToString("X2"));
                    Consume(1);
                    continue;
                }
                if (count < need)
                    return 0;
                if (LANNERIO.CRC.Modbus.CalculateCrc<ushort>(new ArraySegment<byte>(buffer, 0, need)) != 0)
                {
                    Log.Line("bad CRC in " + Log.Hex(buffer, 0, need) + ", dropping 0x" + buffer[0].ToString("X2"));
                    Consume(1);
                    continue;
                }
                Buffer.BlockCopy(buffer, 0, frame, 0, need);
                Consume(need);
                return need;
            }
            return 0;
        }

        /// <summary>Drops the first byte (used when a partial request has gone stale).</summary>
        public void DropOne()
        {
            if (count > 0)
                Consume(1);
        }

        private void Consume(int n)
        {
            count -= n;
            if (count > 0)
                Buffer.BlockCopy(buffer, n, buffer, 0, count);
        }

        /// <summary>
        /// Length of the request starting at b[0]: &gt; 0 known, 0 more bytes needed to tell, -1 not a request.
        /// </summary>
        public static int RequestLength(byte[] b, int available)
        {
            if (available < 2)
                return 0;
            switch ((MB_cmd)b[1])
            {
                case MB_cmd.READ_COIL_BITS:
                case MB_cmd.READ_INPUT_BITS:
                case MB_cmd.READ_HOLDING_REGS:
                case MB_cmd.READ_INPUT_REGS:
                case MB_cmd.WRITE_SINGLE_COIL:
                case MB_cmd.WRITE_SINGLE_REG:
                    return 8;
                case MB_cmd.WRITE_MULTI_COIL:
                case MB_cmd.WRITE_MULTI_REG:
                    // [id fc addr(2) qty(2) n data(n) crc]
                    return available < 7 ? 0 : 7 + b[6] + 2;
                case MB_cmd.PROGRAM_APP:
                    // [id 42 L data(L) crc]
                    return available < 3 ? 0 : 5 + b[2];
                case MB_cmd.OJ_SUB_CMD:
                    return available < 3 ? 0 : VendorRequestLength(b, available);
                default:
                    return -1;
            }
        }

        private static int VendorRequestLength(byte[] b, int available)
        {
            switch ((OJ_SUB_cmd)b[2])
            {
                // reads [id 43 sub crc]
                case OJ_SUB_cmd.LOG_READ:
                case OJ_SUB_cmd.LOG_READ_EVENT:
                case OJ_SUB_cmd.LOG_READ_VIBRATION:
                case OJ_SUB_cmd.CONFIG_CONTROLLER_READ:
                case OJ_SUB_cmd.CONFIG_MOTOR_READ:
                case OJ_SUB_cmd.CONFIG_LOAD_READ:
                case OJ_SUB_cmd.CONFIG_MOTOR_LIST_GET:
                case OJ_SUB_cmd.CONFIG_LOAD_LIST_GET:
                case OJ_SUB_cmd.CONFIG_GRID_READ:
                case OJ_SUB_cmd.CONFIG_USER_READ:
                // clears / delete-all [id 43 sub crc]
                case OJ_SUB_cmd.LOG_VIBRATION_CLEAR:
                case OJ_SUB_cmd.LOG_EVENT_CLEAR:
                case OJ_SUB_cmd.LOG_EXT_ALARM_CLEAR:
                case OJ_SUB_cmd.LOG_CLEAR:
                case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ALL:
                case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ALL:
                    return 5;
                // ext-alarm chunk [id 43 D2 k crc]
                case OJ_SUB_cmd.LOG_READ_EXT_ALARM:
                    return 6;
                // delete one [id 43 sub vHi vLo crc]
                case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ONE:
                case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ONE:
                    return 7;
                // writes [id 43 sub N data(N) crc]
                case OJ_SUB_cmd.CONFIG_CONTROLLER_WRITE:
                case OJ_SUB_cmd.CONFIG_MOTOR_WRITE:
                case OJ_SUB_cmd.CONFIG_LOAD_WRITE:
                case OJ_SUB_cmd.CONFIG_GRID_WRITE:
                case OJ_SUB_cmd.CONFIG_USER_WRITE:
                    return available < 4 ? 0 : 6 + b[3];
                default:
                    return -1;
            }
        }
    }
}
