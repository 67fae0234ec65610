// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// The Modbus slave: function code dispatch, exceptions, the device's Modbus ID, the password
// register and the special addresses. Carries out a complete, CRC-checked request.
using System;
using LANNERIO.MCV;
using LANNERIO.ModBus;

namespace MCVDevice
{
    internal sealed class ModbusSlave
    {
        private const ModbusExceptionType Ok = ModbusExceptionType.UNKNOWN;   // 0: no exception

        private readonly Registers regs;
        private readonly Operation op;
        private readonly CommSettings comm;
        private readonly VendorCommands vendor;
        private readonly Bootloader boot;
        private readonly ushort pidPassword;

        public ModbusSlave(Registers regs, Operation op, CommSettings comm, VendorCommands vendor, Bootloader boot, ushort pidPassword)
        {
            this.regs = regs;
            this.op = op;
            this.comm = comm;
            this.vendor = vendor;
            this.boot = boot;
            this.pidPassword = pidPassword;
        }

        /// <summary>Carries out a request at the device's own ID (or broadcast); the reply is left in reply (empty: none).</summary>
        public void Handle(byte[] q, int length, Reply reply)
        {
            reply.Clear();
            op.Advance();

            byte id = q[0];

            switch ((MB_cmd)q[1])
            {
                case MB_cmd.READ_COIL_BITS: ReadBits(q, reply, regs.Coils); break;
                case MB_cmd.READ_INPUT_BITS: ReadBits(q, reply, regs.StateBits); break;
                case MB_cmd.READ_HOLDING_REGS: ReadRegisters(q, reply, false); break;
                case MB_cmd.READ_INPUT_REGS: ReadRegisters(q, reply, true); break;
                case MB_cmd.WRITE_SINGLE_COIL: WriteSingleCoil(q, reply); break;
                case MB_cmd.WRITE_SINGLE_REG: WriteSingleRegister(q, reply); break;
                case MB_cmd.WRITE_MULTI_COIL: WriteMultipleCoils(q, reply); break;
                case MB_cmd.WRITE_MULTI_REG: WriteMultipleRegisters(q, reply); break;
                case MB_cmd.PROGRAM_APP: boot.HandleProgram(q, length, reply); break;
                case MB_cmd.OJ_SUB_CMD: vendor.Handle(q, length, reply); break;
                default: reply.Exception(id, q[1], ModbusExceptionType.ILLEGAL_FUNCTION); break;
            }
        }

        private static ushort U16(byte[] b, int offset) { return (ushort)((b[offset] << 8) | b[offset + 1]); }

        // ---- reads ----

