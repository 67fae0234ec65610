// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// The four log buffers the tool reads with FC 0x43: alarm/operation log (D1), event log (D3),
// vibration log (D4) and extended alarm log (D2), in the byte layouts the tool's parsers
// (LogData, LogDataEvent, LogDataVibration, LogDataExtAlarm, ExtAlarmLogDataBlock) read.
// Filled from the tool's own files at start and kept up to date from the operation model.
using System;
using System.Collections.Generic;
using System.IO;
using LANNERIO.MCV;

namespace MCVDevice
{
    internal sealed class LogStore : IOperationObserver
    {
        // ---- alarm/operation log (D1): 246 bytes + CRC, little endian ----
        public const int AlarmLogSize = 248;
        private const int AlarmLogDataSize = 246;
        private const int FireModeCountAt = 0;
        private const int RippleCountAt = 2;
        private const int TempMaxAt = 4;          // s16, 0.01 degC
        private const int VoltageMaxAt = 10;      // input voltage, V
        private const int CurrentMaxAt = 16;      // I_OUT, mA ("Idc max")
        private const int RippleMaxAt = 22;       // U_RIPPLE_BUS, V
        private const int DcCurrentMaxAt = 28;    // I_DC_BUS, mA
        private const int AlarmEntriesAt = 36;
        private const int AlarmEntryCount = 28;
        private const int AlarmEntrySize = 6;     // type u8, duration min u8, day u16, minute u16
        private const int StressAt = 204;
        private const int StressBins = 10;        // u32 minutes each
        /// <summary>Alarm state bits 0..15; an entry's type is the bit's code in the tool's LogAlarmType_t.</summary>
        public const int AlarmBits = 16;
        /// <summary>State bit -> LogAlarmType_t code of the same alarm; 200 + bit (shown as unknown) where the tool has none.</summary>
        private static readonly byte[] AlarmTypes = { 1, 2, 0, 10, 7, 5, 206, 207, 6, 209, 210, 3, 15, 8, 214, 12 };

        // ---- event log (D3) and vibration log (D4) ----
        public const int EventLogSize = 60;
        private const int EventCount = 7;
        private const int EventSize = 8;
        public const int VibrationLogSize = 32;

        // ---- extended alarm log (D2) ----
        public const int ExtHeaderSize = 32;
        public const int ExtBlockSize = 416;
        public const int ExtBlockCount = 17;
        public const int ExtLogSize = ExtHeaderSize + ExtBlockCount * ExtBlockSize;   // 7104
        public const int ExtChunkSize = ExtBlockSize / 2;                               // 208
        private const int ExtNextIndexAt = 28;
        private const int ExtLastIndexAt = 29;
        private const int ExtSamplesAt = 14;
        private const int ExtSampleCount = 25;
        private const byte ExtEmptyId = 0xFF;

        private readonly Registers regs;
        /// <summary>The config store: the controller config's full-scale values scale the extended alarm samples.</summary>
        public ConfigStore Configs;
        private readonly byte[] alarmLog = new byte[AlarmLogSize];
        private readonly double[] stressSeconds = new double[StressBins];
        /// <summary>Temperature, voltage, current, ripple, DC current at the step before (maxima are recorded while rising).</summary>
        private readonly int[] lastValues = { int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue };
        private readonly byte[] eventLog = new byte[EventLogSize];
        private readonly byte[] vibrationLog = new byte[VibrationLogSize];
        private readonly byte[] extLog = new byte[ExtLogSize];
        /// <summary>Alarms raised and not yet cleared: state bit -> (entry slot, model time raised).</summary>
        private readonly Dictionary<int, KeyValuePair<int, double>> openAlarms = new Dictionary<int, KeyValuePair<int, double>>();

        public LogStore(Registers regs, Options o)
        {
            this.regs = regs;
            if (o.ClfFile != null)
                LoadAlarmLog(o.ClfFile);
            if (o.VlfFile != null)
                LoadEventVibration(o.VlfFile);
            if (o.XlfFile != null)
                LoadExtAlarmLog(o.XlfFile);
            else
                ClearExtAlarmLog(o.Clock ?? 0x80000000u);
        }

        /// <summary>
        /// Called once the config mirrors are in the input registers: an extended alarm log that did
        /// not come from --xlf gets a header that names the configs and the software at start.
        /// </summary>
        public void Begin(Options o)
        {
            if (o.XlfFile == null)
                WriteExtHeader(o.Clock ?? 0x80000000u);
        }

