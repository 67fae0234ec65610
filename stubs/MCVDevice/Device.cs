// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// The device as a whole: puts the parts together, gives the registers their start values
// from the arguments (identity, speed range, ramps, communication settings, alarms), decides
// who answers a request (application, a bootloader at 248, nobody) and carries out what a
// finished firmware update changes (versions, event log, the AOC's restart).
using LANNERIO.MCV;

namespace MCVDevice
{
    internal sealed class Device
    {
        public readonly Options Options;
        public readonly Registers Registers;
        public readonly Firmware Firmware;
        public readonly LogStore Logs;
        public readonly ConfigStore Configs;
        public readonly Operation Operation;
        public readonly CommSettings Comm;
        public readonly VendorCommands Vendor;
        public readonly Bootloader Bootloader;
        public readonly ModbusSlave Slave;

        public Device(Options o)
        {
            Options = o;
            Registers = new Registers(o.Version);
            var r = Registers;
            Firmware = new Firmware(o);
            WriteIdentity();

            // holding defaults
            bool hz = HoldingRegister_t.RotationsInHz(o.DriveType);
            r.SetHold(HoldingRegister.Drive_Type, o.DriveType);
            r.SetHold(HoldingRegister.MinRpm, o.MinRpm ?? (ushort)(hz ? 1000 : 300));
            r.SetHold(HoldingRegister.MaxRpm, o.MaxRpm ?? (ushort)(hz ? 5000 : 3000));
            r.SetHold(HoldingRegister.RampUpTime, o.RampUp);
            r.SetHold(HoldingRegister.RampDownTime, o.RampDown);
            r.SetHold(HoldingRegister.ModbusID, o.Id);
            r.SetHold(HoldingRegister.BaudRate, (ushort)(o.BaudIndex ?? HoldingRegister_t.BaudRateToIndex(38400)));
            r.SetHold(HoldingRegister.Parity, o.Parity ?? 0);
            r.SetHold(HoldingRegister.StopBits, o.StopBits ?? 1);
            // analog input 0-10 V speed control, analog output 10 V supply (0 is no setting of these registers)
            r.SetHold(HoldingRegister.AnalogInHWConfig, (ushort)HoldingRegister_t.DV_AnalogInputHW_Mode.SpeedControl_0_10V);
            r.SetHold(HoldingRegister.AnalogInFunct, (ushort)HoldingRegister_t.DV_AnalogInputFunct.SpeedControl);
            r.SetHold(HoldingRegister.AnalogOutConfigNew, (ushort)HoldingRegister_t.AnalogOutputHWConfig.supply_10V);

            // communication coils
            if (o.BaudIndex.HasValue || o.Parity.HasValue || o.StopBits.HasValue)
                r.SetCoil(CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS, true);
            if (o.AutoDetect)
                r.SetCoil(CoilBits.AUTO_DETECT_COMMUNICATION, true);
            if (o.FirmwareLocked)
                r.SetCoil(CoilBits.FIRMWARE_LOCKED, true);

            if (o.ProductId != null)
                System.Array.Copy(o.ProductId, r.ProductId, Registers.ProductIdCount);

            Logs = new LogStore(r, o);                 // --clf, --vlf, --xlf
            Configs = new ConfigStore(r, o);           // --ccf ... and the mirrors
            Logs.Configs = Configs;
            Logs.Begin(o);
            Operation = new Operation(r, o, Logs);     // raises --alarms (logged), sets the clock
            Logs.AddEvent(Operation.ClockValue, Firmware.Aoc, Firmware.Moc);   // power up
            Comm = new CommSettings(r);
            Vendor = new VendorCommands(r, Logs, Configs, Operation);
            Bootloader = new Bootloader(r, Firmware, Comm, o);
            Bootloader.Programmed += OnProgrammed;
            Slave = new ModbusSlave(r, Operation, Comm, Vendor, Bootloader, o.PidPassword);
            Operation.Advance();
        }

