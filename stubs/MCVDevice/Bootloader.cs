// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// The bootloaders at Modbus ID 248: entering one (coil JUMP_TO_BOOTLOADER with the hardware
// location 0x1003 and the password 0x1000 of the target, refused while FIRMWARE_LOCKED is set),
// FC 04 input 0/1 = bootloader version / product ID, FC 0x42 programming (start, in-order data
// lines, end line; the image is kept), and leaving: the target then runs the software version
// its image carries. Targets: AOC (the application itself goes down, 38400 8N1), MOC and GOC
// (reached through the AOC, on its line settings) and the HMI (a separate device on the bus,
// 115200 8N1, in its bootloader after power-up, with --hmi).
using System;
using System.Collections.Generic;
using LANNERIO.MCV;
using LANNERIO.ModBus;

namespace MCVDevice
{
    internal enum Target
    {
        AOC,
        MOC,
        GOC,
        HMI,
    }

    /// <summary>Software and bootloader versions of the targets; they survive restarts.</summary>
    internal sealed class Firmware
    {
        public ushort Aoc, Moc, Goc, Hmi;
        public ushort AocBoot, MocBoot, GocBoot, HmiBoot;
        public bool HasHmi;

        public Firmware(Options o)
        {
            Aoc = o.Version;
            Moc = o.MocVersion;
            Goc = o.GocVersion;
            AocBoot = o.AocBoot;
            MocBoot = o.MocBoot;
            GocBoot = o.GocVersion > 0 ? o.GocBoot : (ushort)0;
            HasHmi = o.Hmi;
            Hmi = o.Hmi ? o.HmiVersion : (ushort)0;
            HmiBoot = o.HmiBoot;
        }

        public bool HasGoc { get { return Goc > 0; } }

        public ushort Software(Target t)
        {
            switch (t)
            {
                case Target.AOC: return Aoc;
                case Target.MOC: return Moc;
                case Target.GOC: return Goc;
                default: return Hmi;
            }
        }

        public ushort Boot(Target t)
        {
            switch (t)
            {
                case Target.AOC: return AocBoot;
                case Target.MOC: return MocBoot;
                case Target.GOC: return GocBoot;
                default: return HmiBoot;
            }
        }
    }

    internal sealed class Bootloader
    {
        public const byte BootloaderId = (byte)ModBusAddress.BOOTLOADER;
        public static readonly LineSettings AocLine = new LineSettings(38400, 0, 1);
        public static readonly LineSettings HmiLine = new LineSettings(115200, 0, 1);
        public const ushort AocLocation = 0;
        public const ushort MocLocation = 0xFFFF;
        public const ushort GocLocation = 0xFFFE;

        /// <summary>One bootloader run: the image received since the last start line.</summary>
        internal sealed class Session
        {
            public readonly Target Target;
            public bool Started;
            public long End;
            public readonly SortedDictionary<uint, byte[]> Image = new SortedDictionary<uint, byte[]>();

            public Session(Target target) { Target = target; }

            public void Reset()
            {
                Started = true;
                End = -1;
                Image.Clear();
            }
        }

        private readonly Registers regs;
        private readonly Firmware fw;
        private readonly CommSettings comm;
        private readonly ushort product;
        private readonly ushort hmiProduct;
        /// <summary>Data lines still to be answered with a flash write error (--flash-errors).</summary>
        private int flashErrors;
        /// <summary>The AOC, MOC or GOC bootloader that runs (one at a time), null: none.</summary>
        private Session app;
        /// <summary>The HMI's bootloader (with --hmi it is always there).</summary>
        private readonly Session hmi;

        /// <summary>A target left its bootloader after the end line: (target, version of its image or null when the image carries none).</summary>
        public event Action<Target, ushort?> Programmed;

        public Bootloader(Registers regs, Firmware fw, CommSettings comm, Options o)
        {
            this.regs = regs;
            this.fw = fw;
            this.comm = comm;
            product = o.BootloaderProduct;
            hmiProduct = o.HmiProduct;
            flashErrors = o.FlashErrors;
            if (o.Hmi)
                hmi = new Session(Target.HMI);
        }

        /// <summary>While the AOC runs its bootloader its application (the device's own ID) is silent.</summary>
        public bool ApplicationDown { get { return app != null && app.Target == Target.AOC; } }

