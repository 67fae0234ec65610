// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// Communication settings: which line settings (baud, parity, stop bits) the stand-in
// answers on, and the termios probe of the pty the tool opened (--port), so that a frame
// sent with other settings than the device's goes unanswered as on a real line.
using System;
using System.Runtime.InteropServices;
using LANNERIO.DV.Common;
using LANNERIO.MCV;

namespace MCVDevice
{
    internal struct LineSettings
    {
        public int Baud;
        /// <summary>0 none, 1 odd, 2 even (as holding Parity).</summary>
        public int Parity;
        public int StopBits;

        public LineSettings(int baud, int parity, int stopBits)
        {
            Baud = baud;
            Parity = parity;
            StopBits = stopBits;
        }

        public bool Equals(LineSettings o) { return Baud == o.Baud && Parity == o.Parity && StopBits == o.StopBits; }

        public override string ToString()
        {
            return Baud + " " + "NOE"[Parity < 0 || Parity > 2 ? 0 : Parity] + StopBits;
        }
    }

    /// <summary>
    /// The settings the device is active on. Default: 38400 8N1. Coil USE_ALTERNATE_COMMUNICATION_SETTINGS:
    /// holding BaudRate (index into HoldingRegister_t.BaudRateList), Parity, StopBits instead.
    /// Coil AUTO_DETECT_COMMUNICATION: both. From 2.50 on (BACnet), USE_ALTERNATE plus BACNET_ENABLE means the
    /// line speaks BACnet (no Modbus there) and BACNET_AUTODETECT_ENABLE keeps Modbus on the default settings.
    /// The settings are taken over (latched) at start and when coil AUTO_DETECT_COMMUNICATION is written,
    /// after the reply to that write; writing the registers or the other coils alone changes nothing until then.
    /// Why that coil: MCV.SetDeviceComunication writes ModbusID, BaudRate, Parity, StopBits, the
    /// USE_ALTERNATE coil, (BACnet coils,) and AUTO_DETECT last, expecting replies on the old line settings
    /// up to that last write (a timeout there is tolerated only when its value changes).
    /// </summary>
    internal sealed class CommSettings
    {
        public static readonly LineSettings Default = new LineSettings(38400, 0, 1);

        private readonly Registers regs;
        private bool onDefault;
        private bool onAlternate;
        private LineSettings alternate;

        public CommSettings(Registers regs)
        {
            this.regs = regs;
            Latch();
        }

        /// <summary>Whether writing this coil makes the device take over its communication settings.</summary>
        public static bool TriggersLatch(int coil)
        {
            return coil == (int)CoilBits.AUTO_DETECT_COMMUNICATION;
        }

        public void Latch()
        {
            int[] bauds = HoldingRegister_t.BaudRateList();
            int index = regs.Hold(HoldingRegister.BaudRate);
            alternate = new LineSettings(index < bauds.Length ? bauds[index] : 0,
                                         regs.Hold(HoldingRegister.Parity),
                                         regs.Hold(HoldingRegister.StopBits) == 2 ? 2 : 1);

            bool hasBacnet = MCV.HasBACnet(regs.Version);
            bool useAlternate = regs.Coil(CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS);
            bool bacnet = hasBacnet && useAlternate && regs.Coil(CoilBits.BACNET_ENABLE);
            bool autodetect = regs.Coil(CoilBits.AUTO_DETECT_COMMUNICATION);
            bool bacnetAutodetect = hasBacnet && regs.Coil(CoilBits.BACNET_AUTODETECT_ENABLE);

            onDefault = !useAlternate || autodetect || bacnetAutodetect;
            onAlternate = (useAlternate && !bacnet) || autodetect;
            Log.Line("communication settings: " + Describe());
        }

        public bool Accepts(LineSettings line)
        {
            return (onDefault && line.Equals(Default)) || (onAlternate && line.Equals(alternate));
        }

        public string Describe()
        {
            string s = "";
            if (onDefault) s += "default " + Default;
            if (onAlternate) s += (s.Length > 0 ? " + " : "") + "alternate " + alternate;
            return s.Length > 0 ? s : "no Modbus (BACnet)";
        }
    }

