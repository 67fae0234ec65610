/*
 * Decodes a fixed-layout drive log buffer of at least 248 bytes into typed readings, and renders
 * them as semicolon-separated CSV or as a boxed text report. LogData keeps its own copy of the raw
 * bytes plus three values supplied by the caller. Every extracted property re-reads that copy on
 * each access rather than caching a result. Peak readings come back as LogDataType1, alarm slots
 * as LogDataType2, and every duration or timestamp as LogTime_t, a wrapper around TimeSpan. Total
 * operating time is the sum of the ten device-stress minute counters, and the stress percentages
 * are divided by that same sum.
 */
using LANNERIO.DataTypes;
using LANNERIO.DV.Common;
using LANNERIO.ModBus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LANNERIO.MCV
{
    /// <summary>
    /// Byte layout read by the properties: 0–1 fire-mode count, 2–3 ripple count, five 6-byte peak
    /// records at 4, 10, 16, 22 and 28, 28 alarm slots of 6 bytes from 36 to 203, ten 32-bit stress
    /// counters from 204 to 243, then a word at 244 and the CRC word at 246. Together these reach
    /// byte 247, which is why the constructor demands 248 bytes.
    /// </summary>
    public class LogData
    {
        //
        // Data container
        //
        public byte[] data { get; private set; }

        //
        // Additional data
        //
        public float TotalPowerConsumption { get; private set; }
        public ushort OverVoltageCount { get; private set; }
        public Version_t Version { get; private set; }

        //
        // Extracted data
        //
        public ushort FiremodeCount { get { return data.GetUShortArrayFromByte(0, 1, false)[0]; } }
        public ushort RippleCount { get { return data.GetUShortArrayFromByte(2, 1, false)[0]; } }
        /// <summary>
        /// Only the temperature peak is decoded as signed, so readings below zero come out
        /// negative; at 0.01 resolution a raw 2350 gives 23.5 °C.
        /// </summary>
        public LogDataType1 TempMax { get { return new LogDataType1(data, 4, true) { Resulution = 0.01f, Unit = "°C" }; } }
        public LogDataType1 Max_Input_Voltage { get { return new LogDataType1(data, 10, false) { Resulution = 1, Unit = "Vrms" }; } }
        public LogDataType1 IdcMax { get { return new LogDataType1(data, 16, false) { Resulution = 0.001f, Unit = "A" }; } }
        public LogDataType1 U_RippleMax { get { return new LogDataType1(data, 22, false) { Resulution = 1, Unit = "V" }; } }
        public LogDataType1 I_DC_BUSMax { get { return new LogDataType1(data, 28, false) { Resulution = 0.001f, Unit = "A" }; } }
        public LogDataType2[] AlarmLog
        {
            get
            {
                List<LogDataType2> list = new List<LogDataType2>(28);
                // Slot i starts at 36 + 6·i, so the 28 slots fill bytes 36–203 and end exactly
                // where DeviceStress begins.
                for (int i = 0; i < 28; i++)
                    list.Add(new LogDataType2(data, 36 + i * LogDataType2.SizeInBytes, i));
                // Sort orders by timestamp, then by slot index, ascending; reversing puts the most
                // recent alarm first and, among equal timestamps, the higher slot index first.
                list.Sort();
                list.Reverse();
                // Slots whose type byte, duration and timestamp are all zero are dropped, so the
                // result holds anywhere from 0 to 28 entries.
                list.RemoveAll(l => l.Duration.CompareTo(new LogTime_t(0, 0)) == 0 && l.Time.CompareTo(new LogTime_t(0, 0)) == 0 && l.Type.data == 0);
                return list.ToArray();
            }
        }
        /// <summary>
        /// Ten unsigned 32-bit minute counters at 204–243. GetCSV and GetText place indices 1–9 in
        /// a 3×3 grid of load band by temperature band and do not print index 0.
        /// </summary>
        public uint[] DeviceStress { get { return data.GetUIntArrayFromByte(204, 10, false); } }
        /// <summary>
        /// Each counter is expressed as a share of TotalOperationTime, which is the sum of the same
        /// ten counters, so without overflow the ten values add up to 100. For example, counters of
        /// 30 and 570 minutes with the rest zero give 5 and 95.
        /// </summary>
        public float[] DeviceStressPrc
        {
            get
            {
                uint[] stress = DeviceStress;
                float[] result = new float[DeviceStress.Length];
                double totalTime = TotalOperationTime.Time.TotalMinutes;
                // When all counters are zero, 0 × 100 / 0 in double arithmetic would give NaN, so
                // every share is set to 0 instead.
                if (totalTime != 0)
                {
                    for (int i = 0; i < DeviceStress.Length; i++)
                        result[i] = (float)((double)stress[i] * 100.0 / totalTime);
                }
                else
                {
                    for (int i = 0; i < DeviceStress.Length; i++)
                        result[i] = (float)0;
                }
                return result;
            }
        }
        public ushort DummyWord { get { return data.GetUShortArrayFromByte(244, 1, false)[0]; } }
        public LogTime_t TotalOperationTime
        {
            get
            {
                // LogTime_t is a struct, so Add mutates this local in place; the sum must be built
                // in a variable like this for the additions to stick.
                LogTime_t result = new LogTime_t();
                try
                {
                    foreach (uint minutes in DeviceStress)
                        result.Add(minutes);
                }
                catch (OverflowException)
                {
                    // TimeSpan.Add throws OverflowException once the running total passes
                    // TimeSpan.MaxValue (about 10.7 million days). The total is then clamped to
                    // that maximum, and shares computed from it no longer add up to 100.
                    result.Time = TimeSpan.MaxValue;
                }
                return result;
            }
        }
        public ushort CRC { get { return data.GetUShortArrayFromByte(246, 1, false)[0]; } }


        //
        // Constructors
        //
        public LogData()
        {
            // A zeroed 512-byte buffer makes every reading decode as zero and AlarmLog come back
            // empty, because all-zero slots are filtered out.
            data = new byte[512];
            Version = new Version_t();
        }
        public LogData(byte[] data, float TotalPowerConsumption, ushort OverVoltageCount, Version_t version)
        {
            //
            // Verify data
            //
            if (data == null) throw new ArgumentNullException();
            // Longer buffers are accepted, but only bytes 0–247 are ever read. The buffer is
            // cloned, so later changes by the caller do not reach this log.
            if (data.Length < 248) throw new ArgumentException("The log should be " + 248 + " bytes or longer");

            //
            // Copy data
            //
            this.data = (byte[])data.Clone();
            this.TotalPowerConsumption = TotalPowerConsumption;
            this.OverVoltageCount = OverVoltageCount;
            this.Version = version;
        }

        //
        // Methods
        //
        public string GetCSV()
        {

            // Create a stream writer class
            StringWriter sr = new StringWriter();

            // Write the general stuff
            sr.WriteLine("\"LANNERIO Drives Log\";");
            // The creation line carries the export time from DateTime.Now, not a time stored in
            // the log.
            sr.WriteLine("\"Log created on\";{0};", DateTime.Now);
            sr.WriteLine("\"Fire mode count\";{0};", FiremodeCount);
            sr.WriteLine("\"Ripple count\";{0};", RippleCount);
            sr.WriteLine("\"Total operation time\";{0};", TotalOperationTime.ToString());
            // Power consumption comes from the constructor argument, not from the byte buffer, and
            // its unit is written as a separate field.
            sr.WriteLine("\"Total power consumption\";{0};{1}", TotalPowerConsumption, "kWh");
            sr.WriteLine();

            //
            // Write data
            //

            // Title
            sr.WriteLine("\"Name\";\"Value\";\"Unit\";\"Time\";");

            // Each ToString("csv") emits value, quoted unit and time as three fields, matching the
            // Name;Value;Unit;Time header.
            sr.WriteLine("\"Temp max\";{0};", TempMax.ToString("csv"));
            sr.WriteLine("\"Max Input Voltage\";{0};", Max_Input_Voltage.ToString("csv"));
            sr.WriteLine("\"Idc max\";{0};", IdcMax.ToString("csv"));
            sr.WriteLine("\"U ripple max\";{0};", U_RippleMax.ToString("csv"));
            sr.WriteLine("\"I DC BUS max\";{0};", I_DC_BUSMax.ToString("csv"));
            sr.WriteLine();

            //
            // Alarm logs list
            //
            sr.WriteLine("\"Alarm Nr\";\"Type\";\"Duration\";\"Time\";");

            // AlarmLog is rebuilt on every access, so it is read once into a local. The printed
            // number is the position after sorting newest first, not the storage slot.
            LogDataType2[] resulting = AlarmLog;
            for (int i = 0; i < resulting.Length; i++)
                sr.WriteLine("{0};{1};", i, resulting[i].ToString("csv"));
            sr.WriteLine();

            //
            // Device stress chart
            //
            sr.WriteLine("\"Device stress in %\";");
            sr.WriteLine("\"PrcOut \\ Temp\";\"25ºC-50°C\";\"50°C-75°C\";\">75°C\";");
            // Rows run from the highest load band down and columns from the coolest band up: index
            // = 1 + 3 × temperature band + load band, so >80% at 25–50 °C is index 3 and 40–60%
            // above 75 °C is index 7. Each DeviceStressPrc access recomputes all ten shares.
            sr.WriteLine("\">80%\";{0};{1};{2};", DeviceStressPrc[3].ToString("0.00"), DeviceStressPrc[6].ToString("0.00"), DeviceStressPrc[9].ToString("0.00"));
            sr.WriteLine("\"60%-80%\";{0};{1};{2};", DeviceStressPrc[2].ToString("0.00"), DeviceStressPrc[5].ToString("0.00"), DeviceStressPrc[8].ToString("0.00"));
            sr.WriteLine("\"40%-60%\";{0};{1};{2};", DeviceStressPrc[1].ToString("0.00"), DeviceStressPrc[4].ToString("0.00"), DeviceStressPrc[7].ToString("0.00"));
            sr.WriteLine();
            //
            // Return final string
            //
            return sr.ToString();
        }
        public string GetText()
        {
            // Create a stream writer class
            StringWriter sr = new StringWriter();

            // Write the general stuff
            sr.WriteLine("LANNERIO Drives Log");
            sr.WriteLine("===============================================");
            sr.WriteLine("Log created on         : {0}", DateTime.Now);
            sr.WriteLine("Fire mode count        : {0}", FiremodeCount);
            sr.WriteLine("Ripple count           : {0}", RippleCount);
            sr.WriteLine("Total operation time   : {0}", TotalOperationTime);
            sr.WriteLine("Total power consumtion : {0} kWh", TotalPowerConsumption);
            sr.WriteLine();

            sr.WriteLine("+--------------------------------------------------------+");
            sr.WriteLine("| Name         \t    | Value    | Unit   | Time           |");
            sr.WriteLine("|-------------------+----------+--------+----------------|");
            // value_2 keeps at most two decimals, and each cell is left-padded to a fixed width;
            // values longer than the pad width widen the row past the border.
            sr.WriteLine("| Temp max     \t    |    {0}|   {1}|  {2}|",
                TempMax.ToString("value_2").PadLeft(6),
                TempMax.ToString("unit").PadLeft(5),
                TempMax.ToString("time").PadLeft(14));
            sr.WriteLine("| Max Input Voltage |    {0}|   {1}|  {2}|",
                 Max_Input_Voltage.ToString("value_2").PadLeft(6),
                 Max_Input_Voltage.ToString("unit").PadLeft(5),
                 Max_Input_Voltage.ToString("time").PadLeft(14));
            sr.WriteLine("| Idc max      \t    |    {0}|   {1}|  {2}|",
                IdcMax.ToString("value_2").PadLeft(6),
                IdcMax.ToString("unit").PadLeft(5),
                IdcMax.ToString("time").PadLeft(14));
            sr.WriteLine("| U ripple max \t    |    {0}|   {1}|  {2}|",
                U_RippleMax.ToString("value_2").PadLeft(6),
                U_RippleMax.ToString("unit").PadLeft(5),
                U_RippleMax.ToString("time").PadLeft(14));
            sr.WriteLine("| I DC Bus max \t    |    {0}|   {1}|  {2}|",
                I_DC_BUSMax.ToString("value_2").PadLeft(6),
                I_DC_BUSMax.ToString("unit").PadLeft(5),
                I_DC_BUSMax.ToString("time").PadLeft(14));
            sr.WriteLine("+--------------------------------------------------------+");
            sr.WriteLine();


            //
            // Alarm logs list
            //
            sr.WriteLine("+------------------------------------------------------------------------------------------+");
            sr.WriteLine("| Alarm Nr | Type                                               | Duration | Time          |");
            sr.WriteLine("|----------+----------------------------------------------------+----------+---------------|");

            // Same newest-first order as the CSV, and the number shown is the sorted position.
            LogDataType2[] resulting = AlarmLog;
            for (int i = 0; i < resulting.Length; i++)
            {
                sr.Write("| " + i.ToString().PadLeft(9) + "|");
                sr.Write(" " + resulting[i].ToString("type").PadLeft(29) + "|");
                sr.Write(" " + resulting[i].ToString("duration").PadLeft(9) + "|");
                sr.Write(" " + resulting[i].ToString("time").PadLeft(14) + "|");
                sr.WriteLine();
            }
            sr.WriteLine("+------------------------------------------------------------------------------------------+");
            sr.WriteLine();
            
            //
            // Device stress chart
            //
            sr.WriteLine("+---------------------------------------------------+");
            sr.WriteLine("| Device stress in %                                |");
            sr.WriteLine("+---------------------------------------------------+");
            sr.WriteLine("| PrcOut \\ Temp | 25°C-50°C | 50°C-75°C | >75°C     |");
            sr.WriteLine("|---------------+-----------+-----------+-----------|");
            // Same index mapping as the CSV table, with each share formatted to two decimals and
            // padded to ten characters.
            sr.WriteLine("| >80%          | {0}| {1}| {2}|", DeviceStressPrc[3].ToString("0.00").PadLeft(10), DeviceStressPrc[6].ToString("0.00").PadLeft(10), DeviceStressPrc[9].ToString("0.00").PadLeft(10));
            sr.WriteLine("| 60%-80%       | {0}| {1}| {2}|", DeviceStressPrc[2].ToString("0.00").PadLeft(10), DeviceStressPrc[5].ToString("0.00").PadLeft(10), DeviceStressPrc[8].ToString("0.00").PadLeft(10));
            sr.WriteLine("| 40%-60%       | {0}| {1}| {2}|", DeviceStressPrc[1].ToString("0.00").PadLeft(10), DeviceStressPrc[4].ToString("0.00").PadLeft(10), DeviceStressPrc[7].ToString("0.00").PadLeft(10));
            sr.WriteLine("+---------------------------------------------------+");

            //
            // Return final string
            //
            return sr.ToString();
        }
    }

    /// <summary>
    /// One peak record of three 16-bit words: the raw value, followed by the day and the minute at
    /// which it was recorded.
    /// </summary>
    public class LogDataType1
    {
        //
        // Constructor
        //
        public LogDataType1(byte[] data, int offset, bool signed)
        {
            ushort[] words = data.GetUShortArrayFromByte(offset, 3, false);
            Value_raw = words[0];
            Time = new LogTime_t(words[1], words[2]);
            // Resolution and unit default to 1 and empty; LogData overrides them through object
            // initializers after construction.
            Resulution = 1;
            Unit = "";
            Signed = signed;
        }

        //
        // Properties
        //
        public bool Signed { get; set; }
        public ushort Value_raw { get; set; }
        public float Value
        {
            get
            {
                float val;
                // When Signed, the raw word is reinterpreted as two's complement before scaling:
                // raw 65336 becomes −200, which at resolution 0.01 yields −2.
                if (Signed)
                    val = (short)Value_raw;
                else
                    val = Value_raw;
                val = val * Resulution;
                return val;
            }
        }
        public LogTime_t Time { get; set; }
        public string Unit { get; set; }
        public float Resulution { get; set; }

        //
        // Methods
        //
        public string ToString(string m = "value")
        {
            // Unknown mode strings fall back to the plain value, the same as the default "value".
            if (m == "csv")
                return ToString("value") + ";" + "\"" + ToString("unit") + "\"" + ";" + ToString("time");
            else if (m == "value")
                return Value.ToString();
            else if (m == "value_2")
                return Value.ToString("0.##");
            else if (m == "value+unit")
                return ToString("value") + ToString("unit");
            else if (m == "time")
                return Time.ToString();
            else if (m == "unit")
                return Unit;
            return ToString("value");
        }
    }

    /// <summary>
    /// One 6-byte alarm slot: a type byte, a duration byte in minutes, and a day/minute timestamp
    /// in two words.
    /// </summary>
    public class LogDataType2 : IComparable<LogDataType2>
    {
        //
        // Constant
        //
        public const int SizeInBytes = 6;

        //
        // Constructor
        //
        public LogDataType2(byte[] data, int offset, int index)
        {
            ushort[] timeWords = data.GetUShortArrayFromByte(offset + 2, 2, false);
            // Type and duration
            _Type.data = data[offset];
            // Duration is stored as a single byte of minutes, so it tops out at 255 minutes, which
            // prints as "4h,15m".
            Duration = new LogTime_t(0, data[offset + 1]);
            // Time
            Time = new LogTime_t(timeWords[0], timeWords[1]);
            // Index keeps the storage slot so that CompareTo can break ties between equal
            // timestamps.
            Index = index;
        }

        //
        // Private
        //
        private LogAlarmType_t _Type;
        //
        // Properties
        //
        public LogAlarmType_t Type { get { return _Type; } }
        public LogTime_t Duration { get; private set; }
        public LogTime_t Time { get; private set; }
        public int Index { get; private set; }

        //
        // Methods
        //
        public string ToString(string m = "alarm")
        {
            if (m == "csv")
                return "\"" + ToString("alarm") + "\"" + ";" + ToString("duration") + ";" + ToString("time");
            else if (m == "alarm")
                return Type.ToString();
            else if (m == "duration")
                return Duration.ToString("s");
            else if (m == "time")
                return Time.ToString();
            return ToString("alarm");
        }

        //
        // IComparable
        //
        public int CompareTo(LogDataType2 other)
        {
            // Orders by timestamp first and slot index second, so two distinct slots never compare
            // equal and the sort order is fully determined.
            if (Time.CompareTo(other.Time) == 0)
                return Index.CompareTo(other.Index);
            return Time.CompareTo(other.Time);
        }
    }

    public struct LogTime_t : IComparable<LogTime_t>
    {
        public TimeSpan Time;
        public LogTime_t(int day, int min)
        {
            // Minutes above 59 roll over inside TimeSpan: (0, 1500) gives 1 day and 1 hour.
            Time = new TimeSpan(day, 0, min, 0);
        }
        public void Add(uint min)
        {
            // A uint above int.MaxValue cannot be cast to int for the TimeSpan constructor, so it
            // is added in two parts. For example, 3,000,000,000 first adds 2,147,483,648 minutes
            // and then the remaining 852,516,352.
            if (min > int.MaxValue)
            {
                Time = Time.Add(new TimeSpan(0, int.MaxValue, 0));
                Time = Time.Add(new TimeSpan(0, 1, 0));
                min -= int.MaxValue;
                min -= 1;
            }
            Time = Time.Add(new TimeSpan(0, (int)min, 0));
        }

        public override string ToString()
        {
            return ToString("l");
        }
        /// <summary>
        /// Format "s" omits zero days and hours, so 90 minutes gives "1h,30m"; any other format
        /// always shows all three parts, as in "0d,1h,30m". Only the Minutes component is printed,
        /// so seconds never appear.
        /// </summary>
        public string ToString(string format)
        {
            string result = "";
            TimeSpan t = Time;
            if (format == "s")
            {
                if (t.Days > 0)
                    result += t.Days + "d,";
                if (t.Hours > 0)
                    result += t.Hours + "h,";
                result += t.Minutes + "m";
            }
            else
            {
                result += t.Days + "d,";
                result += t.Hours + "h,";
                result += t.Minutes + "m";
            }
            return result;
        }

        //
        // ICompareable
        //
        public int CompareTo(LogTime_t other)
        {
            return Time.CompareTo(other.Time);
        }
    }
}
