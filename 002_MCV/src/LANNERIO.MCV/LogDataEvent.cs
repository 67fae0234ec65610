/*
 * Decodes a Modbus-CRC-protected event log of seven 8-byte entries and renders it as CSV, as a
 * boxed text table or as a hex/decimal byte dump. The constructor validates and clones the buffer,
 * and the events property re-parses that copy on every access. Each entry becomes a timestamp
 * carrying an RTC error flag plus two 16-bit values. Byte 0 holds the current update index, byte 1
 * the next update index, the entries fill bytes 2–57, and the CRC word sits at 58.
 */
using LANNERIO.DataTypes;
using LANNERIO.ModBus;
using System;

namespace LANNERIO.MCV
{
    public class LogDataEvent
    {
        //
        // data container
        //
        public byte[] data { get; private set; }

        //
        // Constructors
        //
        public LogDataEvent()
        {
            // The parameterless constructor gives a zeroed 64-byte buffer and skips the CRC check.
            data = new byte[64];
        }
        public LogDataEvent(byte[] data)
        {
            // Verify data
            if (data == null) throw new ArgumentNullException();
            if (data.Length > 246) throw new ArgumentException("The log should not be longer than " + 246 + " bytes");
            // The buffer must end with its own Modbus CRC: running the CRC over the data plus its
            // appended check word gives zero, so any altered byte raises here. Only an upper
            // length bound is set, while events and Crc read up to byte 59.
            if (CRC.Modbus.CalculateCrc<ushort>(data) != 0) throw new ArgumentException("Error while checking data integrity of the log");
            // Copy data
            this.data = (byte[])data.Clone();
        }

        //
        // Extracted data
        //
        public byte CurrentUpdateIndex { get { return data[0]; } }
        /// <summary>
        /// Stored as a single byte and widened to ushort, so it ranges from 0 to 255.
        /// </summary>
        public ushort NextUpdateIndex { get { return data[1]; } }
        public EventLog[] events
        {
            get
            {
                EventLog[] result = new EventLog[7];
                for (int i = 0; i < 7; i++)
                {
                    // Each entry is copied into its own array, so clearing the flag bit below
                    // leaves the stored log unchanged.
                    byte[] entry = new byte[8];
                    Array.Copy(data, i * 8 + 2, entry, 0, 8);
                    bool error_flag = false;
                    // Bit 7 of byte 3 marks an RTC error; it is masked off before the 32-bit
                    // timestamp is decoded and passed along as a separate flag.
                    if((entry[3] & 0x80) == 0x80)
                    {
                        // An error was detected with the RTC
                        error_flag = true;
                        entry[3] &= 0x7F;
                    }
                    OJTimeStamp time = new OJTimeStamp(entry.GetUIntArrayFromByte(0, 1, false)[0], error_flag);
                    // Bytes 4–5 of the entry hold the AOC value and bytes 6–7 the MOC value.
                    ushort AOC = entry.GetUShortFromByte(4, false);
                    ushort MOC = entry.GetUShortFromByte(6, false);
                    result[i] = new EventLog(time, AOC, MOC);
                }
                return result;
            }
        }
        public ushort Crc { get { return data.GetUShortArrayFromByte(58, 1, false)[0]; } }

        //
        // Methods
        //
        public string GetCSV()
        {
            // Create a stream writer class
            System.IO.StringWriter sr = new System.IO.StringWriter();

            // Write the general stuff
            sr.WriteLine("\"LANNERIO Drives Log\";");
            sr.WriteLine("\"Log created on\";{0};", DateTime.Now);
            sr.WriteLine("\"Current update index\";{0};", CurrentUpdateIndex);
            sr.WriteLine("\"Next update index\";{0};", NextUpdateIndex);
            sr.WriteLine("\"CRC\";{0};", Crc);
            sr.WriteLine();
            sr.WriteLine();
            // Write the title row
            sr.WriteLine("\"Event Nr\";\"Time\";\"AOC SW\";\"MOC SW\";");

            // All seven entries are printed in storage order, numbered 0–6, including entries that
            // are all zero.
            EventLog[] el = events;
            for (int i = 0; i < el.Length; i++)
                sr.WriteLine("{0};{1};", i, el[i].ToString("csv"));

            sr.WriteLine();

            //
            // Return final string
            //
            return sr.ToString();
        }
        public string GetText()
        {
            // Create a stream writer class
            System.IO.StringWriter sr = new System.IO.StringWriter();

            // Write the general stuff
            sr.WriteLine("LANNERIO Drives Log");
            sr.WriteLine("===============================================");
            sr.WriteLine("Log created on         : {0}", DateTime.Now);
            sr.WriteLine("Current update index   : {0}", CurrentUpdateIndex);
            sr.WriteLine("Next update index      : {0}", NextUpdateIndex);
            sr.WriteLine("CRC" + "\t\t\t\t\t" + " : {0}", Crc);
            sr.WriteLine();


            // Write the title row
            sr.WriteLine("+------------------------------------------------------+");
            sr.WriteLine("| Time | AOC SW                | MOC SW                |");
            sr.WriteLine("|------+-----------------------+-----------------------|");

            EventLog[] el = events;
            for (int i = 0; i < el.Length; i++)
            {
                // Each row prints the entry number, timestamp, AOC and MOC at fixed pad widths.
                sr.Write("| " + i.ToString().PadLeft(9) + "|");
                sr.Write(" " + el[i].Time.ToString().PadLeft(29) + "|");
                sr.Write(" " + el[i].AOCSW.ToString().PadLeft(9) + "|");
                sr.Write(" " + el[i].MOCSW.ToString().PadLeft(14) + "|");
                sr.WriteLine();
            }
            sr.WriteLine("+------------------------------------------------------------------------------------------+");
            sr.WriteLine();
            //
            // Return final string
            //
            return sr.ToString();
        }
        public string GetBinary()
        {
            // Create a stream writer class
            System.IO.StringWriter sr = new System.IO.StringWriter();
            // BitConverter.ToString yields "AA-BB-…", so splitting on '-' gives one two-character
            // hex string per byte, aligned index for index with data.
            string[] hexList = BitConverter.ToString(data).Split('-');

            // Write the general stuff
            sr.WriteLine("LANNERIO Drives Log: MLU Event Log Binary data");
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

    public struct EventLog
    {
        public OJTimeStamp Time;
        public ushort AOCSW;
        public ushort MOCSW;
        public EventLog(OJTimeStamp time, ushort AOCSW, ushort MOCSW)
        {
            Time = time;
            this.AOCSW = AOCSW;
            this.MOCSW = MOCSW;
        }
        public override string ToString()
        {
            return ToString("l");
        }
        /// <summary>
        /// "l" joins the three values with no separator, "csv" quotes the timestamp and separates
        /// the fields with semicolons, and any other format returns a fixed message instead of
        /// throwing.
        /// </summary>
        public string ToString(string format)
        {
            string result = "";
            OJTimeStamp t = Time;
            if (format == "l")
            {
                result += t.ToString();
                result += AOCSW.ToString();
                result += MOCSW.ToString();
            }
            else if (format == "csv")
            {
                return "\"" + t.ToString() + "\";" + AOCSW.ToString() + ";" + MOCSW.ToString();
            }
            else return "Unrecognized format";
            return result;
        }
    }
}