        // =====================================================================
        // start files
        // =====================================================================

        private static byte[] ReadFile(string path, string what)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                if (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException || e is ArgumentException)
                    throw new ArgumentException(what + " " + path + ": " + e.Message);
                throw;
            }
        }

        private void LoadAlarmLog(string path)
        {
            byte[] b = ReadFile(path, "--clf");
            if (b.Length < AlarmLogDataSize)
                throw new ArgumentException("--clf " + path + ": " + b.Length + " bytes, a log has at least " + AlarmLogDataSize);
            Buffer.BlockCopy(b, 0, alarmLog, 0, AlarmLogDataSize);
            for (int i = 0; i < StressBins; i++)
                stressSeconds[i] = GetU32(alarmLog, StressAt + 4 * i) * 60.0;
        }

        private void LoadEventVibration(string path)
        {
            byte[] b = ReadFile(path, "--vlf");
            if (b.Length < EventLogSize + VibrationLogSize)
                throw new ArgumentException("--vlf " + path + ": " + b.Length + " bytes, the file holds " + EventLogSize + " + " + VibrationLogSize);
            if (Reply.Crc(b, 0, EventLogSize) != 0)
                throw new ArgumentException("--vlf " + path + ": bad CRC in the event log (bytes 0..59)");
            if (Reply.Crc(b, EventLogSize, VibrationLogSize) != 0)
                throw new ArgumentException("--vlf " + path + ": bad CRC in the vibration log (bytes 60..91)");
            Buffer.BlockCopy(b, 0, eventLog, 0, EventLogSize);
            Buffer.BlockCopy(b, EventLogSize, vibrationLog, 0, VibrationLogSize);
            eventLog[0] = (byte)(eventLog[0] % EventCount);
            eventLog[1] = (byte)(eventLog[1] % EventCount);
        }

        private void LoadExtAlarmLog(string path)
        {
            byte[] b = ReadFile(path, "--xlf");
            if (b.Length < ExtLogSize)
                throw new ArgumentException("--xlf " + path + ": " + b.Length + " bytes, the log has " + ExtLogSize);
            if (Reply.Crc(b, 0, ExtHeaderSize) != 0)
                throw new ArgumentException("--xlf " + path + ": bad CRC in the header");
            for (int j = 0; j < ExtBlockCount; j++)
                if (Reply.Crc(b, ExtHeaderSize + j * ExtBlockSize, ExtBlockSize) != 0)
                    throw new ArgumentException("--xlf " + path + ": bad CRC in block " + (j + 1));
            Buffer.BlockCopy(b, 0, extLog, 0, ExtLogSize);
            extLog[ExtNextIndexAt] = (byte)(extLog[ExtNextIndexAt] % ExtBlockCount);
            Reply.PutCrc(extLog, 0, ExtHeaderSize - 2);
        }

        // =====================================================================
        // reads and clears (FC 0x43)
        // =====================================================================

        /// <summary>D1: the 248 bytes with the CRC over 0..245.</summary>
        public byte[] AlarmLog()
        {
            var b = (byte[])alarmLog.Clone();
            Reply.PutCrc(b, 0, AlarmLogDataSize);
            return b;
        }

        /// <summary>DF: everything 0 (the CRC is valid when read).</summary>
        public void ClearAlarmLog()
        {
            Array.Clear(alarmLog, 0, alarmLog.Length);
            Array.Clear(stressSeconds, 0, stressSeconds.Length);
            openAlarms.Clear();
        }

        /// <summary>D3: 60 bytes with the CRC at 58.</summary>
        public byte[] EventLog()
        {
            var b = (byte[])eventLog.Clone();
            Reply.PutCrc(b, 0, EventLogSize - 2);
            return b;
        }

        public void ClearEventLog()
        {
            Array.Clear(eventLog, 0, eventLog.Length);
        }

        /// <summary>D4: 32 bytes with the CRC at 30.</summary>
        public byte[] VibrationLog()
        {
            var b = (byte[])vibrationLog.Clone();
            Reply.PutCrc(b, 0, VibrationLogSize - 2);
            return b;
        }

        public void ClearVibrationLog()
        {
            Array.Clear(vibrationLog, 0, vibrationLog.Length);
        }

        /// <summary>
        /// D2 chunk k: 0 = the 32-byte header; 1..17 = first half of block k; 0x41..0x51 = second half
        /// of block k - 0x40. Null for any other k.
        /// </summary>
        public byte[] ExtAlarmChunk(byte k)
        {
            if (k == 0)
            {
                var h = new byte[ExtHeaderSize];
                Buffer.BlockCopy(extLog, 0, h, 0, ExtHeaderSize);
                return h;
            }
            int block = k & 0x3F;
            int half = (k & 0x40) != 0 ? 1 : 0;
            if ((k & 0x80) != 0 || block < 1 || block > ExtBlockCount)
                return null;
            var c = new byte[ExtChunkSize];
            Buffer.BlockCopy(extLog, ExtHeaderSize + (block - 1) * ExtBlockSize + half * ExtChunkSize, c, 0, ExtChunkSize);
            return c;
        }

        /// <summary>DE: every block empty (alarm ID 0xFF, erased, valid CRC), header indices 0.</summary>
        public void ClearExtAlarmLog(uint clock)
        {
            for (int j = 0; j < ExtBlockCount; j++)
            {
                int at = ExtHeaderSize + j * ExtBlockSize;
                for (int i = 0; i < ExtBlockSize - 2; i++)
                    extLog[at + i] = 0xFF;
                extLog[at + 4] = ExtEmptyId;
                Reply.PutCrc(extLog, at, ExtBlockSize - 2);
            }
            extLog[ExtNextIndexAt] = 0;
            extLog[ExtLastIndexAt] = 0;
            WriteExtHeader(clock);
        }

        // =====================================================================
        // event log entries
        // =====================================================================

        /// <summary>Adds an event (power up, firmware changed) in the ring of 7.</summary>
        public void AddEvent(uint clock, ushort aocVersion, ushort mocVersion)
        {
            int slot = eventLog[1] % EventCount;
            int at = 2 + slot * EventSize;
            PutU32(eventLog, at, clock);
            PutU16(eventLog, at + 4, aocVersion);
            PutU16(eventLog, at + 6, mocVersion);
            eventLog[0] = (byte)slot;
            eventLog[1] = (byte)((slot + 1) % EventCount);
            Log.Line("event log: entry " + slot + " time 0x" + clock.ToString("X8") + " AOC " + aocVersion + " MOC " + mocVersion);
        }

        // =====================================================================
        // operation model -> alarm log, extended alarm log
        // =====================================================================

        public void OnStep(double seconds, OperationState s)
        {
            uint minutes = s.RunMinutes;
            UpdateMax(0, TempMaxAt, s.Temperature, true, minutes);
            UpdateMax(1, VoltageMaxAt, s.SupplyVoltage, false, minutes);
            UpdateMax(2, CurrentMaxAt, s.Current, false, minutes);
            UpdateMax(3, RippleMaxAt, s.Ripple, false, minutes);
            UpdateMax(4, DcCurrentMaxAt, s.DcCurrent, false, minutes);
            if (s.Running)
            {
                int bin = StressBin(s.PrcOut, s.Temperature);
                stressSeconds[bin] += seconds;
                PutU32(alarmLog, StressAt + 4 * bin, (uint)Math.Min(stressSeconds[bin] / 60, uint.MaxValue));
            }
        }

        /// <summary>
        /// Device stress bins as the tool's LogData.GetCSV/GetText reads them: 0 = PRC_OUT below 40 %;
        /// 1..3 = 40-60 / 60-80 / above 80 % at up to 50 degC, 4..6 the same at 50-75 degC, 7..9 above 75 degC.
        /// </summary>
        private static int StressBin(ushort prcOut, short temperature)
        {
            if (prcOut < 4000)
                return 0;
            int load = prcOut < 6000 ? 0 : prcOut < 8000 ? 1 : 2;
            int heat = temperature < 5000 ? 0 : temperature < 7500 ? 1 : 2;
            return 1 + heat * 3 + load;
        }

        /// <summary>
        /// A maximum is recorded (value and operating time) when a value rises above the stored one.
        /// Rising: higher than at the step before (the first step after start counts as rising), so
        /// values that stay where they are do not fill a cleared log again.
        /// </summary>
        private void UpdateMax(int index, int at, int value, bool signed, uint runMinutes)
        {
            int previous = lastValues[index];
            lastValues[index] = value;
            if (value <= previous)
                return;
            ushort raw = GetU16(alarmLog, at);
            int stored = signed ? (short)raw : raw;
            bool empty = raw == 0 && GetU16(alarmLog, at + 2) == 0 && GetU16(alarmLog, at + 4) == 0;
            if (value > stored || (empty && value != 0))
            {
                PutU16(alarmLog, at, (ushort)value);
                PutU16(alarmLog, at + 2, (ushort)Math.Min(runMinutes / 1440, ushort.MaxValue));
                PutU16(alarmLog, at + 4, (ushort)(runMinutes % 1440));
            }
        }

        public void OnAlarmRaised(int bit, OperationState s)
        {
            if (bit < 0 || bit >= AlarmBits)
                return;
            int slot = FreeAlarmSlot();
            int at = AlarmEntriesAt + slot * AlarmEntrySize;
            alarmLog[at] = AlarmTypes[bit];
            alarmLog[at + 1] = 0;
            PutU16(alarmLog, at + 2, (ushort)Math.Min(s.RunMinutes / 1440, ushort.MaxValue));
            PutU16(alarmLog, at + 4, (ushort)(s.RunMinutes % 1440));
            openAlarms[bit] = new KeyValuePair<int, double>(slot, s.Time);
            if (bit == (int)StateBits.V_Ripple)
                PutU16(alarmLog, RippleCountAt, (ushort)Math.Min(GetU16(alarmLog, RippleCountAt) + 1, ushort.MaxValue));
            Log.Line("alarm log: state bit " + bit + " raised, entry " + slot + " at " + s.RunMinutes + " operating minutes");
            RecordExtAlarm(bit, s);
        }

        public void OnAlarmCleared(int bit, OperationState s)
        {
            KeyValuePair<int, double> open;
            if (!openAlarms.TryGetValue(bit, out open))
                return;
            openAlarms.Remove(bit);
            int at = AlarmEntriesAt + open.Key * AlarmEntrySize;
            if (alarmLog[at] != AlarmTypes[bit])
                return;   // the entry was overwritten meanwhile
            double minutes = Math.Max(0, s.Time - open.Value) / 60;
            alarmLog[at + 1] = (byte)Math.Min(255, Math.Floor(minutes));
            Log.Line("alarm log: state bit " + bit + " cleared after " + minutes.ToString("0.00") + " min");
        }

        public void OnFireMode(OperationState s)
        {
            PutU16(alarmLog, FireModeCountAt, (ushort)Math.Min(GetU16(alarmLog, FireModeCountAt) + 1, ushort.MaxValue));
        }

        /// <summary>The first empty entry (all 0), else the oldest one (lowest day/minute).</summary>
        private int FreeAlarmSlot()
        {
            int oldest = 0;
            long oldestTime = long.MaxValue;
            for (int i = 0; i < AlarmEntryCount; i++)
            {
                int at = AlarmEntriesAt + i * AlarmEntrySize;
                bool empty = true;
                for (int k = 0; k < AlarmEntrySize; k++)
                    empty &= alarmLog[at + k] == 0;
                if (empty && !IsOpen(i))
                    return i;
                long time = GetU16(alarmLog, at + 2) * 1440L + GetU16(alarmLog, at + 4);
                if (time < oldestTime)
                {
                    oldestTime = time;
                    oldest = i;
                }
            }
            return oldest;
        }

        private bool IsOpen(int slot)
        {
            foreach (var open in openAlarms.Values)
                if (open.Key == slot)
                    return true;
            return false;
        }

        /// <summary>A new extended alarm block in the ring of 17 (at the header's next index).</summary>
        private void RecordExtAlarm(int bit, OperationState s)
        {
            int slot = extLog[ExtNextIndexAt] % ExtBlockCount;
            int at = ExtHeaderSize + slot * ExtBlockSize;
            var b = new byte[ExtBlockSize];

            // time: big endian as ExtAlarmLogDataBlock decodes it; bit 31 (bit 7 of byte 0) = RTC not set
            b[0] = (byte)(s.Clock >> 24);
            b[1] = (byte)(s.Clock >> 16);
            b[2] = (byte)(s.Clock >> 8);
            b[3] = (byte)s.Clock;
            b[4] = AlarmTypes[bit];
            b[5] = (byte)(s.Running ? 1 : 0);
            PutS16BE(b, 6, s.Temperature);
            PutS16BE(b, 8, Math.Min((int)s.Rpm, short.MaxValue));

            // 8 waveforms x 25 samples, each over one period, as Q15 fractions of the controller
            // config's full-scale values (idc_sat at 4, i_max at 7, u_dcb_max at 10, u_input_max at 13)
            double iMax = FullScale(7), idcSat = FullScale(4), udcbMax = FullScale(10), uInputMax = FullScale(13);
            for (int n = 0; n < ExtSampleCount; n++)
            {
                double angle = 2 * Math.PI * n / ExtSampleCount;
                for (int phase = 0; phase < 3; phase++)
                {
                    double shift = phase * 2 * Math.PI / 3;
                    PutSample(b, phase, n, s.Current / 1000.0 / iMax * Math.Sin(angle - shift));            // phase A, B, C currents
                    PutSample(b, 5 + phase, n, s.SupplyVoltage / uInputMax * Math.Sin(angle - shift));  // L1, L2, L3 voltages
                }
                PutSample(b, 3, n, s.DcCurrent / 1000.0 / idcSat);    // DC link current
                PutSample(b, 4, n, s.DcVoltage / udcbMax);            // DC link voltage
            }
            Reply.PutCrc(b, 0, ExtBlockSize - 2);
            Buffer.BlockCopy(b, 0, extLog, at, ExtBlockSize);

            extLog[ExtLastIndexAt] = (byte)slot;
            extLog[ExtNextIndexAt] = (byte)((slot + 1) % ExtBlockCount);
            WriteExtHeader(s.Clock);
            Log.Line("extended alarm log: state bit " + bit + " in block " + (slot + 1));
        }

        private static void PutSample(byte[] b, int wave, int n, double fraction)
        {
            PutS16BE(b, ExtSamplesAt + wave * 2 * ExtSampleCount + 2 * n, (int)Math.Round(fraction * 32767));
        }

        /// <summary>A full-scale value of the stored controller config as the tool reads it (SFrac16 LE); 1 when there is none.</summary>
        private double FullScale(int at)
        {
            byte[] ccf = Configs == null ? null : Configs.Read(ConfigKind.Controller);
            if (ccf == null || ccf.Length < at + 3)
                return 1;
            double value = (float)LANNERIO.DataTypes.SFrac16.FromByteArray(ccf, at, false);
            return value > 0 ? value : 1;
        }

        /// <summary>
        /// Header: time (LE, bit 31 = RTC not set), the configs and AOC version the input registers
        /// report now (controller variant as ExtAlarmHeader reads it: LE16 at 4, shown high byte first),
        /// next/last index at 28/29, CRC over the 32 bytes.
        /// </summary>
        private void WriteExtHeader(uint clock)
        {
            PutU32(extLog, 0, clock);
            PutU16(extLog, 4, regs.In(InputRegister.CONTROLLER_CONFIG_VARIANT));
            PutU16(extLog, 6, regs.In(InputRegister.CONTROLLER_CONFIG_VERSION));
            PutU16(extLog, 8, regs.In(InputRegister.MOTOR_CONFIG_VARIANT));
            PutU16(extLog, 10, regs.In(InputRegister.MOTOR_CONFIG_VERSION));
            PutU16(extLog, 12, regs.In(InputRegister.FAN_CONFIG_VARIANT));
            PutU16(extLog, 14, regs.In(InputRegister.FAN_CONFIG_VERSION));
            PutU16(extLog, 16, regs.In(InputRegister.AOC_SW_VERSION));
            for (int i = 18; i < ExtNextIndexAt; i++)
                extLog[i] = 0;
            Reply.PutCrc(extLog, 0, ExtHeaderSize - 2);
        }

        // =====================================================================
        // byte helpers (little endian unless named BE)
        // =====================================================================

        private static ushort GetU16(byte[] b, int at) { return (ushort)(b[at] | (b[at + 1] << 8)); }

        private static uint GetU32(byte[] b, int at) { return (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24)); }

        private static void PutU16(byte[] b, int at, ushort v)
        {
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
        }

        private static void PutU32(byte[] b, int at, uint v)
        {
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
            b[at + 2] = (byte)(v >> 16);
            b[at + 3] = (byte)(v >> 24);
        }

        private static void PutS16BE(byte[] b, int at, int v)
        {
            short s = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, v));
            b[at] = (byte)(s >> 8);
            b[at + 1] = (byte)s;
        }
    }
}
