/*
 * Decodes a CRC-checked vibration log into five level/duration records and dumps its raw bytes as
 * hex and decimal. The constructor validates the trailing Modbus CRC and clones the buffer, and
 * levels re-parses that clone on every access.
 */
using LANNERIO.ModBus;
using System;

namespace LANNERIO.MCV
{
    public class LogDataVibration
    {
        // Data container
        public byte[] data { get; private set; }

        //
        // Constructors
        //
        public LogDataVibration()
        {
            // The default buffer is 32 zero bytes: the five 6-byte records take 30 bytes, followed
            // by two more.
            data = new byte[32];
        }
        public LogDataVibration(byte[] data)
        {
            // Verify data
            if (data == null) throw new ArgumentNullException();
            if (data.Length > 246) throw new ArgumentException("The log should not be longer than " + 246 + " bytes");
            // As with the event log, the CRC over the whole buffer, including its check word, must
            // be zero. No minimum length is enforced, and levels reads bytes 0–29.
            if (CRC.Modbus.CalculateCrc<ushort>(data) != 0) throw new ArgumentException("Error while checking data integrity (CRC) of the log");
            // Copy data
            this.data = (byte[])data.Clone();
        }

        //
        // Extracted data
        //
        public VibrationLog[] levels
        {
            get
            {
                VibrationLog[] result = new VibrationLog[5];
                for (int i = 0; i < 5; i++)
                {
                    byte[] entry = new byte[6];
                    // Record i occupies bytes 6·i to 6·i + 5: a 16-bit level followed by a 32-bit
                    // duration, so the five records span bytes 0–29.
                    Array.Copy(data, i * 6, entry, 0, 6);
                    ushort Level = entry.GetUShortFromByte(0, false);
                    uint Duration = entry.GetUIntArrayFromByte(2, 1, false)[0];
                    result[i] = new VibrationLog(Level, Duration);
                }
                return result;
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
            sr.WriteLine("LANNERIO Drives Log: MLU Vibration Log Binary data");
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

    /// <summary>
    /// A level and its duration exactly as read from the log, with no scaling applied.
    /// </summary>
    public struct VibrationLog
    {
        public ushort Level;
        public uint Duration;
        public VibrationLog(ushort Level, uint Duration)
        {
            this.Level = Level;
            this.Duration = Duration;
        }
    }
}
