/*
 * Decodes an extended alarm log image of up to 7168 bytes and dumps it as hex and decimal. The
 * image holds a 32-byte CRC-protected header, 17 alarm blocks of 416 bytes from offset 32 to 7103,
 * and 12 bytes of scaling factors at 7104. The constructor clones the image and copies the scaling
 * factors out separately; four SFrac16 properties then read and write them three bytes at a time.
 * The header, the count of saved blocks and the block list are re-parsed from the clone on every
 * access.
 */
using LANNERIO.DataTypes;
using LANNERIO.ModBus;
using System;
using System.Linq;
using System.Text;

namespace LANNERIO.MCV
{
    public class LogDataExtAlarm
    {
        //
        // data container
        //
        public byte[] data { get; private set; }
        /// <summary>
        /// This array is separate from data, so the setters below change only the factors and never
        /// the image. The parameterless constructor leaves it null, so it must be assigned before
        /// these properties are used.
        /// </summary>
        public byte[] scalingFactors { get; set; }
        public SFrac16 idc_sat
        {
            get
            { return SFrac16.FromByteArray(scalingFactors, 0, true); }
            set
            {
                // Each factor occupies three bytes: idc_sat 0–2, i_max 3–5, u_dcb_max 6–8 and
                // u_input_max 9–11.
                byte[] bytes = SFrac16.GetBytes(value, true);
                scalingFactors[0] = bytes[0];
                scalingFactors[1] = bytes[1];
                scalingFactors[2] = bytes[2];
            }
        }
        public SFrac16 i_max
        {
            get
            { return SFrac16.FromByteArray(scalingFactors, 3, true); }
            set
            {
                byte[] bytes = SFrac16.GetBytes(value, true);
                scalingFactors[3] = bytes[0];
                scalingFactors[4] = bytes[1];
                scalingFactors[5] = bytes[2];
            }
        }
        public SFrac16 u_dcb_max
        {
            get
            { return SFrac16.FromByteArray(scalingFactors, 6, true); }
            set
            {
                byte[] bytes = SFrac16.GetBytes(value, true);
                scalingFactors[6] = bytes[0];
                scalingFactors[7] = bytes[1];
                scalingFactors[8] = bytes[2];
            }
        }
        public SFrac16 u_input_max
        {
            get
            { return SFrac16.FromByteArray(scalingFactors, 9, true); }
            set
            {
                byte[] bytes = SFrac16.GetBytes(value, true);
                scalingFactors[9] = bytes[0];
                scalingFactors[10] = bytes[1];
                scalingFactors[11] = bytes[2];
            }
        }


        //
        // Constructors
        //
        public LogDataExtAlarm()
        {
            // The default image is 7 × 1024 = 7168 zero bytes; its header fails the CRC check, so
            // reading header throws.
            data = new byte[7 * 1024];
        }
        public LogDataExtAlarm(byte[] data)
        {
            // Verify data
            if (data == null) throw new ArgumentNullException();
            if (data.Length > 7 * 1024) throw new ArgumentException("The log should not be longer than " + (7 * 1024) + " bytes");
            // Copy data
            this.data = (byte[])data.Clone();

            // 7168 − 64 = 7104 is where the factors start. An image shorter than 7104 bytes yields
            // an empty sequence, for which All is true, so it also gets twelve zero bytes.
            if (data.Skip(7 * 1024 - 64).Take(12).All(b => b == 0))
            {
                scalingFactors = new byte[12].Select(b => (byte)0).ToArray();
            }
            else
            {
                scalingFactors = data.Skip(7 * 1024 - 64).Take(12).ToArray();
            }
        }

