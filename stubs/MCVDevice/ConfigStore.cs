// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// The config store: controller, grid and user data blobs and the motor (up to 40) and fan
// (up to 36) config lists keyed by variant, as the tool writes and reads them with FC 0x43,
// and their variant/version mirrors in the input registers. A blob is what the tool's config
// files hold: variant LE16 at 0, version LE16 at 2, ..., its own CRC-16/MODBUS in the last 2 bytes.
using System;
using System.Collections.Generic;
using System.IO;
using LANNERIO.MCV;

namespace MCVDevice
{
    internal enum ConfigKind
    {
        Controller,
        Motor,
        Fan,
        Grid,
        User,
    }

    internal sealed class ConfigStore
    {
        public static readonly int MaxMotors = MCV.MaxMotorConfigCount;   // 40
        public static readonly int MaxFans = MCV.MaxFanConfigCount;       // 36
        /// <summary>Smallest blob: variant, version, CRC.</summary>
        public const int MinBlob = 6;
        /// <summary>Blobs are shorter than 256 bytes (one length byte).</summary>
        public const int MaxBlob = 255;
        /// <summary>How long state bit Unsaved_User_Data stays set after a user data write.</summary>
        public const double UserDataSaveSeconds = 1.0;

        // result codes of a write, as the tool's HandelExceptionPackage reads them
        public const byte WriteOk = 1;
        public const byte WriteFailed = 0x00;         // "Error under verifying of data": list full, refused
        public const byte WriteBadCount = 0xFF;       // "NBytes ... didn't match"

        // mirrors when there is nothing to show
        private const ushort NoVariant = 0;                 // controller/grid/user: "Empty"
        private const ushort MotorFanEmpty = 0xFFFD;        // MotorFanConfigVariant.Empty: no config stored
        private const ushort MotorFanInvalid = 0xFFFF;      // MotorFanConfigVariant.Invalid: selected variant not stored

        private readonly Registers regs;
        private byte[] controller;
        private byte[] grid;
        private byte[] user;
        private readonly List<byte[]> motors = new List<byte[]>();
        private readonly List<byte[]> fans = new List<byte[]>();
        private double userSavedAt = double.NegativeInfinity;

        public ConfigStore(Registers regs, Options o)
        {
            this.regs = regs;
            if (o.CcfFile != null) controller = Load(o.CcfFile, "--ccf");
            if (o.GcfFile != null) grid = Load(o.GcfFile, "--gcf");
            if (o.UdfFile != null) user = Load(o.UdfFile, "--udf");
            foreach (string f in o.McfFiles)
                if (Store(motors, Load(f, "--mcf"), MaxMotors) != WriteOk)
                    throw new ArgumentException("--mcf: more than " + MaxMotors + " motor configs");
            foreach (string f in o.FcfFiles)
                if (Store(fans, Load(f, "--fcf"), MaxFans) != WriteOk)
                    throw new ArgumentException("--fcf: more than " + MaxFans + " fan configs");

            if (o.MotorVariant.HasValue)
                regs.SetHold(HoldingRegister.MotorCfg, o.MotorVariant.Value);
            else if (motors.Count > 0)
                regs.SetHold(HoldingRegister.MotorCfg, Variant(motors[0]));
            if (o.FanVariant.HasValue)
                regs.SetHold(HoldingRegister.FanConfig, o.FanVariant.Value);
            else if (fans.Count > 0)
                regs.SetHold(HoldingRegister.FanConfig, Variant(fans[0]));
            Refresh(0);
        }

        private static byte[] Load(string path, string what)
        {
            byte[] b;
            try
            {
                b = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                if (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException || e is ArgumentException)
                    throw new ArgumentException(what + " " + path + ": " + e.Message);
                throw;
            }
            if (b.Length < MinBlob || b.Length > MaxBlob)
                throw new ArgumentException(what + " " + path + ": " + b.Length + " bytes, a config has " + MinBlob + ".." + MaxBlob);
            return b;
        }

        public static ushort Variant(byte[] blob) { return (ushort)(blob[0] | (blob[1] << 8)); }

        public static ushort Version(byte[] blob) { return (ushort)(blob[2] | (blob[3] << 8)); }

        /// <summary>
        /// Checks a blob the tool sent: WriteOk or WriteBadCount (too short/long). Its CRC is stored as sent, not
        /// checked: the tool computes none (edited and generated configs keep the CRC they were loaded with) and
        /// has no message for a CRC refusal (0 = EEPROM verify error, FF = count mismatch, else the expected size).
        /// </summary>
        public static byte Check(byte[] blob)
        {
            if (blob.Length < MinBlob || blob.Length > MaxBlob)
                return WriteBadCount;
            return WriteOk;
        }

