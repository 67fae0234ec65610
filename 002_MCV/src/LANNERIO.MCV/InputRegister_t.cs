/*
 * Holds a snapshot of a drive's input registers as a raw ushort array, sized by MCV according to a
 * firmware version, and reads and writes it through an int or InputRegister indexer. Typed
 * properties reinterpret single registers as versions, variant wrappers or signed numbers, or
 * combine several registers into an operating time, an energy total or a ripple percentage. A
 * static table lists each register with the version range and hardware type it belongs to and a
 * display name. GetCSVHeader and GetCSV both filter that table by the instance's Version alone, so
 * a header and a row from the same instance line up column for column.
 */
using LANNERIO.DataTypes;
using LANNERIO.DV.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNERIO.MCV
{
    public class InputRegister_t
    {
        /// <summary>
        /// Backing store for all registers; its length decides which indexes are readable. Reads
        /// past the end yield 0, but writes past the end throw IndexOutOfRangeException.
        /// </summary>
        private ushort[] data;
        /// <summary>
        /// Only the constructors assign this, so it is fixed for the life of an instance; the
        /// parameterless constructor leaves it at the type's default value.
        /// </summary>
        public Version_t Version { get; private set; }
        /// <summary>
        /// Sizes the array with the maximum count MCV reports and leaves Version unset, which
        /// affects TotalPowerConsumption_kWh and the CSV filtering.
        /// </summary>
        public InputRegister_t()
        {
            data = new ushort[MCV.GetInputRegisterCountMax()];
        }
        public InputRegister_t(Version_t ver)
        {
            data = new ushort[MCV.GetInputRegisterCount(ver)];
            Version = ver;
        }
        /// <summary>
        /// Keeps the caller's array by reference with no copy or length check, so later changes to
        /// that array show through this instance and the other way round.
        /// </summary>
        public InputRegister_t(Version_t ver, ushort[] data)
        {
            this.data = data;
            Version = ver;
        }
        /// <summary>
        /// Builds an instance for another version from an existing one, keeping the register values
        /// that fit into the new size.
        /// </summary>
        public InputRegister_t(Version_t ver, InputRegister_t inputRegister)
        {
            // With a null source, data stays null and Array.Resize below creates a fresh
            // zero-filled array of the target size.
            if (inputRegister != null)
            {
                data = inputRegister.data;
            }
            // When the length already matches, Array.Resize leaves the array as it is, so this
            // instance then shares its array with the source. Otherwise a new array is made: the
            // leading values are copied, and it is truncated or padded with zeros.
            Array.Resize<ushort>(ref data, MCV.GetInputRegisterCount(ver));
            Version = ver;
        }
        /// <summary>
        /// Enum-based access; each InputRegister value is used directly as the array index.
        /// </summary>
        public ushort this[InputRegister register]
        {
            get { return this[(int)register]; }
            set { this[(int)register] = value; }
        }
        public ushort this[int register]
        {
            get
            {
                // Indexes at or beyond the array length read as 0, so registers an older version
                // lacks just return zero. A negative index still passes this test and throws on
                // the array access.
                if (register < data.Length)
                {
                    return data[register];
                }
                else
                {
                    return 0;
                }
            }
            // No bounds check here, unlike the getter.
            set { data[register] = value; }
        }
        public bool RotationsInHz()
        {
            // The drive type register value is passed to HoldingRegister_t, which decides whether
            // rotations are given in Hz.
            return HoldingRegister_t.RotationsInHz(this[InputRegister.DRIVE_TYPE]);
        }
        /// <summary>
        /// Combines three ushort counters into kWh. For example, MWh=2, kWh=345, Wh=678 gives 2000
        /// + 345 + 0.678 = 2345.678. No input can overflow a float, but at large totals the Wh part
        /// drops below float precision.
        /// </summary>
        public static float GetTotalPowerConsumtion(ushort Wh, ushort kWh, ushort MWh)
        {
            return MWh * 1000f + kWh + Wh * 0.001f;
        }
        public float TotalPowerConsumption_kWh
        {
            get
            {
                // The three energy registers are listed from V_2074 onward, so earlier versions
                // report 0 instead of reading unrelated values.
                if (Version >= Version_t.V_2074)
                {
                    return GetTotalPowerConsumtion(this[InputRegister.TOTAL_POWER_CONSUMPTION_Wh],
                                                    this[InputRegister.TOTAL_POWER_CONSUMPTION_kWh],
                                                    this[InputRegister.TOTAL_POWER_CONSUMPTION_MWh]);
                }
                else
                {
                    return 0f;
                }
            }
        }


        /// <summary>
        /// Order here is the column order of GetCSVHeader and GetCSV. Entries without a name
        /// argument get a name derived from the enum member, and the hardware type is stored but
        /// not consulted by any filtering in this class.
        /// </summary>
        private static readonly InputRegisterInfo[] InputRegisterInfoList = new InputRegisterInfo[]{
            new InputRegisterInfo(InputRegister.DRIVE_TYPE, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.AOC_SW_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.MOC_SW_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.PRC_OUT, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.RPM_OUT, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.INT_TEMPERATURE, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.VOLTAGE_IN, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.I_OUT, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.POWER_IN, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.I_DC_BUS, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.DRIFT_MIN, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL, "Operation minutes"),
            new InputRegisterInfo(InputRegister.DRIFT_DAYS, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL, "Operation days"),
            new InputRegisterInfo(InputRegister.U_RIPPLE_BUS, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.CONTROLLER_CONFIG_VARIANT, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.CONTROLLER_CONFIG_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.EXTERN_SET, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.POWER_SUPPLY_V, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.OVER_VOLTAGE_COUNT, Version_t.V_2080, Version_t.MaxValue, HWType.HW_ALL, "ISR execution time"),
            new InputRegisterInfo(InputRegister.AOC_SW_VARIANT, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.AOC_BOOT_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.MOC_BOOT_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.MOTOR_CONFIG_VARIANT, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.MOTOR_CONFIG_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.FAN_CONFIG_VARIANT, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.FAN_CONFIG_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.USER_DATA_VARIANT, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.USER_DATA_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.IOM_SW_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.V_DC_Bus, Version_t.V_2030, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.V_MotorRMS, Version_t.V_2030, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.POWER_IN_UNFILTERT, Version_t.V_2060, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.TOTAL_POWER_CONSUMPTION_Wh, Version_t.V_2074, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.TOTAL_POWER_CONSUMPTION_kWh, Version_t.V_2074, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.TOTAL_POWER_CONSUMPTION_MWh, Version_t.V_2074, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.CUE_VERSION, Version_t.V_2160, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HMI_SOFTWARE_VERSION, Version_t.V_2160, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.BAC_DEVICEID_HI, Version_t.V_2500, Version_t.MaxValue, HWType.HW_BOB3),
            new InputRegisterInfo(InputRegister.BACNET_VERSION, Version_t.V_2500, Version_t.MaxValue, HWType.HW_BOB3),
            new InputRegisterInfo(InputRegister.GOC_SW_VERSION, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.GOC_BOOT_VERSION, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.GOC_INTERN_TEMP, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.GOC_U_RMS, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.GRID_CONFIG_VARIANT, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.GRID_CONFIG_VERSION, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.VIN_L1_GND, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.VIN_L2_GND, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.VIN_L3_GND, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.VIBRATIONX, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.VIBRATIONY, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.VIBRATIONZ, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.VIBRATION_SUM, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.VIBRATION_SW, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.THERMISTOR_TEMP, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4, "AOC Thermist. Temp"),
            new InputRegisterInfo(InputRegister.STO_STATUS, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4, "STO Status"),
            new InputRegisterInfo(InputRegister.CURRENT_TIME_LOW, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.CURRENT_TIME_HIGH, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.COOLING_FAN_SPEED, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.PCB_TEMP, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
        };

        /// <summary>
        /// One row of the register table: the register, the version bounds passed to
        /// Version_t.InRange, a hardware type and the CSV column name.
        /// </summary>
        private struct InputRegisterInfo
        {
            public InputRegister InputRegister;
            public Version_t VersionMin;
            public Version_t VersionMax;
            public HWType HWType;
            public string Name;
            public InputRegisterInfo(InputRegister inputRegister,
                                     Version_t versionMin,
                                     Version_t versionMax,
                                     HWType HWType,
                                     string name)
            {
                InputRegister = inputRegister;
                VersionMin = versionMin;
                VersionMax = versionMax;
                this.HWType = HWType;
                // A null, empty or whitespace-only name falls back to the enum member name, with
                // underscores turned into spaces, passed through ToTitelCase.
                if (string.IsNullOrWhiteSpace(name))
                {
                    Name = Enum.GetName(typeof(InputRegister), inputRegister).Replace('_', ' ').ToTitelCase();
                }
                else
                {
                    Name = name;
                }
            }
            /// <summary>
            /// Convenience overload that passes a null name, so the name is derived from the enum
            /// member.
            /// </summary>
            public InputRegisterInfo(InputRegister inputRegister,
                                     Version_t versionMin,
                                     Version_t versionMax,
                                     HWType HWType)
                : this(inputRegister, versionMin, versionMax, HWType, null) { }
            /// <summary>
            /// Checks only the version bounds; HWType plays no part, so hardware-specific registers
            /// appear for any hardware within the version range.
            /// </summary>
            public bool Compatible(Version_t version)
            {
                return version.InRange(VersionMin, VersionMax);
            }
        }

        /// <summary>
        /// Wraps the raw register in a UserConfigVariant on every read and writes back the
        /// wrapper's RAW value; the returned object is a new instance each time, not a live view.
        /// </summary>
        public UserConfigVariant UserConfigVariant
        {
            get { return new UserConfigVariant(this[InputRegister.USER_DATA_VARIANT]); }
            set { this[InputRegister.USER_DATA_VARIANT] = value.RAW; }
        }
        /// <summary>
        /// Raw register value cast straight to Version_t; the same pattern repeats for the other
        /// software, boot and config version properties below.
        /// </summary>
        public Version_t AOC_SW_Version
        {
            get { return (Version_t)this[InputRegister.AOC_SW_VERSION]; }
            set { this[InputRegister.AOC_SW_VERSION] = (ushort)value; }
        }
        public Version_t MOC_SW_Version
        {
            get { return (Version_t)this[InputRegister.MOC_SW_VERSION]; }
            set { this[InputRegister.MOC_SW_VERSION] = (ushort)value; }
        }
        public Version_t GOC_SW_Version
        {
            get { return (Version_t)this[InputRegister.GOC_SW_VERSION]; }
            set { this[InputRegister.GOC_SW_VERSION] = (ushort)value; }
        }
        public Version_t IOM_SW_Version
        {
            get { return (Version_t)this[InputRegister.IOM_SW_VERSION]; }
            set { this[InputRegister.IOM_SW_VERSION] = (ushort)value; }
        }
        public Version_t ControllerConfigVersion
        {
            get { return (Version_t)this[InputRegister.CONTROLLER_CONFIG_VERSION]; }
            set { this[InputRegister.CONTROLLER_CONFIG_VERSION] = (ushort)value; }
        }
        public Version_t AOC_BootVersion
        {
            get { return (Version_t)this[InputRegister.AOC_BOOT_VERSION]; }
            set { this[InputRegister.AOC_BOOT_VERSION] = (ushort)value; }
        }
        public Version_t MOC_BootVersion
        {
            get { return (Version_t)this[InputRegister.MOC_BOOT_VERSION]; }
            set { this[InputRegister.MOC_BOOT_VERSION] = (ushort)value; }
        }
        public Version_t GOC_BootVersion
        {
            get { return (Version_t)this[InputRegister.GOC_BOOT_VERSION]; }
            set { this[InputRegister.GOC_BOOT_VERSION] = (ushort)value; }
        }

        public Version_t MotorConfigVersion
        {
            get { return (Version_t)this[InputRegister.MOTOR_CONFIG_VERSION]; }
            set { this[InputRegister.MOTOR_CONFIG_VERSION] = (ushort)value; }
        }
        public Version_t FanConfigVersion
        {
            get { return (Version_t)this[InputRegister.FAN_CONFIG_VERSION]; }
            set { this[InputRegister.FAN_CONFIG_VERSION] = (ushort)value; }
        }
        public Version_t UserConfigVersion
        {
            get { return (Version_t)this[InputRegister.USER_DATA_VERSION]; }
            set { this[InputRegister.USER_DATA_VERSION] = (ushort)value; }
        }
        public Version_t HMISoftwareVersion
        {
            get { return (Version_t)this[InputRegister.HMI_SOFTWARE_VERSION]; }
            set { this[InputRegister.HMI_SOFTWARE_VERSION] = (ushort)value; }
        }
        /// <summary>
        /// The BACnet version register is read as a Version3_t instead of a Version_t.
        /// </summary>
        public Version3_t BACnetSoftwareVersion
        {
            get { return (Version3_t)this[InputRegister.BACNET_VERSION]; }
            set { this[InputRegister.BACNET_VERSION] = (ushort)value; }
        }

        /// <summary>
        /// Same wrap-on-read, RAW-on-write pattern as UserConfigVariant, also used for the motor,
        /// fan and grid variants below.
        /// </summary>
        public ControllerConfigVariant ControllerConfigVariant
        {
            get { return new ControllerConfigVariant(this[InputRegister.CONTROLLER_CONFIG_VARIANT]); }
            set { this[InputRegister.CONTROLLER_CONFIG_VARIANT] = value.RAW; }
        }
        public Product_ID AOCSoftwareVariant
        {
            get { return (Product_ID)this[InputRegister.AOC_SW_VARIANT]; }
            set { this[InputRegister.AOC_SW_VARIANT] = (ushort)value; }
        }
        public MotorFanConfigVariant MotorConfigVariant
        {
            get { return new MotorFanConfigVariant(this[InputRegister.MOTOR_CONFIG_VARIANT]); }
            set { this[InputRegister.MOTOR_CONFIG_VARIANT] = value.RAW; }
        }
        public MotorFanConfigVariant FanConfigVariant
        {
            get { return new MotorFanConfigVariant(this[InputRegister.FAN_CONFIG_VARIANT]); }
            set { this[InputRegister.FAN_CONFIG_VARIANT] = value.RAW; }
        }
        public GridConfigVariant GridConfigVariant
        {
            get { return new GridConfigVariant(this[InputRegister.GRID_CONFIG_VARIANT]); }
            set { this[InputRegister.GRID_CONFIG_VARIANT] = value.RAW; }
        }
        public Version_t GridConfigVersion
        {
            get { return (Version_t)this[InputRegister.GRID_CONFIG_VERSION]; }
            set { this[InputRegister.GRID_CONFIG_VERSION] = (ushort)value; }
        }

        /// <summary>
        /// Reinterprets the unsigned register as two's complement, so 0xFFF6 (65526) reads as -10.
        /// This matches SignedDataType.
        /// </summary>
        public short Temperature
        {
            get { return (short)this[InputRegister.INT_TEMPERATURE]; }
            set { this[InputRegister.INT_TEMPERATURE] = (ushort)value; }
        }
        /// <summary>
        /// Also cast to short, so a raw 65535 reads as -1, although SignedDataType reports only
        /// INT_TEMPERATURE as signed.
        /// </summary>
        public short RPMout
        {
            get { return (short)this[InputRegister.RPM_OUT]; }
            set { this[InputRegister.RPM_OUT] = (ushort)value; }
        }
        /// <summary>
        /// Days from DRIFT_DAYS plus minutes from DRIFT_MIN; TimeSpan normalises the minutes, so
        /// days=3 and minutes=90 give 3.01:30:00. Read-only, since the value spans two registers.
        /// </summary>
        public TimeSpan OperatingTime
        {
            get { return new TimeSpan(this[InputRegister.DRIFT_DAYS], 0, this[InputRegister.DRIFT_MIN], 0); }
        }
        /// <summary>
        /// Passes the low word first and the high word second to OJTimeStamp, which builds the time
        /// from that pair.
        /// </summary>
        public OJTimeStamp DriveTime
        {
            get { return new OJTimeStamp(new ushort[] { this[InputRegister.CURRENT_TIME_LOW], this[InputRegister.CURRENT_TIME_HIGH] }); }
        }
        /// <summary>
        /// Ripple as a percentage of the DC bus voltage. For example, ripple 12 on a bus of 600
        /// gives 12 / 600 * 100 = 2. A zero bus reading, which is also what versions without
        /// V_DC_Bus return, yields 100 instead of dividing by zero.
        /// </summary>
        public float RelativeDCBusRipple
        {
            get
            {
                float value = this[InputRegister.U_RIPPLE_BUS];
                float dC = this[InputRegister.V_DC_Bus];
                if (dC == 0) return 100f;
                return value / dC * 100;
            }
        }

        /// <summary>
        /// Rebuilt on each call. Because Version cannot change after construction, every call on
        /// one instance returns the same registers in table order.
        /// </summary>
        private List<InputRegisterInfo> GetActualInputRegisters()
        {
            return InputRegisterInfoList.Where(s => s.Compatible(this.Version)).ToList();
        }

        /// <summary>
        /// Column names are joined with "; ". The header has the same filter and order as GetCSV,
        /// so the two always pair up for a given instance.
        /// </summary>
        public string GetCSVHeader()
        {
            return string.Join("; ", GetActualInputRegisters().Select(s => s.Name));
        }
        /// <summary>
        /// Writes every value as its raw unsigned number, so a temperature of -10 appears as 65526.
        /// SignedDataType is available to callers that need to reinterpret signed columns.
        /// </summary>
        public string GetCSV()
        {
            return string.Join("; ", GetActualInputRegisters().Select(s => this[s.InputRegister].ToString()));
        }

        /// <summary>
        /// Only INT_TEMPERATURE is reported as signed; every other register, RPM_OUT included,
        /// returns false.
        /// </summary>
        public static bool SignedDataType(InputRegister reg)
        {
            if (reg == InputRegister.INT_TEMPERATURE)
            { return true; }

            return false;
        }
    }
}
