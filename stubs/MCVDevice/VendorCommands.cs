// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// FC 0x43 vendor sub-commands: checks the password register (and for config writes but user
// data the hardware location) each sub needs, hands the sub to the log buffers (LogStore, D1-D4 and
// DC-DF) or the config store (ConfigStore, E0-F1), and builds the reply or the vendor error
// [id C3 sub ...] in the length the tool's ModBusPort.DetermineByteCount expects for that sub.
using LANNERIO.ModBus;

namespace MCVDevice
{
    internal sealed class VendorCommands
    {
        // vendor error codes (byte 3 of [id C3 sub code ...])
        /// <summary>The password register does not hold the sub's password (or 0x1003 is not 0 for a write).</summary>
        public const byte Refused = 0x04;
        /// <summary>Nothing stored to read, variant not found, no such ext-alarm chunk.</summary>
        public const byte NotFound = 0x02;

        private readonly Registers regs;
        private readonly LogStore logs;
        private readonly ConfigStore configs;
        private readonly Operation op;

        public VendorCommands(Registers regs, LogStore logs, ConfigStore configs, Operation op)
        {
            this.regs = regs;
            this.logs = logs;
            this.configs = configs;
            this.op = op;
        }

        /// <param name="q">the complete request [id 43 sub ... crc], CRC already checked</param>
        /// <param name="length">its length</param>
        /// <param name="reply">to fill; leave it empty to stay silent</param>
        public void Handle(byte[] q, int length, Reply reply)
        {
            var sub = (OJ_SUB_cmd)q[2];
            switch (sub)
            {
                // ---- logs ----
                case OJ_SUB_cmd.LOG_READ:
                    if (Allowed(q, Registers.LogDataPassword, reply)) Data(q, reply, logs.AlarmLog());
                    break;
                case OJ_SUB_cmd.LOG_READ_EXT_ALARM:
                    if (Allowed(q, Registers.LogDataPassword, reply))
                    {
                        byte[] chunk = logs.ExtAlarmChunk(q[3]);
                        if (chunk == null)
                            Error(q, reply, NotFound);
                        else
                        {
                            // [id 43 D2 N k chunk crc], N = 1 + chunk length
                            reply.Begin(q[0], q[1]);
                            reply.Add(q[2]);
                            reply.Add((byte)(1 + chunk.Length));
                            reply.Add(q[3]);
                            reply.AddBytes(chunk, 0, chunk.Length);
                            reply.Finish();
                        }
                    }
                    break;
                case OJ_SUB_cmd.LOG_READ_EVENT:
                    if (Allowed(q, Registers.ConfigLogPassword, reply)) Data(q, reply, logs.EventLog());
                    break;
                case OJ_SUB_cmd.LOG_READ_VIBRATION:
                    if (Allowed(q, Registers.ConfigLogPassword, reply)) Data(q, reply, logs.VibrationLog());
                    break;
                case OJ_SUB_cmd.LOG_VIBRATION_CLEAR:
                    if (Allowed(q, Registers.ConfigLogPassword, reply)) { logs.ClearVibrationLog(); Done(q, reply); }
                    break;
                case OJ_SUB_cmd.LOG_EVENT_CLEAR:
                    if (Allowed(q, Registers.ConfigLogPassword, reply)) { logs.ClearEventLog(); Done(q, reply); }
                    break;
                case OJ_SUB_cmd.LOG_EXT_ALARM_CLEAR:
                    if (Allowed(q, Registers.LogDataPassword, reply)) { logs.ClearExtAlarmLog(op.ClockValue); Done(q, reply); }
                    break;
                case OJ_SUB_cmd.LOG_CLEAR:
                    if (Allowed(q, Registers.LogDataPassword, reply)) { logs.ClearAlarmLog(); Done(q, reply); }
                    break;

                // ---- config writes [id 43 sub N blob crc] ----
                case OJ_SUB_cmd.CONFIG_CONTROLLER_WRITE: Write(q, reply, ConfigKind.Controller, Registers.ControllerConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_MOTOR_WRITE: Write(q, reply, ConfigKind.Motor, Registers.MotorConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_LOAD_WRITE: Write(q, reply, ConfigKind.Fan, Registers.FanConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_GRID_WRITE: Write(q, reply, ConfigKind.Grid, Registers.GridConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_USER_WRITE: Write(q, reply, ConfigKind.User, Registers.UserConfigPassword); break;

                // ---- config reads [id 43 sub crc] ----
                case OJ_SUB_cmd.CONFIG_CONTROLLER_READ: Read(q, reply, ConfigKind.Controller, Registers.ControllerConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_MOTOR_READ: Read(q, reply, ConfigKind.Motor, Registers.MotorConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_LOAD_READ: Read(q, reply, ConfigKind.Fan, Registers.FanConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_GRID_READ: Read(q, reply, ConfigKind.Grid, Registers.GridConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_USER_READ: Read(q, reply, ConfigKind.User, Registers.UserConfigPassword); break;

                // ---- motor/fan lists ----
                case OJ_SUB_cmd.CONFIG_MOTOR_LIST_GET:
                    if (Allowed(q, Registers.MotorConfigPassword, reply)) Data(q, reply, configs.List(ConfigKind.Motor));
                    break;
                case OJ_SUB_cmd.CONFIG_LOAD_LIST_GET:
                    if (Allowed(q, Registers.FanConfigPassword, reply)) Data(q, reply, configs.List(ConfigKind.Fan));
                    break;
                case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ONE: DeleteOne(q, reply, ConfigKind.Motor, Registers.MotorConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ONE: DeleteOne(q, reply, ConfigKind.Fan, Registers.FanConfigPassword); break;
                case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ALL:
                    if (Allowed(q, Registers.MotorConfigPassword, reply)) { configs.DeleteAll(ConfigKind.Motor, op.Now); Done(q, reply); }
                    break;
                case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ALL:
                    if (Allowed(q, Registers.FanConfigPassword, reply)) { configs.DeleteAll(ConfigKind.Fan, op.Now); Done(q, reply); }
                    break;

                default:
                    // FrameSplitter only passes the subs above
                    reply.Exception(q[0], q[1], ModbusExceptionType.ILLEGAL_FUNCTION);
                    break;
            }
        }

        /// <summary>Before every request: config mirrors and the user data saving bit.</summary>
        public void Refresh()
        {
            configs.Refresh(op.Now);
        }

        private bool Allowed(byte[] q, ushort password, Reply reply)
        {
            if (regs.Password == password)
                return true;
            Log.Line((OJ_SUB_cmd)q[2] + " refused: 0x1000 holds 0x" + regs.Password.ToString("X4") + ", needs 0x" + password.ToString("X4"));
            Error(q, reply, Refused);
            return false;
        }

        private void Write(byte[] q, Reply reply, ConfigKind kind, ushort password)
        {
            int n = q[3];
            if (regs.Password != password || (regs.HwcLocation != 0 && kind != ConfigKind.User))
            {
                Log.Line((OJ_SUB_cmd)q[2] + " refused: 0x1000 = 0x" + regs.Password.ToString("X4") + " (needs 0x" + password.ToString("X4") + ")"
                    + (kind == ConfigKind.User ? "" : ", 0x1003 = 0x" + regs.HwcLocation.ToString("X4") + " (needs 0)"));
                Error(q, reply, ConfigStore.WriteFailed);
                return;
            }
            var blob = new byte[n];
            System.Buffer.BlockCopy(q, 4, blob, 0, n);
            byte result = configs.Write(kind, blob, op.Now);
            if (result != ConfigStore.WriteOk)
            {
                Log.Line(kind + " config write failed, code 0x" + result.ToString("X2"));
                Error(q, reply, result);
                return;
            }
            // [id 43 sub N crc]
            reply.Begin(q[0], q[1]);
            reply.Add(q[2]);
            reply.Add((byte)n);
            reply.Finish();
        }

        private void Read(byte[] q, Reply reply, ConfigKind kind, ushort password)
        {
            if (!Allowed(q, password, reply))
                return;
            byte[] blob = configs.Read(kind);
            if (blob == null)
            {
                Log.Line(kind + " config read: nothing stored");
                Error(q, reply, NotFound);
                return;
            }
            Data(q, reply, blob);
        }

        private void DeleteOne(byte[] q, Reply reply, ConfigKind kind, ushort password)
        {
            if (!Allowed(q, password, reply))
                return;
            ushort variant = (ushort)((q[3] << 8) | q[4]);
            if (!configs.Delete(kind, variant, op.Now))
            {
                Log.Line(kind + " config variant " + variant + " not found");
                Error(q, reply, NotFound);
                return;
            }
            // echo [id 43 sub vHi vLo crc]
            reply.Begin(q[0], q[1]);
            reply.Add(q[2]);
            reply.Add(q[3]);
            reply.Add(q[4]);
            reply.Finish();
        }

        /// <summary>[id 43 sub N data crc].</summary>
        private static void Data(byte[] q, Reply reply, byte[] data)
        {
            reply.Begin(q[0], q[1]);
            reply.Add(q[2]);
            reply.Add((byte)data.Length);
            reply.AddBytes(data, 0, data.Length);
            reply.Finish();
        }

        /// <summary>[id 43 sub crc] (clears, delete-all).</summary>
        private static void Done(byte[] q, Reply reply)
        {
            reply.Begin(q[0], q[1]);
            reply.Add(q[2]);
            reply.Finish();
        }

        /// <summary>
        /// Vendor error [id C3 sub ...] in the length DetermineByteCount gives an exception of that sub:
        /// delete-all 5 bytes [id C3 sub crc], delete-one 7 bytes [id C3 sub code 00 crc], all others
        /// 6 bytes [id C3 sub code crc].
        /// </summary>
        private static void Error(byte[] q, Reply reply, byte code)
        {
            var sub = (OJ_SUB_cmd)q[2];
            reply.Begin(q[0], (byte)(q[1] | 0x80));
            reply.Add(q[2]);
            if (sub == OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ALL || sub == OJ_SUB_cmd.CONFIG_LOAD_DELETE_ALL)
            {
                // no code byte
            }
            else if (sub == OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ONE || sub == OJ_SUB_cmd.CONFIG_LOAD_DELETE_ONE)
            {
                reply.Add(code);
                reply.Add(0);
            }
            else
                reply.Add(code);
            reply.Finish();
        }
    }
}
