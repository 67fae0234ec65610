// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// Command-line arguments: everything the stand-in reports that the tool did not send
// comes from here (or from the defaults below).
using System;
using System.Collections.Generic;
using System.Globalization;
using LANNERIO.MCV;
using LANNERIO.ModBus;

namespace MCVDevice
{
    internal sealed class Options
    {
        public const string Usage =
@"MCVDevice - stand-in for the MCV controller: Modbus RTU on stdin/stdout.
Typical use: socat pty,raw,echo=0,link=/dev/ttyUSB90 EXEC:""mono MCVDevice.exe --version 400 --port /dev/ttyUSB90""

  --version N          AOC software version the stand-in is (map sizes, input AOC_SW_VERSION)  [400]
  --id N               Modbus ID (holding ModbusID), 1..247                                    [54]
  --port PATH          tty whose termios (baud/parity/stop bits) must match the active
                       communication settings before a frame is answered                       [none: answer always]
  --moc-version N      input MOC_SW_VERSION                                                    [400]
  --aoc-boot N         input AOC_BOOT_VERSION                                                  [250]
  --moc-boot N         input MOC_BOOT_VERSION                                                  [250]
  --product N          input AOC_SW_VARIANT (Product_ID, 66 = 'B')                             [66]
  --drive-type N       holding Drive_Type (input DRIVE_TYPE mirrors it); 0 = PM motor          [0]
  --supply-voltage N   input VOLTAGE_IN in V                                                   [230]
  --min-rpm N          holding MinRpm (Hz*100 for an AC open loop drive type)                  [300, Hz: 1000]
  --max-rpm N          holding MaxRpm                                                          [3000, Hz: 5000]
  --ramp-up N          holding RampUpTime, seconds for 0..100 %                                [10]
  --ramp-down N        holding RampDownTime, seconds for 100..0 %                              [10]
  --rated-power N      power in W at MaxRpm (operation model)                                  [1000]
  --alarms a,b,...     state bits raised at start (cleared by coil RESET_ALARM); also a+b or
                       repeated --alarms (socat EXEC splits at ',' and ':' unless escaped \, \:)  [none]
  --clock N            drive clock at start, seconds since 2000-01-01 (local time)             [0 with bit 31 set = RTC not set]
  --run-minutes N      operating time at start (DRIFT_DAYS/DRIFT_MIN)                          [0]
  --energy-wh N        total energy at start (TOTAL_POWER_CONSUMPTION_*)                       [0]
  --pid-password N     password for the product ID write (0x1000 and 8211 must hold it)        [4660]
  --product-id W/ORDER/SERIAL/Y/NAME   product ID at start (week, order no, batch serial,
                       year, name; ':' works too outside socat); the tool's ProductID layout   [all registers 0]
  --baud N             alternate settings: holding BaudRate (9600/19200/38400/115200/57600)
  --parity none|odd|even   alternate settings: holding Parity
  --stop-bits 1|2      alternate settings: holding StopBits
                       (any of --baud/--parity/--stop-bits also sets coil USE_ALTERNATE_COMMUNICATION_SETTINGS)
  --autodetect         set coil AUTO_DETECT_COMMUNICATION (answer on default and alternate settings)
  --firmware-locked    set coil FIRMWARE_LOCKED (entering a bootloader is refused)
  --flash-errors N     the bootloaders answer the first N data lines with BS_FLASH_WRITE_ERROR   [0]
  --id-after-aoc N     Modbus ID the AOC comes up with after it is programmed (the default ID of
                       a production firmware)                                                  [0: it keeps its ID]
  --alarm-at BIT@S     raise state bit BIT S seconds after start (repeatable; logged like --alarms)  [none]
 logs (files as the tool saves them):
  --clf PATH           alarm/operation log (D1) at start: the tool's .clf, >= 246 bytes        [all 0]
  --vlf PATH           event (D3) and vibration (D4) logs: the tool's .vlf, 60 + 32 bytes,
                       both with valid CRCs                                                    [all 0]
  --xlf PATH           extended alarm log (D2): the tool's .xlf, 7104 (+12 scaling) bytes,
                       header and 17 blocks with valid CRCs                                    [empty]
 configs (raw blobs as the tool saves them: variant LE16, version LE16, ..., own CRC):
  --ccf PATH           controller config                                                       [none]
  --gcf PATH           grid config                                                             [none]
  --udf PATH           user data                                                               [none]
  --mcf PATH           motor config, repeatable (at most 40; same variant: the later one)      [none]
  --fcf PATH           fan config, repeatable (at most 36)                                     [none]
  --motor-variant N    holding MotorCfg: the active motor config                               [variant of the first --mcf, else 0]
  --fan-variant N      holding FanConfig: the active fan config                                [variant of the first --fcf, else 0]
 firmware and bootloaders (Modbus ID 248):
  --goc-version N      input GOC_SW_VERSION; 0 = no GOC fitted (GOC jump refused)              [0]
  --goc-boot N         input GOC_BOOT_VERSION                                                  [250]
  --bootloader-product N   input 1 of the AOC/MOC/GOC bootloader (BootloaderProductId)         [54 = DV]
  --hmi                an HMI on the bus: its bootloader answers at ID 248 at 115200 8N1
                       (needs --port to tell it from other traffic at 248)                     [no HMI]
  --hmi-product N      input 1 of the HMI bootloader                                           [244 = DV_HMI35]
  --hmi-boot N         input 0 of the HMI bootloader (its version)                             [100]
  --hmi-version N      input HMI_SOFTWARE_VERSION while an HMI is there                        [100]
  --verbose            log frames and decisions to stderr
  --help               this text (on stderr)";

