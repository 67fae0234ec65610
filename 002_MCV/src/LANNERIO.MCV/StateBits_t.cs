/*
 * Holds the drive's state bits as a bool array and reads them through a fixed table of bit
 * descriptions that depends on the version. The constructors size or unpack the array for a
 * version using MCV.GetStateBitCount, and Version then picks the applicable table rows through
 * StatusBitInfo.Compatible. The alarm, warning and error checks scan the compatible rows of one
 * category and test their bits. GetStatus, ToString and the CSV methods work on
 * GetActualStateBits, which keeps one row per bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNERIO.DV.Common;
using LANNERIO.ModBus;

namespace LANNERIO.MCV
{
    public class StateBits_t
    {
        /// <summary>
        /// Indexed by StateBits value. Its length depends on the constructor and may be shorter
        /// than the highest bit a query names, which reads tolerate.
        /// </summary>
        bool[] data;

        /// <summary>
        /// Decides which table rows every query uses; the parameterless constructor leaves it at
        /// its default.
        /// </summary>
        public Version_t Version { get; private set; }

        public StateBits_t()
        {
            // Sized to the largest bit count MCV reports, whatever the version.
            data = new bool[MCV.GetStateBitCountMax()];
        }

        public StateBits_t(Version_t ver)
        {
            Version = ver;
            // The length follows the version's bit count, and every bit starts clear.
            data = new bool[MCV.GetStateBitCount(Version, 0)];
        }

        public StateBits_t(Version_t ver, bool[] data)
        {
            // The caller's array is stored, not copied, so writes through either reference are
            // seen by both.
            this.data = data;
            Version = ver;
        }

        public StateBits_t(Version_t ver, StateBits_t stateBits)
        {
            if (stateBits != null)
            {
                data = stateBits.data;
            }
            // When the length differs, Array.Resize allocates a new array and copies into it,
            // trimming or padding with false. When the length already matches, the array is kept,
            // so this instance then shares storage with stateBits. A null stateBits leaves data
            // null, and Resize then creates a fresh all-false array.
            Array.Resize(ref data, (int)MCV.GetStateBitCount(ver, 0));

            Version = ver;
        }

        /// <summary>
        /// Passes the bitmap, offset 0 and the version's bit count to
        /// ByteArrayHelpers.GetBoolArrayFromBitMap, then stores the result through the bool[]
        /// constructor.
        /// </summary>
        public StateBits_t(Version_t ver, byte[] data)
            : this(ver, ByteArrayHelpers.GetBoolArrayFromBitMap(data, 0, (int)MCV.GetStateBitCount(ver, 0)))
        { }

        /// <summary>
        /// Casts the member to its number, so names that share a value, such as Brake_Chopper_Fault
        /// and STO_Error (both 12), read and write the same entry.
        /// </summary>
        public bool this[StateBits register]
        {
            get => this[(int)register];
            set => this[(int)register] = value;
        }

        public bool this[int register]
        {
            // A read past the end returns false instead of throwing, so a bit beyond the array
            // counts as not set. A negative index is not caught and throws.
            get => register < data.Length ? data[register] : false;
            // Writes have no range check, so an index at or beyond data.Length throws
            // IndexOutOfRangeException.
            set { data[register] = value; }
        }

        struct StatusBitInfo
        {
            public StateBits StateBit;
            public Version_t VersionMin;
            public Version_t VersionMax;
            public StatusBitSignalType SinalType;
            /// <summary>
            /// No method in this class reads HWType; rows are chosen only by bit and version range.
            /// </summary>
            public HWType HWType;
            public string Name;
            public bool ShowInStatus;

            public StatusBitInfo(StateBits stateBit, Version_t versionMin, Version_t versionMax,
                StatusBitSignalType sinalType, HWType HWType, string name, bool showInStatus)
            {
                StateBit = stateBit;
                VersionMin = versionMin;
                VersionMax = versionMax;
                SinalType = sinalType;
                this.HWType = HWType;

                // A null or blank name is replaced by the member name with underscores turned into
                // spaces and then passed through ToTitelCase, e.g. Rotor_Blocked becomes "Rotor
                // Blocked" before casing. For a shared value Enum.GetName returns one of the
                // names, so UNDERVOLTAGE_17V may get Communication_Error_GOC's name (both 32).
                if (string.IsNullOrWhiteSpace(name))
                {
                    Name = Enum.GetName(typeof(StateBits), stateBit).Replace('_', ' ').ToTitelCase();
                }
                else
                {
                    Name = name;
                }

                ShowInStatus = showInStatus;
            }

            public bool Compatible(Version_t version)
            {
                return version.InRange(VersionMin, VersionMax);
            }
        }

        /// <summary>
        /// The table below uses only Alarm, Warning, Error and Status, so the other categories
        /// match no row.
        /// </summary>
        enum StatusBitSignalType
        {
            None, Warning, Alarm, Pulse, Status, Overloade, Error, Info
        }

        /// <summary>
        /// Row order matters because GetActualStateBits and ToString(StateBits) take the first
        /// compatible row for a bit. Brake_Chopper_Fault has rows for 202–299 and for 400 to
        /// MaxValue, so the version chooses between the Warning row and the Alarm row named "STO
        /// Fault". UNDERVOLTAGE_17V has a Pump row listed before a Grid row, so where both are
        /// compatible the Pump row is picked.
        /// </summary>
        static readonly StatusBitInfo[] StatusBitInfoList =
        {
            //StateBits register,   Version_t VersionMin,       Version_t VersionMax,       StatusBitSignalType SinalType,      HWType HWType,              string name,    bool ShowInStatus

            new StatusBitInfo(  StateBits.V_LO_Alarm,                       (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      "V LO Alarm",                       true    ),
            new StatusBitInfo(  StateBits.V_HI_Alarm,                       (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.I_HI_Alarm,                       (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      "I HI Alarm",                       true    ),
            new StatusBitInfo(  StateBits.Temperature_High,                 (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.Input_Phase_Error,                (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Error,          HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.Rotor_Blocked,                    (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Error,          HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.Current_Limit,                    (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Driver,      "Current Limit",                    true    ),
            new StatusBitInfo(  StateBits.Voltage_Limit,                    (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      "Voltage Limit",                    true    ),
            new StatusBitInfo(  StateBits.Rotor_Direction_Fault,            (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.EEPROM_Error,                     (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Driver,      "EEPROM Error",                     true    ),
            new StatusBitInfo(  StateBits.Internal_Stop,                    (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.Earth_Fault,                      (Version_t)(ushort)203,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      "Earth Fault",                      true    ),
            new StatusBitInfo(  StateBits.Brake_Chopper_Fault,              (Version_t)(ushort)202,         (Version_t)(ushort)299,         StatusBitSignalType.Warning,        HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.Brake_Chopper_Fault,              (Version_t)(ushort)400,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      "STO Fault",                        true    ),
            new StatusBitInfo(  StateBits.Motor_Phase_Error,                (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.Communication_Error_MOC,          (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      "Communication Error MOC",          true    ),
            new StatusBitInfo(  StateBits.V_Ripple,                         (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Driver,      "V ripple",                         true    ),
            new StatusBitInfo(  StateBits.Digital_Input_1,                  (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Status,         HWType.Driver,      null,                               false   ),
            new StatusBitInfo(  StateBits.Digital_Input_2,                  (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Status,         HWType.Driver,      null,                               false   ),
            new StatusBitInfo(  StateBits.Ext_24V_Supply_Overload,          (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      "Ext 24V Supply Overload",          true    ),
            new StatusBitInfo(  StateBits.MOC_In_Bootloader,                (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      "MOC In Bootloader",                true    ),
            new StatusBitInfo(  StateBits.DigitalInput3_IOM,                (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Status,         HWType.Driver,      "Digital Input3 IOM",               false   ),
            new StatusBitInfo(  StateBits.DigitalInput4_IOM,                (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Status,         HWType.Driver,      "Digital Input4 IOM",               false   ),
            new StatusBitInfo(  StateBits.Communication_Error_IOM,          (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Driver,      "Communication Error IOM",          true    ),
            new StatusBitInfo(  StateBits.Motor_Overheat_IOM,               (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Alarm,          HWType.Driver,      "Motor Overheat IOM",               true    ),
            new StatusBitInfo(  StateBits.Windmilling,                      (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.Rotation_Ok,                      (Version_t)(ushort)202,         Version_t.MaxValue,             StatusBitSignalType.Status,         HWType.Driver,      "Rotation Ok",                      false   ),
            new StatusBitInfo(  StateBits.IO_Config_Mismatch,               (Version_t)(ushort)203,         Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Driver,      "IO Config Mismatch",               true    ),
            new StatusBitInfo(  StateBits.Config_Write_Attempt,             (Version_t)(ushort)206,         Version_t.MaxValue,             StatusBitSignalType.Status,         HWType.Driver,      null,                               true    ),
            new StatusBitInfo(  StateBits.Unsaved_User_Data,                (Version_t)(ushort)208,         Version_t.MaxValue,             StatusBitSignalType.Status,         HWType.Driver,      null,                               false   ),
            new StatusBitInfo(  StateBits.I_in_Limit,                       Version_t.MinValue,             Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Pump,        null,                               true    ),
            new StatusBitInfo(  StateBits.LowSpeed,                         Version_t.MinValue,             Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Pump,        null,                               true    ),
            new StatusBitInfo(  StateBits.PreheatActive,                    Version_t.MinValue,             Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Pump,        null,                               true    ),
            new StatusBitInfo(  StateBits.UNDERVOLTAGE_17V,                 Version_t.MinValue,             Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Pump,        null,                               true    ),
            new StatusBitInfo(  StateBits.UNDERVOLTAGE_17V,                 (Version_t)(ushort)251,         (Version_t)(ushort)299,         StatusBitSignalType.Warning,        HWType.Grid,        null,                               true    ),
            new StatusBitInfo(  StateBits.DigitalOutAsInput_3,              (Version_t)(ushort)251,         (Version_t)(ushort)299,         StatusBitSignalType.Status,         HWType.Grid,        null,                               false   ),
            new StatusBitInfo(  StateBits.STO_Test_Failed,                  (Version_t)(ushort)251,         (Version_t)(ushort)299,         StatusBitSignalType.Alarm,          HWType.Grid,        null,                               true    ),
            new StatusBitInfo(  StateBits.TachWasLow,                       (Version_t)(ushort)251,         (Version_t)(ushort)299,         StatusBitSignalType.Alarm,          HWType.Grid,        null,                               true    ),
            new StatusBitInfo(  StateBits.GOC_OverCurrent_Fault,            (Version_t)(ushort)251,         (Version_t)(ushort)299,         StatusBitSignalType.Alarm,          HWType.Grid,        null,                               true    ),
            new StatusBitInfo(  StateBits.GOC_Earth_Fault,                  (Version_t)(ushort)251,         (Version_t)(ushort)299,         StatusBitSignalType.Alarm,          HWType.Grid,        null,                               true    ),
            new StatusBitInfo(  StateBits.DIGITAL_INPUT_5_AOC,              (Version_t)(ushort)400,         Version_t.MaxValue,             StatusBitSignalType.Status,         HWType.Driver,      null,                               false   ),
            new StatusBitInfo(  StateBits.STO_Test_Failed,                  (Version_t)(ushort)400,         Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Driver,      "STO Test Failed",                  true    ),
            new StatusBitInfo(  StateBits.COOLING_FAN_MISSING,              (Version_t)(ushort)400,         Version_t.MaxValue,             StatusBitSignalType.Warning,        HWType.Driver,      null,                               true    ),
        };

        /// <summary>
        /// True if any compatible Error row has its bit set. In this table only Input_Phase_Error
        /// and Rotor_Blocked are Error rows.
        /// </summary>
        public bool ThereIsAnError()
        {
            return StatusBitInfoList.Where((s) => s.Compatible(Version) && s.SinalType == StatusBitSignalType.Error)
            .Any((s) => this[s.StateBit]);
        }

        /// <summary>
        /// The same scan for Warning rows.
        /// </summary>
        public bool ThereIsAnWarning()
        {
            return StatusBitInfoList.Where((s) => s.Compatible(Version) && s.SinalType == StatusBitSignalType.Warning)
            .Any((s) => this[s.StateBit]);
        }

        /// <summary>
        /// The same scan for Alarm rows. At version 400 or above, a set bit 12 counts here through
        /// the "STO Fault" row; within 202–299 it falls under the Warning row instead.
        /// </summary>
        public bool ThereIsAnAlarm()
        {
            return StatusBitInfoList.Where((s) => s.Compatible(Version) && s.SinalType == StatusBitSignalType.Alarm)
            .Any((s) => this[s.StateBit]);
        }

        /// <summary>
        /// Returns the names of set bits flagged ShowInStatus, one row per bit, in table order.
        /// Input bits such as Digital_Input_1 are flagged false and never appear.
        /// </summary>
        public string[] GetStatus()
        {
            return GetActualStateBits().Where((s) => s.ShowInStatus && this[s.StateBit])
            .Select((s) => s.Name).ToArray();
        }

        /// <summary>
        /// Uses the first compatible row's name, falling back to the derived-name rule when no row
        /// is compatible or the name is blank. Example: STO_Error equals 12, so at version 400 or
        /// above it matches the Brake_Chopper_Fault row and returns "STO Fault".
        /// </summary>
        public string ToString(StateBits state)
        {
            var result = StatusBitInfoList.Where((s) => s.StateBit == state && s.Compatible(Version)).ToList();

            if (result.Count == 0 || string.IsNullOrWhiteSpace(result[0].Name))
            {
                return Enum.GetName(typeof(StateBits), state).Replace('_', ' ').ToTitelCase();
            }

            return result[0].Name;
        }

        public override string ToString()
        {
            // Returns an empty string when no listed bit is set.
            return string.Join(", ", GetStatus());
        }

        /// <summary>
        /// Filters by version and keeps the first row of each StateBits group. GroupBy keeps groups
        /// in order of first appearance and rows in their original order, so the result follows
        /// table order. The header and the values both come from here, so their columns line up as
        /// long as Version is unchanged between the calls.
        /// </summary>
        List<StatusBitInfo> GetActualStateBits()
        {
            return StatusBitInfoList.Where((s) => s.Compatible(Version)).GroupBy((s) => s.StateBit).Select((g) => g.First()).ToList();
        }

        public string GetCSVHeader()
        {
            // Joins the names with "; ", the same separator GetCsv uses.
            return string.Join("; ", GetActualStateBits().Select((s) => s.Name));
        }

        public string GetCsv()
        {
            // Writes one '1' or '0' per header column. With only V_LO_Alarm set, and V_LO_Alarm,
            // V_HI_Alarm and I_HI_Alarm compatible, the line begins "1; 0; 0".
            return string.Join("; ", GetActualStateBits().Select((s) => this[s.StateBit] ? '1' : '0'));
        }
    }
}