        /// <summary>
        /// Which bootloader answers a frame at ID 248 on these line settings (null: not known, no --port):
        /// the AOC's at 38400 8N1, the MOC's/GOC's on the AOC's active settings, the HMI's at 115200 8N1.
        /// </summary>
        public Session Responder(LineSettings? line)
        {
            if (app != null)
            {
                bool ok = app.Target == Target.AOC
                    ? !line.HasValue || line.Value.Equals(AocLine)
                    : !line.HasValue || comm.Accepts(line.Value);
                if (ok)
                    return app;
            }
            if (hmi != null && (!line.HasValue || line.Value.Equals(HmiLine)))
                return hmi;
            return null;
        }

        // =====================================================================
        // entering (coil JUMP_TO_BOOTLOADER at the application)
        // =====================================================================

        /// <summary>The target the hardware location 0x1003 names, null for an unknown location.</summary>
        private Target? JumpTarget()
        {
            switch (regs.HwcLocation)
            {
                case AocLocation: return Target.AOC;
                case MocLocation: return Target.MOC;
                case GocLocation: return Target.GOC;
                default: return null;
            }
        }

        /// <summary>The password 0x1000 must hold to enter the bootloader of a target (MCV.JumpToBootloader).</summary>
        public ushort PasswordFor(Target t)
        {
            if (t != Target.MOC)
                return Registers.BootloaderPassword;
            ushort v = fw.Moc;
            if (v >= 200 && v < 300) return Registers.BootloaderPasswordF;
            if ((v >= 300 && v < 400) || (v >= 500 && v < 600)) return Registers.BootloaderPasswordI;
            if (v >= 400 && v < 500) return Registers.BootloaderPasswordJ;
            return Registers.BootloaderPassword;
        }

        /// <summary>Whether a jump may happen now; SLAVE_DEVICE_FAILURE (04) when it is refused.</summary>
        public ModbusExceptionType CheckJump()
        {
            Target? t = JumpTarget();
            string why = null;
            if (!t.HasValue)
                why = "hardware location 0x" + regs.HwcLocation.ToString("X4") + " names no target";
            else if (regs.Coil(CoilBits.FIRMWARE_LOCKED))
                why = "coil FIRMWARE_LOCKED is set";
            else if (regs.Password != PasswordFor(t.Value))
                why = "0x1000 holds 0x" + regs.Password.ToString("X4") + ", " + t.Value + " needs 0x" + PasswordFor(t.Value).ToString("X4");
            else if (t.Value == Target.GOC && !fw.HasGoc)
                why = "no GOC fitted (--goc-version 0)";
            if (why == null)
                return ModbusExceptionType.UNKNOWN;
            Log.Line("jump to bootloader refused: " + why);
            return ModbusExceptionType.SLAVE_DEVICE_FAILURE;
        }

        /// <summary>
        /// Enters the bootloader of the target 0x1003 names (CheckJump said yes). Returns whether the
        /// coil write is answered: the AOC jumps without answering, MOC/GOC are answered by the AOC.
        /// </summary>
        public bool Jump()
        {
            Target t = JumpTarget() ?? Target.AOC;
            if (app != null && app.Target != t)
                Leave(app);
            app = new Session(t);
            if (t == Target.MOC) regs.SetState(StateBits.MOC_In_Bootloader, true);
            if (t == Target.GOC) regs.SetState(StateBits.GOC_In_Bootloader, true);
            Log.Line(t + " is in its bootloader (ID 248" + (t == Target.AOC ? ", 38400 8N1; the application is silent" : "") + ")");
            return t != Target.AOC;
        }

        private void Leave(Session s)
        {
            if (s.Target == Target.MOC) regs.SetState(StateBits.MOC_In_Bootloader, false);
            if (s.Target == Target.GOC) regs.SetState(StateBits.GOC_In_Bootloader, false);
            if (s == app)
                app = null;
        }

        // =====================================================================
        // requests at ID 248
        // =====================================================================

        public void Handle(Session s, byte[] q, int length, Reply reply)
        {
            switch ((MB_cmd)q[1])
            {
                case MB_cmd.READ_INPUT_REGS: ReadInputs(s, q, reply); break;
                case MB_cmd.PROGRAM_APP: Program(s, q, reply); break;
                default: reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_FUNCTION); break;
            }
        }