        //
        // Extracted data
        //
        public ExtAlarmHeader header { get { return new ExtAlarmHeader(data); } }
        public int SavedLogs
        {
            get
            {
                ExtAlarmLogDataBlock[] list = new ExtAlarmLogDataBlock[17];
                for (int i = 0; i < 17; i++)
                {
                    // Block i starts at 32 + 416·i, so block 16 ends at byte 7103, just before the
                    // scaling factors. ArraySegment throws if the image is shorter than that.
                    ArraySegment<byte> block = new ArraySegment<byte>(data, i * 13 * 32 + 32, 416);
                    list[i] = new ExtAlarmLogDataBlock(block.ToArray());
                }
                // A block counts as saved when its alarm ID byte is anything other than 0xFF.
                return list.Where(o => o.alarmID.data != 0xFF).Count();
            }
        }
        public ExtAlarmLogDataBlock[] ExtendedAlarmLogs
        {
            get
            {
                // This takes the first SavedLogs blocks in storage order rather than filtering by
                // alarm ID. SavedLogs itself parses all 17 blocks each time it is evaluated,
                // including in the loop condition.
                ExtAlarmLogDataBlock[] list = new ExtAlarmLogDataBlock[this.SavedLogs];
                for (int i = 0; i < this.SavedLogs; i++)
                {
                    ArraySegment<byte> block = new ArraySegment<byte>(data, i * 13 * 32 + 32, 416);
                    list[i] = new ExtAlarmLogDataBlock(block.ToArray());
                }
                return list;
            }
        }
        //
        // Methods
        //
        public string GetBinary()
        {
            // Create a stream writer class
            System.IO.StringWriter sr = new System.IO.StringWriter();
            string[] hexList = BitConverter.ToString(data).Split('-');

            // Write the general stuff
            sr.WriteLine("LANNERIO Drives Log: MLU Extended Alarm Log Binary data");
            sr.WriteLine("===============================================");
            sr.WriteLine("Log created on         : {0}", DateTime.Now);
            sr.WriteLine();


            // Write the title row
            sr.WriteLine("+------|----------|");
            sr.WriteLine("|  HEX | Integer  |");
            sr.WriteLine("|------+----------|");

            for (int i = 0; i < data.Length; i++)
            {
                sr.Write(" " + hexList[i].PadLeft(4) + " ");
                sr.Write(" " + data[i].ToString().PadLeft(9) + " ");
                sr.WriteLine();
            }
            sr.WriteLine("+-------------------------+");
            sr.WriteLine();
            //
            // Return final string
            //
            return sr.ToString();
        }
    }

    public struct ExtAlarmHeader
    {
        public OJTimeStamp timeStamp;
        public string ccfVariant;
        public ushort ccfVersion;
        public ushort mcfVariant;
        public ushort mcfVersion;
        public ushort fcfVariant;
        public ushort fcfVersion;
        public ushort swVersion;
        public byte nextIndex;
        public byte lastIndex;
        public ExtAlarmHeader(byte[] data)
        {
            // Verify data
            if (data == null) throw new ArgumentNullException();
            if (data.Length > 7 * 1024) throw new ArgumentException("The data should not be longer than " + (7 * 1024) + " bytes");

            byte[] header = new byte[32];
            // The header is a 32-byte copy, so the flag bit cleared below stays set in the
            // caller's array. A zero CRC over all 32 bytes means the last two bytes hold the
            // Modbus CRC of the first 30.
            Array.Copy(data, 0, header, 0, 32);
            if (CRC.Modbus.CalculateCrc<ushort>(header) != 0) throw new ArgumentException("Error while checking data integrity (CRC) of the header");

            bool error_flag = false;
            // Bit 7 of byte 3 marks an RTC error and is masked off before the timestamp is
            // decoded.
            if ((header[3] & 0x80) == 0x80)
            {
                // An error was detected with the RTC
                error_flag = true;
                header[3] &= 0x7F;
            }

            timeStamp = new OJTimeStamp(header.GetUIntArrayFromByte(0, 1, false)[0], error_flag);

            // Bytes 4–5 are swapped and then decoded as text with the system default encoding.
            byte[] variantBytes = new ArraySegment<byte>(header, 4, 2).Reverse().ToArray();
            ccfVariant = Encoding.Default.GetString(variantBytes);


            // Bytes 6–17 hold six 16-bit version and variant fields; bytes 28 and 29 are read as
            // single-byte indices.
            ccfVersion = header.GetUShortFromByte(6, false);
            mcfVariant = header.GetUShortFromByte(8, false);
            mcfVersion = header.GetUShortFromByte(10, false);
            fcfVariant = header.GetUShortFromByte(12, false);
            fcfVersion = header.GetUShortFromByte(14, false);
            swVersion = header.GetUShortFromByte(16, false);
            nextIndex = header[28];
            lastIndex = header[29];
        }
    }
}
