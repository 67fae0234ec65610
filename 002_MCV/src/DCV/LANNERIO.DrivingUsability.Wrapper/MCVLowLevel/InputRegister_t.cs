using LANNERIO.DataTypes;
using LANNERIO.DV.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNERIO.MCV
{
    public class InputRegister_t
    {
        private ushort[] data;
        public Version_t Version { get; private set; }
        public InputRegister_t()
        {
            data = new ushort[MCV.GetInputRegisterCountMax()];
        }
        public InputRegister_t(Version_t ver)
        {
            data = new ushort[MCV.GetInputRegisterCount(ver)];
            Version = ver;
        }
        public InputRegister_t(Version_t ver, ushort[] data)
        {
            this.data = data;
            Version = ver;
        }
        public InputRegister_t(Version_t ver, InputRegister_t inputRegister)
        {
            if (inputRegister != null)
            {
                data = inputRegister.data;
                Array.Resize<ushort>(ref data, MCV.GetInputRegisterCount(ver));
            }
            Version = ver;
        }
        public ushort this[InputRegister register]
        {
            get { return this[(int)register]; }
            set { this[(int)register] = value; }
        }
        public ushort this[int register]
        {
            get
            {
                if (register < data.Length)
                {
                    return data[register];
                }
                else
                {
                    return 0;
                }
            }
            set { data[register] = value; }
        }
        public bool RotationsInHz()
        {
            return HoldingRegister_t.RotationsInHz(this[InputRegister.HR_RPM_CALC_CONFIG]);
        }
        public static float GetTotalPowerConsumtion(ushort Wh, ushort kWh, ushort MWh)
        {
            return MWh * 1000f + kWh + Wh * 0.001f;
        }
        public float TotalPowerConsumption_kWh
        {
            get
            {
                if (Version >= Version_t.V_2074)
                {
                    return GetTotalPowerConsumtion(this[InputRegister.NVM_WH_CONSUMED],
                                                    this[InputRegister.NVM_KWH_CONSUMED],
                                                    this[InputRegister.NVM_MWH_CONSUMED]);
                }
                else
                {
                    return 0f;
                }
            }
        }


        private static readonly InputRegisterInfo[] InputRegisterInfoList = new InputRegisterInfo[]{
            new InputRegisterInfo(InputRegister.HR_RPM_CALC_CONFIG, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.IV_AOC_SW, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.IV_MOC_SW, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_CTRL_MODE, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.IR_RPM_OUT, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.INT_TEMPERATURE, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.IH_TEMP_DRIVE, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_TARGET_RPM, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_CTL_MODE_2, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.SAFE_BY_HEALTH, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.RTC_ON_TIME_MINUTES, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL, "Operation minutes"),
            new InputRegisterInfo(InputRegister.RTC_ON_TIME_DAYS, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL, "Operation days"),
            new InputRegisterInfo(InputRegister.DCBUS_RIPPLE_VOLTAGE, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_CONTROLLER_CONFIG, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_CONTROLLER_CONFIG_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_DC_BUS_VOLTAGE_CONFIG, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.IH_TEMP_VSENSOR, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.CLKCFG_ISR_DURATION, Version_t.V_2080, Version_t.MaxValue, HWType.HW_ALL, "ISR execution time"),
            new InputRegisterInfo(InputRegister.AOC_PRODUCT_ID, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.AOC_BOOTLOADER_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.MOC_BOOTLOADER_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_MOTOR_CONFIG, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HW_MOTOR_TYPE_ID, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_FAN_CONFIG, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HW_CAB_FAN_TYPE_ID, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_USER_CONFIG_0, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.HR_USER_CONFIG_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.IOM_SOFTWARE_VERSION, Version_t.V_2022, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.DCBUS_VOLTAGE_OUT, Version_t.V_2030, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.NVM_HOURS_CONSUMED, Version_t.V_2030, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.CONFIG_OPERATING_HOURS, Version_t.V_2060, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.NVM_WH_CONSUMED, Version_t.V_2074, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.NVM_KWH_CONSUMED, Version_t.V_2074, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.NVM_MWH_CONSUMED, Version_t.V_2074, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.CUE_VERSION, Version_t.V_2160, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.SW_VERSION_MINOR, Version_t.V_2160, Version_t.MaxValue, HWType.HW_ALL),
            new InputRegisterInfo(InputRegister.BAC_DEVICEID_HI, Version_t.V_2500, Version_t.MaxValue, HWType.HW_BOB3),
            new InputRegisterInfo(InputRegister.BAC_IV_SW, Version_t.V_2500, Version_t.MaxValue, HWType.HW_BOB3),
            new InputRegisterInfo(InputRegister.GOC_SW_VERSION, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.GOC_BOOTLOADER_VERSION, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.GOC_SW_VERSION_MINOR, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.BUSBOARD_SFF_CNT, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.GRID_CONFIG, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.GOC_SSM_SETTINGS, Version_t.V_2510, Version_t.V_2990, HWType.HW_BOB2),
            new InputRegisterInfo(InputRegister.IR_RPM_TS_NVM_TOTALHOURS, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.IR_RPM_TS_NVM_MOTOROPERATIONSTATE, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.IR_RPM_TS_NVM_MOTORRUNNINGHOURS, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.IR_RPM_TS_NVM_MOTORTEMPERATUR, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.IR_RPM_TS_NVM_MOTORPOWER, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.IR_RPM_TS_NVM_MOTORSPEED, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.INT_CONSUMED_POWER, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.BAC_DEVICEID_LO, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.INT_AOC_TEMP, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4, "AOC Thermist. Temp"),
            new InputRegisterInfo(InputRegister.STO_STATUS, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4, "STO Status"),
            new InputRegisterInfo(InputRegister.SW_TS_HI, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.SW_TS_LOW, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.BAC_CBCONFIG, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
            new InputRegisterInfo(InputRegister.BAC_HW_CONFIG, Version_t.V_4000, Version_t.MaxValue, HWType.HW_BOB4),
        };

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
                if (string.IsNullOrWhiteSpace(name))
                {
                    Name = Enum.GetName(typeof(InputRegister), inputRegister).Replace('_', ' ').ToTitelCase();
                }
                else
                {
                    Name = name;
                }
            }
            public InputRegisterInfo(InputRegister inputRegister,
                                     Version_t versionMin,
                                     Version_t versionMax,
                                     HWType HWType)
                : this(inputRegister, versionMin, versionMax, HWType, null) { }
            public bool Compatible(Version_t version)
            {
                return version.InRange(VersionMin, VersionMax);
            }
        }

        public UserConfigVariant UserConfigVariant
        {
            get { return new UserConfigVariant(this[InputRegister.HR_USER_CONFIG_0]); }
            set { this[InputRegister.HR_USER_CONFIG_0] = value.RAW; }
        }
        public Version_t AOC_SW_Version
        {
            get { return (Version_t)this[InputRegister.IV_AOC_SW]; }
            set { this[InputRegister.IV_AOC_SW] = (ushort)value; }
        }
        public Version_t MOC_SW_Version
        {
            get { return (Version_t)this[InputRegister.IV_MOC_SW]; }
            set { this[InputRegister.IV_MOC_SW] = (ushort)value; }
        }
        public Version_t GOC_SW_Version
        {
            get { return (Version_t)this[InputRegister.GOC_SW_VERSION]; }
            set { this[InputRegister.GOC_SW_VERSION] = (ushort)value; }
        }
        public Version_t IOM_SW_Version
        {
            get { return (Version_t)this[InputRegister.IOM_SOFTWARE_VERSION]; }
            set { this[InputRegister.IOM_SOFTWARE_VERSION] = (ushort)value; }
        }
        public Version_t ControllerConfigVersion
        {
            get { return (Version_t)this[InputRegister.HR_CONTROLLER_CONFIG_VERSION]; }
            set { this[InputRegister.HR_CONTROLLER_CONFIG_VERSION] = (ushort)value; }
        }
        public Version_t AOC_BootVersion
        {
            get { return (Version_t)this[InputRegister.AOC_BOOTLOADER_VERSION]; }
            set { this[InputRegister.AOC_BOOTLOADER_VERSION] = (ushort)value; }
        }
        public Version_t MOC_BootVersion
        {
            get { return (Version_t)this[InputRegister.MOC_BOOTLOADER_VERSION]; }
            set { this[InputRegister.MOC_BOOTLOADER_VERSION] = (ushort)value; }
        }
        public Version_t GOC_BootVersion
        {
            get { return (Version_t)this[InputRegister.GOC_BOOTLOADER_VERSION]; }
            set { this[InputRegister.GOC_BOOTLOADER_VERSION] = (ushort)value; }
        }

        public Version_t MotorConfigVersion
        {
            get { return (Version_t)this[InputRegister.HW_MOTOR_TYPE_ID]; }
            set { this[InputRegister.HW_MOTOR_TYPE_ID] = (ushort)value; }
        }
        public Version_t FanConfigVersion
        {
            get { return (Version_t)this[InputRegister.HW_CAB_FAN_TYPE_ID]; }
            set { this[InputRegister.HW_CAB_FAN_TYPE_ID] = (ushort)value; }
        }
        public Version_t UserConfigVersion
        {
            get { return (Version_t)this[InputRegister.HR_USER_CONFIG_VERSION]; }
            set { this[InputRegister.HR_USER_CONFIG_VERSION] = (ushort)value; }
        }
        public Version_t HMISoftwareVersion
        {
            get { return (Version_t)this[InputRegister.SW_VERSION_MINOR]; }
            set { this[InputRegister.SW_VERSION_MINOR] = (ushort)value; }
        }
        public Version3_t BACnetSoftwareVersion
        {
            get { return (Version3_t)this[InputRegister.BAC_IV_SW]; }
            set { this[InputRegister.BAC_IV_SW] = (ushort)value; }
        }

        public ControllerConfigVariant ControllerConfigVariant
        {
            get { return new ControllerConfigVariant(this[InputRegister.HR_CONTROLLER_CONFIG]); }
            set { this[InputRegister.HR_CONTROLLER_CONFIG] = value.RAW; }
        }
        public Product_ID AOCSoftwareVariant
        {
            get { return (Product_ID)this[InputRegister.AOC_PRODUCT_ID]; }
            set { this[InputRegister.AOC_PRODUCT_ID] = (ushort)value; }
        }
        public MotorFanConfigVariant MotorConfigVariant
        {
            get { return new MotorFanConfigVariant(this[InputRegister.HR_MOTOR_CONFIG]); }
            set { this[InputRegister.HR_MOTOR_CONFIG] = value.RAW; }
        }
        public MotorFanConfigVariant FanConfigVariant
        {
            get { return new MotorFanConfigVariant(this[InputRegister.HR_FAN_CONFIG]); }
            set { this[InputRegister.HR_FAN_CONFIG] = value.RAW; }
        }
        public GridConfigVariant GridConfigVariant
        {
            get { return new GridConfigVariant(this[InputRegister.GRID_CONFIG]); }
            set { this[InputRegister.GRID_CONFIG] = value.RAW; }
        }
        public Version_t GridConfigVersion
        {
            get { return (Version_t)this[InputRegister.GOC_SSM_SETTINGS]; }
            set { this[InputRegister.GOC_SSM_SETTINGS] = (ushort)value; }
        }

        public short Temperature
        {
            get { return (short)this[InputRegister.INT_TEMPERATURE]; }
            set { this[InputRegister.INT_TEMPERATURE] = (ushort)value; }
        }
        public short RPMout
        {
            get { return (short)this[InputRegister.IR_RPM_OUT]; }
            set { this[InputRegister.IR_RPM_OUT] = (ushort)value; }
        }
        public TimeSpan OperatingTime
        {
            get { return new TimeSpan(this[InputRegister.RTC_ON_TIME_DAYS], 0, this[InputRegister.RTC_ON_TIME_MINUTES], 0); }
        }
        public OJTimeStamp DriveTime
        {
            get { return new OJTimeStamp(new ushort[] { this[InputRegister.SW_TS_HI], this[InputRegister.SW_TS_LOW] }); }
        }
        public float RelativeDCBusRipple
        {
            get
            {
                float value = this[InputRegister.DCBUS_RIPPLE_VOLTAGE];
                float dC = this[InputRegister.DCBUS_VOLTAGE_OUT];
                if (dC == 0) return 100f;
                float perunit = value / dC * 100;
                return perunit;
            }
        }

        private List<InputRegisterInfo> GetActualStateBits()
        {
            return InputRegisterInfoList.Where(s => s.Compatible(this.Version)).ToList();
        }

        public string GetCSVHeader()
        {
            return string.Join("; ", GetActualStateBits().Select(s => s.Name));
        }
        public string GetCSV()
        {
            return string.Join("; ", GetActualStateBits().Select(s => this[s.InputRegister].ToString()));
        }

        public static bool SignedDataType(InputRegister reg)
        {
            if (reg == InputRegister.INT_TEMPERATURE)
            { return true; }

            return false;
        }
    }
}