        /// <summary>Input 0 = bootloader version of the target, 1 = bootloader product ID.</summary>
        private void ReadInputs(Session s, byte[] q, Reply reply)
        {
            int address = (q[2] << 8) | q[3], quantity = (q[4] << 8) | q[5];
            if (quantity < 1 || quantity > 125) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_VALUE); return; }
            if (address + quantity > 2) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_ADDRESS); return; }
            var values = new[] { fw.Boot(s.Target), s.Target == Target.HMI ? hmiProduct : product };
            reply.Begin(q[0], q[1]);
            reply.Add((byte)(2 * quantity));
            for (int a = address; a < address + quantity; a++)
                reply.AddU16(values[a]);
            reply.Finish();
        }

        /// <summary>
        /// FC 0x42: start [248 42 00] -> echo, the image starts anew; data [248 42 L addr data(L-4)] ->
        /// [248 42 L-4 addr]; end [248 42 04 addr] -> [248 42 04 addr], then the target leaves its bootloader.
        /// Errors [248 C2 status]: data before a start BS_PROGRAMING_WITHOUT_START, an address below the end
        /// of the previous line BS_PACKET_ADDRESS_OUT_OF_ORDER, L 1..3 BS_DATA_SIZE_ERROR, the first
        /// --flash-errors data lines BS_FLASH_WRITE_ERROR.
        /// </summary>
        private void Program(Session s, byte[] q, Reply reply)
        {
            int n = q[2];
            if (n == 0)
            {
                s.Reset();
                Log.Line(s.Target + " bootloader: start");
                reply.Begin(q[0], q[1]);
                reply.Add(0);
                reply.Finish();
                return;
            }
            if (n < 4)
            {
                Status(q, reply, BOOTLOADER_STATUS.BS_DATA_SIZE_ERROR);
                return;
            }
            if (!s.Started)
            {
                Log.Line(s.Target + " bootloader: line before a start line");
                Status(q, reply, BOOTLOADER_STATUS.BS_PROGRAMING_WITHOUT_START);
                return;
            }
            uint address = (uint)((q[3] << 24) | (q[4] << 16) | (q[5] << 8) | q[6]);
            if (n == 4)
            {
                reply.Begin(q[0], q[1]);
                reply.Add(4);
                reply.AddBytes(q, 3, 4);
                reply.Finish();
                Finish(s);
                return;
            }
            if (flashErrors > 0)
            {
                flashErrors--;
                Log.Line(s.Target + " bootloader: flash write error at 0x" + address.ToString("X8") + " (--flash-errors)");
                Status(q, reply, BOOTLOADER_STATUS.BS_FLASH_WRITE_ERROR);
                return;
            }
            if (address < s.End)
            {
                Log.Line(s.Target + " bootloader: line at 0x" + address.ToString("X8") + " below the end of the previous line 0x" + s.End.ToString("X8"));
                Status(q, reply, BOOTLOADER_STATUS.BS_PACKET_ADDRESS_OUT_OF_ORDER);
                return;
            }
            var data = new byte[n - 4];
            Buffer.BlockCopy(q, 7, data, 0, data.Length);
            s.Image[address] = data;
            s.End = address + data.Length;
            reply.Begin(q[0], q[1]);
            reply.Add((byte)data.Length);
            reply.AddBytes(q, 3, 4);
            reply.Finish();
        }

        private static void Status(byte[] q, Reply reply, BOOTLOADER_STATUS status)
        {
            reply.Begin(q[0], (byte)(q[1] | 0x80));
            reply.Add((byte)status);
            reply.Finish();
        }

        /// <summary>
        /// End line: the software version is the first two bytes (big endian) at the lowest address of
        /// the image; an image without them leaves the version as it was. The HMI restarts into its
        /// bootloader again (it is reachable at 248 after power-up); the others leave it.
        /// </summary>
        private void Finish(Session s)
        {
            ushort? version = null;
            foreach (var line in s.Image)
            {
                if (line.Value.Length >= 2)
                    version = (ushort)((line.Value[0] << 8) | line.Value[1]);
                break;
            }
            int bytes = 0;
            foreach (var line in s.Image)
                bytes += line.Value.Length;
            Log.Line(s.Target + " bootloader: end, image " + bytes + " bytes in " + s.Image.Count + " lines, version "
                + (version.HasValue ? version.Value.ToString() : "none (kept " + fw.Software(s.Target) + ")"));
            if (s.Target == Target.HMI)
                s.Started = false;
            else
                Leave(s);
            var programmed = Programmed;
            if (programmed != null)
                programmed(s.Target, version);
        }

        /// <summary>FC 0x42 at the application's own ID: not there (exception 01, read by the tool as BS_WAIT_TIMEOUT).</summary>
        public void HandleProgram(byte[] request, int length, Reply reply)
        {
            Log.Line("FC 0x42 at the application ID: exception 01 (programming is at ID 248)");
            reply.Exception(request[0], request[1], ModbusExceptionType.ILLEGAL_FUNCTION);
        }
    }
}