        /// <summary>Versions of the targets into the input registers (start, restart, after programming).</summary>
        private void WriteIdentity()
        {
            var r = Registers;
            var o = Options;
            r.SetInput(InputRegister.AOC_SW_VERSION, Firmware.Aoc);
            r.SetInput(InputRegister.MOC_SW_VERSION, Firmware.Moc);
            r.SetInput(InputRegister.AOC_BOOT_VERSION, Firmware.AocBoot);
            r.SetInput(InputRegister.MOC_BOOT_VERSION, Firmware.MocBoot);
            r.SetInput(InputRegister.GOC_SW_VERSION, Firmware.Goc);
            r.SetInput(InputRegister.GOC_BOOT_VERSION, Firmware.GocBoot);
            r.SetInput(InputRegister.HMI_SOFTWARE_VERSION, Firmware.Hmi);
            r.SetInput(InputRegister.AOC_SW_VARIANT, o.Product);
            r.SetInput(InputRegister.VOLTAGE_IN, o.SupplyVoltage);
        }

        /// <summary>
        /// Carries out a complete, CRC-checked request; the reply is left in reply (empty: none).
        /// line: the settings the tool's tty has now, null when not known (no --port).
        /// </summary>
        public void Handle(byte[] q, int length, LineSettings? line, Reply reply)
        {
            reply.Clear();
            byte id = q[0];
            if (id == Bootloader.BootloaderId)
            {
                var session = Bootloader.Responder(line);
                if (session == null)
                {
                    if (Log.Enabled) Log.Line("ID 248: no bootloader answers" + (line.HasValue ? " on " + line.Value : ""));
                    return;
                }
                Operation.Advance();
                Bootloader.Handle(session, q, length, reply);
                return;
            }
            if (id != 0 && id != Registers.ModbusId)
            {
                if (Log.Enabled) Log.Line("not for me (ID " + id + ", mine " + Registers.ModbusId + ")");
                return;
            }
            if (Bootloader.ApplicationDown)
            {
                Log.Line("the AOC is in its bootloader: the application does not answer");
                return;
            }
            if (line.HasValue && !Comm.Accepts(line.Value))
            {
                if (Log.Enabled) Log.Line("line is " + line.Value + ", device is on " + Comm.Describe() + ": no answer");
                return;
            }
            Vendor.Refresh();
            Slave.Handle(q, length, reply);
        }

        /// <summary>A target left its bootloader: its version is the one of the image (if it carries one).</summary>
        private void OnProgrammed(Target target, ushort? version)
        {
            ushort old = Firmware.Software(target);
            ushort now = version ?? old;
            switch (target)
            {
                case Target.AOC: Firmware.Aoc = now; break;
                case Target.MOC: Firmware.Moc = now; break;
                case Target.GOC: Firmware.Goc = now; break;
                case Target.HMI: Firmware.Hmi = now; break;
            }
            Log.Line(target + " software version " + old + " -> " + now);

            if (target == Target.AOC)
            {
                // the AOC restarts with the new software: maps of its size, what the EEPROM keeps survives
                Registers.Restart(now);
                if (Options.IdAfterAoc != 0)
                    Registers.SetHold(HoldingRegister.ModbusID, Options.IdAfterAoc);
                WriteIdentity();
                Operation.Restart();
                Comm.Latch();
                Configs.Refresh(Operation.Now);
                Log.Line(string.Format("AOC restarted: maps {0} coils / {1} state bits / {2} holding / {3} input",
                    Registers.Coils.Length, Registers.StateBits.Length, Registers.Holding.Length, Registers.Input.Length));
            }
            else
            {
                WriteIdentity();
                if (target != Target.HMI)
                    Registers.HwcLocation = Bootloader.AocLocation;   // the AOC talks to itself again
            }
            if ((target == Target.AOC || target == Target.MOC) && now != old)
                Logs.AddEvent(Operation.ClockValue, Firmware.Aoc, Firmware.Moc);
        }
    }
}
