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

        // passwords in 0x1000 for the vendor sub-commands and the bootloader (MCV.PASSWORDS)
        public const ushort BootloaderPasswordJ = 0xB00A;   // MOC 4.xx
        public const ushort BootloaderPasswordI = 0xB00B;   // MOC 3.xx, 5.xx
        public const ushort BootloaderPasswordF = 0xB00C;   // MOC 2.xx
        public const ushort BootloaderPassword = 0xB00D;    // AOC, GOC, other MOC versions
        public const ushort ControllerConfigPassword = 0xB00E;
        public const ushort UserConfigPassword = 0xB00F;
        public const ushort LogDataPassword = 0xB010;
        public const ushort ConfigLogPassword = 0xB011;
        public const ushort MotorConfigPassword = 0xB012;
        public const ushort FanConfigPassword = 0xB013;
        public const ushort GridConfigPassword = 0xB014;
        public const byte DefaultModbusId = 0x36;

        public Version_t Version { get; private set; }
        public bool[] Coils { get; private set; }
        public bool[] StateBits { get; private set; }
        public ushort[] Holding { get; private set; }
        public ushort[] Input { get; private set; }

        public ushort Password;
        public ushort TaskSettings;
        public ushort HwcLocation;
        public ushort ProductIdUnlock;
        public readonly ushort[] ProductId = new ushort[ProductIdCount];
        /// <summary>Versions from 2.10 on have the product ID area (MCV.GetHasProductID).</summary>
        public bool HasProductId { get; private set; }

        public Registers(Version_t version)
        {
            Resize(version);
        }

        private void Resize(Version_t version)
        {
            Version = version;
            Coils = new bool[MCV.GetCoilCount(version)];
            StateBits = new bool[MCV.GetStateBitCount(version)];
            Holding = new ushort[MCV.GetHoldingRegisterCount(version)];
            Input = new ushort[MCV.GetInputRegisterCount(version)];
            HasProductId = MCV.GetHasProductID(version);
        }

        /// <summary>
        /// The AOC restarts with another software version (after programming): the maps get that
        /// version's sizes. What the EEPROM keeps survives (coils and holding registers as far as the
        /// new map has them, task settings, product ID); state bits, inputs, the password, the hardware
        /// location and the product ID unlock start from 0 as after power-up.
        /// </summary>
        public void Restart(Version_t version)
        {
            bool[] coils = Coils;
            ushort[] holding = Holding;
            Resize(version);
            System.Array.Copy(coils, Coils, System.Math.Min(coils.Length, Coils.Length));
            System.Array.Copy(holding, Holding, System.Math.Min(holding.Length, Holding.Length));
            Password = 0;
            HwcLocation = 0;
            ProductIdUnlock = 0;
        }

        public bool HasCoil(CoilBits c) { return (ushort)c < Coils.Length; }
        public bool Coil(CoilBits c) { return HasCoil(c) && Coils[(ushort)c]; }
        public void SetCoil(CoilBits c, bool value) { if (HasCoil(c)) Coils[(ushort)c] = value; }

        public bool HasHolding(HoldingRegister r) { return (ushort)r < Holding.Length; }
        public ushort Hold(HoldingRegister r) { return HasHolding(r) ? Holding[(ushort)r] : (ushort)0; }
        public void SetHold(HoldingRegister r, ushort value) { if (HasHolding(r)) Holding[(ushort)r] = value; }

        public bool HasInput(InputRegister r) { return (ushort)r < Input.Length; }
        public ushort In(InputRegister r) { return HasInput(r) ? Input[(ushort)r] : (ushort)0; }
        public void SetInput(InputRegister r, ushort value) { if ((ushort)r < Input.Length) Input[(ushort)r] = value; }

        public bool HasStateBit(LANNERIO.MCV.StateBits b) { return (ushort)b < StateBits.Length; }
        public bool State(LANNERIO.MCV.StateBits b) { return HasStateBit(b) && StateBits[(ushort)b]; }
        public void SetState(LANNERIO.MCV.StateBits b, bool value) { if (HasStateBit(b)) StateBits[(ushort)b] = value; }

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
