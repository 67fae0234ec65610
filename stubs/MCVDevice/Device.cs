// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// The device as a whole: puts the parts together and gives the registers their start
// values from the arguments (identity, speed range, ramps, communication settings, alarms).
using LANNERIO.MCV;

namespace MCVDevice
{
    internal sealed class Device
    {
        public readonly Options Options;
        public readonly Registers Registers;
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

            // identity (inputs)
            r.SetInput(InputRegister.AOC_SW_VERSION, o.Version);
            r.SetInput(InputRegister.MOC_SW_VERSION, o.MocVersion);
            r.SetInput(InputRegister.AOC_BOOT_VERSION, o.AocBoot);
            r.SetInput(InputRegister.MOC_BOOT_VERSION, o.MocBoot);
            r.SetInput(InputRegister.AOC_SW_VARIANT, o.Product);
            r.SetInput(InputRegister.VOLTAGE_IN, o.SupplyVoltage);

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

            // communication coils
            if (o.BaudIndex.HasValue || o.Parity.HasValue || o.StopBits.HasValue)
                r.SetCoil(CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS, true);
            if (o.AutoDetect)
                r.SetCoil(CoilBits.AUTO_DETECT_COMMUNICATION, true);

            if (o.ProductId != null)
                System.Array.Copy(o.ProductId, r.ProductId, Registers.ProductIdCount);

            Operation = new Operation(r, o);   // raises --alarms, sets the clock
            Comm = new CommSettings(r);
            Vendor = new VendorCommands(r);
            Bootloader = new Bootloader(r);
            Slave = new ModbusSlave(r, Operation, Comm, Vendor, Bootloader, o.PidPassword);
            Operation.Advance();
        }
    }
}