        private static void ReadBits(byte[] q, Reply reply, bool[] bits)
        {
            int address = U16(q, 2), quantity = U16(q, 4);
            if (quantity < 1 || quantity > 2000) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_VALUE); return; }
            if (address + quantity > bits.Length) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_ADDRESS); return; }
            reply.Begin(q[0], q[1]);
            int n = (quantity + 7) / 8;
            reply.Add((byte)n);
            for (int i = 0; i < n; i++)
            {
                int v = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int k = i * 8 + bit;
                    if (k < quantity && bits[address + k])
                        v |= 1 << bit;
                }
                reply.Add((byte)v);
            }
            reply.Finish();
        }

        private void ReadRegisters(byte[] q, Reply reply, bool input)
        {
            int address = U16(q, 2), quantity = U16(q, 4);
            if (quantity < 1 || quantity > 125) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_VALUE); return; }
            for (int a = address; a < address + quantity; a++)
            {
                if (!(input ? InputReadable(a) : HoldingReadable(a)))
                {
                    reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_ADDRESS);
                    return;
                }
            }
            reply.Begin(q[0], q[1]);
            reply.Add((byte)(2 * quantity));
            for (int a = address; a < address + quantity; a++)
                reply.AddU16(input ? InputValue(a) : HoldingValue(a));
            reply.Finish();
        }

        private bool InputReadable(int a)
        {
            return a < regs.Input.Length || regs.IsProductIdAddress(a);
        }

        private ushort InputValue(int a)
        {
            return a < regs.Input.Length ? regs.Input[a] : regs.ProductId[a - Registers.ProductIdAddress];
        }

        private bool HoldingReadable(int a)
        {
            return a < regs.Holding.Length
                || a == Registers.PasswordAddress
                || a == Registers.TaskSettingsAddress
                || a == Registers.HwcLocationAddress;
        }

        private ushort HoldingValue(int a)
        {
            if (a < regs.Holding.Length) return regs.Holding[a];
            switch (a)
            {
                case Registers.PasswordAddress: return regs.Password;
                case Registers.TaskSettingsAddress: return regs.TaskSettings;
                default: return regs.HwcLocation;
            }
        }

        // ---- coil writes ----

        private void WriteSingleCoil(byte[] q, Reply reply)
        {
            int address = U16(q, 2);
            ushort value = U16(q, 4);
            if (value != 0xFF00 && value != 0x0000) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_VALUE); return; }
            if (address >= regs.Coils.Length) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_ADDRESS); return; }
            var code = CheckCoil(address, value != 0);
            if (code != Ok) { reply.Exception(q[0], q[1], code); return; }
            if (address == (int)CoilBits.JUMP_TO_BOOTLOADER && value != 0)
            {
                // the AOC jumps at once and does not answer; MOC/GOC: the AOC answers
                regs.Coils[address] = false;
                if (boot.Jump())
                    reply.Echo6(q);
                return;
            }
            bool latch = ApplyCoil(address, value != 0);
            reply.Echo6(q);
            if (latch) comm.Latch();   // taken over after the reply (the reply is computed already)
        }

        private void WriteMultipleCoils(byte[] q, Reply reply)
        {
            int address = U16(q, 2), quantity = U16(q, 4), n = q[6];
            if (quantity < 1 || quantity > 1968 || n != (quantity + 7) / 8) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_VALUE); return; }
            if (address + quantity > regs.Coils.Length) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_ADDRESS); return; }
            for (int i = 0; i < quantity; i++)
            {
                var code = CheckCoil(address + i, CoilValue(q, i));
                if (code != Ok) { reply.Exception(q[0], q[1], code); return; }
            }
            bool latch = false;
            for (int i = 0; i < quantity; i++)
                latch |= ApplyCoil(address + i, CoilValue(q, i));
            reply.Echo6(q);
            if (latch) comm.Latch();
        }

        private static bool CoilValue(byte[] q, int i) { return (q[7 + i / 8] & (1 << (i % 8))) != 0; }

        private ModbusExceptionType CheckCoil(int coil, bool value)
        {
            if (coil == (int)CoilBits.JUMP_TO_BOOTLOADER && value)
                return boot.CheckJump();   // 04 while FIRMWARE_LOCKED, with a wrong password or location
            if (coil == (int)CoilBits.SET_MOC_TIME && value && regs.Password != Registers.TimeSetPassword)
            {
                Log.Line("SET_MOC_TIME refused: password register holds 0x" + regs.Password.ToString("X4"));
                return ModbusExceptionType.ILLEGAL_DATA_VALUE;
            }
            return Ok;
        }

        /// <summary>Stores the coil and carries out what it triggers; true when the communication settings must be latched.</summary>
        private bool ApplyCoil(int coil, bool value)
        {
            switch ((CoilBits)coil)
            {
                case CoilBits.RESET_ALARM:
                    if (value) op.ResetAlarms();
                    regs.Coils[coil] = false;       // self-clearing
                    return false;
                case CoilBits.CLEAR_POWER_LOG:
                    if (value) op.ClearEnergy();
                    regs.Coils[coil] = false;       // self-clearing
                    return false;
                case CoilBits.SET_MOC_TIME:
                    if (value)
                    {
                        uint t = (uint)(regs.Hold(HoldingRegister.SetTimeOffsetHigh) << 16) | regs.Hold(HoldingRegister.SetTimeOffsetLow);
                        op.SetClock(t);
                        Log.Line("clock set to " + t + " s since 2000");
                    }
                    regs.Coils[coil] = false;       // self-clearing
                    return false;
                case CoilBits.JUMP_TO_BOOTLOADER:
                    regs.Coils[coil] = false;       // self-clearing
                    if (value) boot.Jump();
                    return false;
                case CoilBits.FIRE_MODE_ACTIVE:
                    op.FireModeWritten(regs.Coils[coil], value);
                    regs.Coils[coil] = value;
                    return false;
                default:
                    regs.Coils[coil] = value;
                    return CommSettings.TriggersLatch(coil);
            }
        }

        // ---- register writes ----

        private void WriteSingleRegister(byte[] q, Reply reply)
        {
            int address = U16(q, 2);
            ushort value = U16(q, 4);
            var code = CheckHolding(address, value);
            if (code != Ok) { reply.Exception(q[0], q[1], code); return; }
            ApplyHolding(address, value);
            reply.Echo6(q);
        }

        private void WriteMultipleRegisters(byte[] q, Reply reply)
        {
            int address = U16(q, 2), quantity = U16(q, 4), n = q[6];
            if (quantity < 1 || quantity > 123 || n != 2 * quantity) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_VALUE); return; }

            if (regs.IsProductIdAddress(address))
            {
                if (!regs.IsProductIdAddress(address + quantity - 1)) { reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_ADDRESS); return; }
                if (regs.Password != pidPassword || regs.ProductIdUnlock != pidPassword)
                {
                    Log.Line("product ID write refused: 0x1000 = " + regs.Password + ", 8211 = " + regs.ProductIdUnlock);
                    reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_DATA_VALUE);
                    return;
                }
                for (int i = 0; i < quantity; i++)
                    regs.ProductId[address - Registers.ProductIdAddress + i] = U16(q, 7 + 2 * i);
                reply.Echo6(q);
                return;
            }

            for (int i = 0; i < quantity; i++)
            {
                var code = CheckHolding(address + i, U16(q, 7 + 2 * i));
                if (code != Ok) { reply.Exception(q[0], q[1], code); return; }
            }
            for (int i = 0; i < quantity; i++)
                ApplyHolding(address + i, U16(q, 7 + 2 * i));
            reply.Echo6(q);
        }

        private ModbusExceptionType CheckHolding(int a, ushort v)
        {
            if (a < regs.Holding.Length)
            {
                switch ((HoldingRegister)a)
                {
                    case HoldingRegister.ModbusID:
                        return v <= 247 ? Ok : ModbusExceptionType.ILLEGAL_DATA_VALUE;
                    case HoldingRegister.BaudRate:
                        return v < HoldingRegister_t.BaudRateList().Length ? Ok : ModbusExceptionType.ILLEGAL_DATA_VALUE;
                    case HoldingRegister.Parity:
                        return v <= 2 ? Ok : ModbusExceptionType.ILLEGAL_DATA_VALUE;
                    case HoldingRegister.StopBits:
                        return v == 1 || v == 2 ? Ok : ModbusExceptionType.ILLEGAL_DATA_VALUE;
                    default:
                        return Ok;
                }
            }
            switch (a)
            {
                case Registers.PasswordAddress:
                case Registers.HwcLocationAddress:
                    return Ok;
                case Registers.ProductIdUnlockAddress:
                    return regs.HasProductId ? Ok : ModbusExceptionType.ILLEGAL_DATA_ADDRESS;
                case Registers.TaskSettingsAddress:
                    if (regs.Password == Registers.TaskSettingsPassword)
                        return Ok;
                    Log.Line("0x1001 write refused: password register holds 0x" + regs.Password.ToString("X4"));
                    return ModbusExceptionType.ILLEGAL_DATA_VALUE;
                default:
                    return ModbusExceptionType.ILLEGAL_DATA_ADDRESS;
            }
        }

        private void ApplyHolding(int a, ushort v)
        {
            if (a < regs.Holding.Length)
            {
                regs.Holding[a] = v;
                if (a == (int)HoldingRegister.ModbusID)
                    Log.Line("Modbus ID is now " + regs.ModbusId + " (after this reply)");
                return;
            }
            switch (a)
            {
                case Registers.PasswordAddress: regs.Password = v; break;
                case Registers.TaskSettingsAddress: regs.TaskSettings = v; break;
                case Registers.HwcLocationAddress: regs.HwcLocation = v; break;
                case Registers.ProductIdUnlockAddress: regs.ProductIdUnlock = v; break;
            }
        }
    }
}