        public ushort Version = 400;
        public byte Id = 54;
        public string Port;
        public bool Verbose;
        public bool Help;
        public ushort MocVersion = 400;
        public ushort AocBoot = 250;
        public ushort MocBoot = 250;
        public ushort Product = 66;
        public ushort DriveType = 0;
        public ushort SupplyVoltage = 230;
        public ushort? MinRpm;
        public ushort? MaxRpm;
        public ushort RampUp = 10;
        public ushort RampDown = 10;
        public ushort RatedPower = 1000;
        public readonly List<int> Alarms = new List<int>();
        public uint? Clock;
        public uint RunMinutes;
        public double EnergyWh;
        public ushort PidPassword = 4660;
        public ushort[] ProductId;
        public int? BaudIndex;
        public ushort? Parity;
        public ushort? StopBits;
        public bool AutoDetect;
        public bool FirmwareLocked;
        public ushort IdAfterAoc;
        public int FlashErrors;
        /// <summary>--alarm-at: (state bit, seconds after start).</summary>
        public readonly List<KeyValuePair<int, double>> AlarmsAt = new List<KeyValuePair<int, double>>();
        public string ClfFile;
        public string VlfFile;
        public string XlfFile;
        public string CcfFile;
        public string GcfFile;
        public string UdfFile;
        public readonly List<string> McfFiles = new List<string>();
        public readonly List<string> FcfFiles = new List<string>();
        public ushort? MotorVariant;
        public ushort? FanVariant;
        public ushort GocVersion = 0;
        public ushort GocBoot = 250;
        public ushort BootloaderProduct = 54;
        public bool Hmi;
        public ushort HmiProduct = 244;
        public ushort HmiBoot = 100;
        public ushort HmiVersion = 100;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                if (name.Length == 0)
                    continue;   // e.g. a trailing blank inside socat's EXEC:"..."
                string value = null;
                int eq = name.IndexOf('=');
                if (name.StartsWith("--", StringComparison.Ordinal) && eq > 0)
                {
                    value = name.Substring(eq + 1);
                    name = name.Substring(0, eq);
                }
                Func<string> next = () =>
                {
                    if (value != null) return value;
                    if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + name);
                    return args[++i];
                };
                switch (name)
                {
                    case "--version": o.Version = U16(next(), name); break;
                    case "--id":
                        {
                            ushort id = U16(next(), name);
                            if (id < 1 || id > 247) throw new ArgumentException("--id must be 1..247");
                            o.Id = (byte)id;
                            break;
                        }
                    case "--port": o.Port = next(); break;
                    case "--moc-version": o.MocVersion = U16(next(), name); break;
                    case "--aoc-boot": o.AocBoot = U16(next(), name); break;
                    case "--moc-boot": o.MocBoot = U16(next(), name); break;
                    case "--product": o.Product = U16(next(), name); break;
                    case "--drive-type": o.DriveType = U16(next(), name); break;
                    case "--supply-voltage": o.SupplyVoltage = U16(next(), name); break;
                    case "--min-rpm": o.MinRpm = U16(next(), name); break;
                    case "--max-rpm": o.MaxRpm = U16(next(), name); break;
                    case "--ramp-up": o.RampUp = U16(next(), name); break;
                    case "--ramp-down": o.RampDown = U16(next(), name); break;
                    case "--rated-power": o.RatedPower = U16(next(), name); break;
                    case "--alarms":
                        foreach (var part in next().Split(new[] { ',', '+' }, StringSplitOptions.RemoveEmptyEntries))
                            o.Alarms.Add(U16(part.Trim(), name));
                        break;
                    case "--clock":
                        {
                            uint c = U32(next(), name);
                            if ((c & 0x80000000u) != 0) throw new ArgumentException("--clock must be below 2^31");
                            o.Clock = c;
                            break;
                        }
                    case "--run-minutes": o.RunMinutes = U32(next(), name); break;
                    case "--energy-wh": o.EnergyWh = U32(next(), name); break;
                    case "--pid-password": o.PidPassword = U16(next(), name); break;
                    case "--product-id": o.ProductId = ParseProductId(next()); break;
                    case "--baud":
                        {
                            int baud = (int)U32(next(), name);
                            int index = HoldingRegister_t.BaudRateToIndex(baud);
                            if (index < 0) throw new ArgumentException("--baud must be one of " + string.Join("/", HoldingRegister_t.BaudRateList()));
                            o.BaudIndex = index;
                            break;
                        }
                    case "--parity":
                        switch (next().ToLowerInvariant())
                        {
                            case "none": case "n": case "0": o.Parity = 0; break;
                            case "odd": case "o": case "1": o.Parity = 1; break;
                            case "even": case "e": case "2": o.Parity = 2; break;
                            default: throw new ArgumentException("--parity must be none, odd or even");
                        }
                        break;
                    case "--stop-bits":
                        {
                            ushort s = U16(next(), name);
                            if (s != 1 && s != 2) throw new ArgumentException("--stop-bits must be 1 or 2");
                            o.StopBits = s;
                            break;
                        }
                    case "--autodetect": o.AutoDetect = true; break;
                    case "--firmware-locked": o.FirmwareLocked = true; break;
                    case "--id-after-aoc": o.IdAfterAoc = U16(next(), name); break;
                    case "--flash-errors": o.FlashErrors = U16(next(), name); break;
                    case "--alarm-at":
                        {
                            string v = next();
                            int at = v.IndexOf('@');
                            if (at <= 0) throw new ArgumentException("--alarm-at must be BIT@SECONDS");
                            double seconds;
                            if (!double.TryParse(v.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < 0)
                                throw new ArgumentException("--alarm-at: not a number of seconds: " + v.Substring(at + 1));
                            o.AlarmsAt.Add(new KeyValuePair<int, double>(U16(v.Substring(0, at), name), seconds));
                            break;
                        }
                    case "--clf": o.ClfFile = next(); break;
                    case "--vlf": o.VlfFile = next(); break;
                    case "--xlf": o.XlfFile = next(); break;
                    case "--ccf": o.CcfFile = next(); break;
                    case "--gcf": o.GcfFile = next(); break;
                    case "--udf": o.UdfFile = next(); break;
                    case "--mcf": o.McfFiles.Add(next()); break;
                    case "--fcf": o.FcfFiles.Add(next()); break;
                    case "--motor-variant": o.MotorVariant = U16(next(), name); break;
                    case "--fan-variant": o.FanVariant = U16(next(), name); break;
                    case "--goc-version": o.GocVersion = U16(next(), name); break;
                    case "--goc-boot": o.GocBoot = U16(next(), name); break;
                    case "--bootloader-product": o.BootloaderProduct = U16(next(), name); break;
                    case "--hmi": o.Hmi = true; break;
                    case "--hmi-product": o.HmiProduct = U16(next(), name); break;
                    case "--hmi-boot": o.HmiBoot = U16(next(), name); break;
                    case "--hmi-version": o.HmiVersion = U16(next(), name); break;
                    case "--verbose": o.Verbose = true; break;
                    case "--help": case "-h": o.Help = true; break;
                    default: throw new ArgumentException("unknown argument " + args[i]);
                }
            }
            if (o.Hmi && o.Port == null && !o.Help)
                throw new ArgumentException("--hmi needs --port: the HMI bootloader is told apart from other traffic at ID 248 by its 115200 baud");
            return o;
        }

        /// <summary>W/ORDER/SERIAL/Y/NAME (or with ':') -> the 19 registers, built by the tool's own ProductID.</summary>
        private static ushort[] ParseProductId(string text)
        {
            char separator = text.IndexOf('/') >= 0 ? '/' : ':';
            var parts = text.Split(new[] { separator }, 5);
            if (parts.Length != 5)
                throw new ArgumentException("--product-id must be WEEK/ORDER/SERIAL/YEAR/NAME");
            try
            {
                var pid = new ProductID
                {
                    ProductionWeek = (byte)U16(parts[0], "--product-id week"),
                    ProductionOrderNumber = (int)U32(parts[1], "--product-id order"),
                    SerialNumberOfBatch = U16(parts[2], "--product-id serial"),
                    ProductionYear = (byte)U16(parts[3], "--product-id year"),
                    ProductName = parts[4],
                };
                return pid.GetModbusRegisters();
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new ArgumentException("--product-id out of range (week 1..53, year 0..99, order < 10^8, name <= 28 chars)");
            }
        }

        private static ushort U16(string s, string name)
        {
            uint v = U32(s, name);
            if (v > ushort.MaxValue) throw new ArgumentException(name + ": value too large: " + s);
            return (ushort)v;
        }

        private static uint U32(string s, string name)
        {
            uint v;
            bool ok = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)
                : uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v);
            if (!ok) throw new ArgumentException(name + ": not a number: " + s);
            return v;
        }
    }
}