    /// <summary>
    /// Reads the current termios of a tty (the pty link the tool opened) through libc:
    /// open O_RDONLY|O_NOCTTY|O_NONBLOCK, tcgetattr, cfgetispeed, c_cflag PARENB/PARODD/CSTOPB.
    /// glibc struct termios on x86_64 and aarch64: c_iflag, c_oflag, c_cflag, c_lflag (uint32 each),
    /// c_line (byte), c_cc[32], c_ispeed, c_ospeed (uint32) = 60 bytes; c_cflag at offset 8.
    /// Parity on a pty: the Linux pty driver drops PARENB (it keeps PARODD, CSTOPB, CMSPAR and the speed).
    /// So: PARENB set (a real tty) -> PARODD ? odd : even; else CMSPAR set (the marker an LD_PRELOAD shim
    /// may leave for a parity request on a pty) -> PARODD ? odd : even; else PARODD alone -> odd (Mono
    /// clears PARODD for None and Even); else none. Without such a marker, even parity reads as none.
    /// </summary>
    internal sealed class TtyProbe : IDisposable
    {
        private const int O_RDONLY = 0x0;
        private const int O_NOCTTY = 0x100;      // 0400
        private const int O_NONBLOCK = 0x800;    // 04000
        private const uint PARENB = 0x100;       // 0400
        private const uint PARODD = 0x200;       // 01000
        private const uint CSTOPB = 0x40;        // 0100
        private const uint CMSPAR = 0x40000000;  // 010000000000
        private const int CflagOffset = 8;

        [DllImport("libc", SetLastError = true)]
        private static extern int open(IntPtr path, int flags);
        [DllImport("libc")]
        private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, [Out] byte[] termios);
        [DllImport("libc")]
        private static extern uint cfgetispeed([In] byte[] termios);
        [DllImport("libc")]
        private static extern uint cfgetospeed([In] byte[] termios);

        private readonly string path;
        private readonly IntPtr pathPtr;
        private readonly byte[] termios = new byte[128];   // larger than the 60 bytes glibc needs

        public TtyProbe(string path)
        {
            this.path = path;
            pathPtr = Marshal.StringToHGlobalAnsi(path);
        }

        public bool TryRead(out LineSettings line)
        {
            line = default(LineSettings);
            int fd = open(pathPtr, O_RDONLY | O_NOCTTY | O_NONBLOCK);
            if (fd < 0)
            {
                Log.Line("cannot open " + path + ": errno " + Marshal.GetLastWin32Error());
                return false;
            }
            try
            {
                if (tcgetattr(fd, termios) != 0)
                {
                    Log.Line("tcgetattr " + path + ": errno " + Marshal.GetLastWin32Error());
                    return false;
                }
            }
            finally
            {
                close(fd);
            }
            uint cflag = BitConverter.ToUInt32(termios, CflagOffset);
            uint speed = cfgetispeed(termios);
            if (speed == 0)
                speed = cfgetospeed(termios);   // B0 input speed means "same as output"
            line.Baud = SpeedToBaud(speed);
            bool odd = (cflag & PARODD) != 0;
            if ((cflag & (PARENB | CMSPAR)) != 0)
                line.Parity = odd ? 1 : 2;
            else
                line.Parity = odd ? 1 : 0;
            line.StopBits = (cflag & CSTOPB) != 0 ? 2 : 1;
            return true;
        }

        /// <summary>glibc speed_t codes (B9600 = 015 ...); a plain number is taken as the baud rate itself.</summary>
        private static int SpeedToBaud(uint speed)
        {
            switch (speed)
            {
                case 0x0: return 0;
                case 0x1: return 50;
                case 0x2: return 75;
                case 0x3: return 110;
                case 0x4: return 134;
                case 0x5: return 150;
                case 0x6: return 200;
                case 0x7: return 300;
                case 0x8: return 600;
                case 0x9: return 1200;
                case 0xA: return 1800;
                case 0xB: return 2400;
                case 0xC: return 4800;
                case 0xD: return 9600;
                case 0xE: return 19200;
                case 0xF: return 38400;
                case 0x1001: return 57600;
                case 0x1002: return 115200;
                case 0x1003: return 230400;
                case 0x1004: return 460800;
                case 0x1005: return 500000;
                case 0x1006: return 576000;
                case 0x1007: return 921600;
                default: return (int)speed;
            }
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(pathPtr);
        }
    }
}