        /// <summary>
        /// Stores a blob: motor/fan add or replace the entry with that variant (list full: WriteFailed),
        /// controller/grid/user replace the one blob. A user data write starts the saving time.
        /// </summary>
        public byte Write(ConfigKind kind, byte[] blob, double now)
        {
            byte check = Check(blob);
            if (check != WriteOk)
                return check;
            byte result = WriteOk;
            switch (kind)
            {
                case ConfigKind.Controller: controller = blob; break;
                case ConfigKind.Grid: grid = blob; break;
                case ConfigKind.User:
                    user = blob;
                    userSavedAt = now;
                    break;
                case ConfigKind.Motor: result = Store(motors, blob, MaxMotors); break;
                case ConfigKind.Fan: result = Store(fans, blob, MaxFans); break;
            }
            if (result == WriteOk)
                Log.Line(kind + " config stored: variant " + Variant(blob) + " version " + Version(blob) + ", " + blob.Length + " bytes");
            Refresh(now);
            return result;
        }

        private static byte Store(List<byte[]> list, byte[] blob, int max)
        {
            ushort variant = Variant(blob);
            int i = list.FindIndex(b => Variant(b) == variant);
            if (i >= 0)
            {
                list[i] = blob;
                return WriteOk;
            }
            if (list.Count >= max)
            {
                Log.Line("config list full (" + max + "), variant " + variant + " not stored");
                return WriteFailed;
            }
            list.Add(blob);
            return WriteOk;
        }

        /// <summary>The stored blob: motor/fan the active one (holding MotorCfg/FanConfig); null when none.</summary>
        public byte[] Read(ConfigKind kind)
        {
            switch (kind)
            {
                case ConfigKind.Controller: return controller;
                case ConfigKind.Grid: return grid;
                case ConfigKind.User: return user;
                case ConfigKind.Motor: return Find(motors, regs.Hold(HoldingRegister.MotorCfg));
                case ConfigKind.Fan: return Find(fans, regs.Hold(HoldingRegister.FanConfig));
            }
            return null;
        }

        private static byte[] Find(List<byte[]> list, ushort variant)
        {
            return list.Find(b => Variant(b) == variant);
        }

        private List<byte[]> ListOf(ConfigKind kind)
        {
            if (kind == ConfigKind.Motor) return motors;
            if (kind == ConfigKind.Fan) return fans;
            throw new ArgumentException("no list for " + kind);
        }

        /// <summary>E6/E7: (variant LE16, version LE16) per stored config, in the order stored.</summary>
        public byte[] List(ConfigKind kind)
        {
            var list = ListOf(kind);
            var b = new byte[4 * list.Count];
            for (int i = 0; i < list.Count; i++)
                Buffer.BlockCopy(list[i], 0, b, 4 * i, 4);
            return b;
        }

        /// <summary>E8/E9: false when the variant is not stored.</summary>
        public bool Delete(ConfigKind kind, ushort variant, double now)
        {
            int removed = ListOf(kind).RemoveAll(b => Variant(b) == variant);
            Refresh(now);
            if (removed > 0)
                Log.Line(kind + " config variant " + variant + " deleted");
            return removed > 0;
        }

        /// <summary>EA/EB.</summary>
        public void DeleteAll(ConfigKind kind, double now)
        {
            ListOf(kind).Clear();
            Log.Line("all " + kind + " configs deleted");
            Refresh(now);
        }

        /// <summary>
        /// Writes the mirrors into the input registers and keeps state bit Unsaved_User_Data set
        /// for UserDataSaveSeconds after a user data write. Called before every request.
        /// </summary>
        public void Refresh(double now)
        {
            Mirror(InputRegister.CONTROLLER_CONFIG_VARIANT, InputRegister.CONTROLLER_CONFIG_VERSION, controller, NoVariant);
            Mirror(InputRegister.USER_DATA_VARIANT, InputRegister.USER_DATA_VERSION, user, NoVariant);
            Mirror(InputRegister.GRID_CONFIG_VARIANT, InputRegister.GRID_CONFIG_VERSION, grid, NoVariant);
            MirrorList(InputRegister.MOTOR_CONFIG_VARIANT, InputRegister.MOTOR_CONFIG_VERSION, motors, regs.Hold(HoldingRegister.MotorCfg));
            MirrorList(InputRegister.FAN_CONFIG_VARIANT, InputRegister.FAN_CONFIG_VERSION, fans, regs.Hold(HoldingRegister.FanConfig));
            regs.SetState(StateBits.Unsaved_User_Data, now - userSavedAt < UserDataSaveSeconds);
        }

        private void Mirror(InputRegister variant, InputRegister version, byte[] blob, ushort none)
        {
            regs.SetInput(variant, blob != null ? Variant(blob) : none);
            regs.SetInput(version, blob != null ? Version(blob) : (ushort)0);
        }

        private void MirrorList(InputRegister variant, InputRegister version, List<byte[]> list, ushort selected)
        {
            byte[] active = Find(list, selected);
            if (active != null)
                Mirror(variant, version, active, 0);
            else
            {
                regs.SetInput(variant, list.Count == 0 ? MotorFanEmpty : MotorFanInvalid);
                regs.SetInput(version, 0);
            }
        }
    }
}
