// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// Register memory: coils, state bits, holding and input registers sized by the software
// version (the same MCV.GetXCount tables the tool uses to detect the version), plus the
// special holding/input addresses outside the map that the real device has.
using LANNERIO.DV.Common;
using LANNERIO.MCV;
using LANNERIO.ModBus;

namespace MCVDevice
{
    internal sealed class Registers
    {
        /// <summary>Holding 0x1000: password; writes always accepted.</summary>
        public const ushort PasswordAddress = (ushort)HoldingRegister.Password;
        /// <summary>Holding 0x1001: task settings; writable only while the password is 0x42.</summary>
        public const ushort TaskSettingsAddress = 0x1001;
        /// <summary>Holding 0x1003: hardware location (AOC 0, MOC 0xFFFF, GOC 0xFFFE).</summary>
        public const ushort HwcLocationAddress = (ushort)HoldingRegister.HWCLocation;
        /// <summary>Product ID area (19 registers): FC 0x10 write as holding, FC 04 read as input.</summary>
        public const ushort ProductIdAddress = SmartModbusDataModel.PID_AREA_OFFSET;
        public const int ProductIdCount = 19;
        /// <summary>Holding 8211: product ID unlock register.</summary>
        public const ushort ProductIdUnlockAddress = SmartModbusDataModel.PID_UNLOCK_OFFSET;

        public const ushort TaskSettingsPassword = 0x42;
        public const ushort TimeSetPassword = 0x1010;
        public const byte DefaultModbusId = 0x36;

        public readonly Version_t Version;
        public readonly bool[] Coils;
        public readonly bool[] StateBits;
        public readonly ushort[] Holding;
        public readonly ushort[] Input;

        public ushort Password;
        public ushort TaskSettings;
        public ushort HwcLocation;
        public ushort ProductIdUnlock;
        public readonly ushort[] ProductId = new ushort[ProductIdCount];
        /// <summary>Versions from 2.10 on have the product ID area (MCV.GetHasProductID).</summary>
        public readonly bool HasProductId;

        public Registers(Version_t version)
        {
            Version = version;
            Coils = new bool[MCV.GetCoilCount(version)];
            StateBits = new bool[MCV.GetStateBitCount(version)];
            Holding = new ushort[MCV.GetHoldingRegisterCount(version)];
            Input = new ushort[MCV.GetInputRegisterCount(version)];
            HasProductId = MCV.GetHasProductID(version);
        }

        public bool HasCoil(CoilBits c) { return (ushort)c < Coils.Length; }
        public bool Coil(CoilBits c) { return HasCoil(c) && Coils[(ushort)c]; }
        public void SetCoil(CoilBits c, bool value) { if (HasCoil(c)) Coils[(ushort)c] = value; }

        public bool HasHolding(HoldingRegister r) { return (ushort)r < Holding.Length; }
        public ushort Hold(HoldingRegister r) { return HasHolding(r) ? Holding[(ushort)r] : (ushort)0; }
        public void SetHold(HoldingRegister r, ushort value) { if (HasHolding(r)) Holding[(ushort)r] = value; }

        public void SetInput(InputRegister r, ushort value) { if ((ushort)r < Input.Length) Input[(ushort)r] = value; }

        /// <summary>The ID the stand-in answers at: holding ModbusID, 0 meaning the default 0x36.</summary>
        public byte ModbusId
        {
            get
            {
                ushort id = Hold(HoldingRegister.ModbusID);
                return id == 0 ? DefaultModbusId : (byte)id;
            }
        }

        public bool IsProductIdAddress(int address)
        {
            return HasProductId && address >= ProductIdAddress && address < ProductIdAddress + ProductIdCount;
        }
    }
}
