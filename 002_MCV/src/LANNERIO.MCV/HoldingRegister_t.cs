/*
 * Wraps an array of 16-bit holding-register values and gives typed views of single registers:
 * enum-valued configuration slots, serial settings, drive type and one 32-bit value split over two
 * registers. Every register-backed property goes through the HoldingRegister indexer into the int
 * indexer, the only member that indexes the backing array, so the array length chosen at
 * construction bounds all access. Getters turn raw codes into enums, baud rates or serial-port
 * settings, and setters turn them back, throwing where a value has no register code. Static
 * ToString helpers give display text for each enum, and four of them take a Version_t because a
 * few codes are labelled differently from v216 on.
 */
using LANNERIO.DV.Common;
using System;
using System.IO.Ports;

namespace LANNERIO.MCV
{
	/// <summary>
	/// Holds one set of register values together with the Version_t it was built for; the
	/// parameterless constructor does not set Version.
	/// </summary>
	public class HoldingRegister_t
	{
		/// <summary>
		/// A derived category, not a raw register value: GetDriveType maps numeric ranges of the
		/// Drive_Type register onto these three members.
		/// </summary>
		public enum DriveTypeEnum : int
		{
			PM_ClosedLoop = 0,
			AC_OpenLoop = 1,
			AC_ClosedLoop = 2
		}
		/// <summary>
		/// Function codes for the DigIn1Cfg and DigIn2Cfg registers; IsDualSpeedActive and
		/// DigitalInputConfigToString compare against these codes.
		/// </summary>
		public enum DigitalInputConfig : ushort
		{
			Disabled = 0x00,
			Start_Stop = 0x01,
			AlarmReset = 0x02,
			MB_IDs_2 = 0x03,
			Invert_10V_open = 0x04,
			Rotation = 0x05,
			Firemode = 0x06,
			MotorOverheat = 0x07,
			Invert_10V_close = 0x08,
			MotorOutputOff = 0x09,
			ModbusDisable = 0x0a,
			FiremodeMax = 0x0b,
			DigitalDualSpeed = 0x0c,
			ModbusEnable = 0x0d,
			Modbus_ID_Offset_1 = 0x0e,
			Modbus_ID_Offset_2 = 0x0f,
			Modbus_ID_Offset_10 = 0x10,
			FiremodeMax_with_disable = 0x11,
			RootingLocked = 0x12,
			UVoltageSet = 0x13,
			FsetOrStepup = 0x14,
			Safe_torque_off = 0x15,
			FaultResetOrStartFreqReadAtStop = 0x16,
			IOM_3_on = 0x17,
			IOM_4_on = 0x18,
		};
		/// <summary>
		/// Codes for the DigOutCfg register: values 0x00 to 0x26 are output functions, and the
		/// block from 100 upward repeats the digital input functions.
		/// </summary>
		public enum DigitalOutputConfig : ushort
		{
			Disabled = 0x00,
			TachoOut = 0x01,
			RunningStart = 0x02,
			AlarmOut = 0x03,
			RunningSpin = 0x04,
			SetOutputStateViaStatCoil = 0x05,
			SingelErrorOccurrence = 0x06,
			AlarmIndicator = 0x07,
			TachoOut_5Pulses = 0x08,
			AlarmOut_Or_Firemode = 0x09,
			RunningStart_NO_Firemode = 0x0a,
			RunningSpin_NO_Firemode = 0x0b,
			Ext_Buzzer = 0x0c,
			V0BcRelay = 0x0d,
			ABcRelay = 0x0e,
			IOM3_filtered = 0x0f,
			IOM4_filtered = 0x10,
			IOM4_state = 0x11,
			Relay = 0x12,
			NamurFeedback = 0x13,
			BLDCReference = 0x14,
			plHalfspeed = 0x15,
			plReverseInput = 0x16,
			plLimitcycle = 0x17,
			plBatteryDetected = 0x18,
			plMCVStalled = 0x19,
			plPotentiometerFailure = 0x1a,
			plBatteryEmptyUndervoltage = 0x1b,
			plNTCOvertemperature = 0x1c,
			plAmaxSignalizedBrake = 0x1d,
			plGenericFault = 0x1e,
			Heartbit = 0x1f,
			plRunningState = 0x20,
			PlOvercurrent = 0x21,
			plInitFailure = 0x22,
			hallSensor1 = 0x23,
			hallSensor2 = 0x24,
			hallSensor3 = 0x25,
			hallSensorFault = 0x26,

			/// <summary>
			/// Each code in this block equals the DigitalInputConfig code of the same function plus
			/// 100, for example Motor_Overheat 107 against MotorOverheat 0x07.
			/// </summary>
			Input_Disabled = 100,
			Start_Stop = 101,
			AlarmReset = 102,
			MB_IDs_2 = 103,
			Invert_0_10V = 104,
			Rotation = 105,
			Firemode = 106,
			Motor_Overheat = 107,
			Invert_0_10V2 = 108,
			MotorOutputOff = 109,
			ModbusDisable = 110,
			FiremodeMax = 111,
			DigitalDualSpeed = 112,
			ModbusEnable = 113,
			Modbus_ID_Offset_1 = 114,
			Modbus_ID_Offset_2 = 115,
			Modbus_ID_Offset_10 = 116,
			FiremodeMax_with_disable = 117,
		};
		/// <summary>
		/// Codes for the AnalogOutConfigNew register, starting at 0x01 with no member for 0.
		/// </summary>
		public enum AnalogOutputHWConfig : ushort
		{
			supply_10V = 0x01,
			supply_24V = 0x02
		};
		/// <summary>
		/// Codes for the IOM_DigIn3Cfg and IOM_DigIn4Cfg registers; the numbering matches
		/// DigitalInputConfig, but there are no members for 0x03, 0x07, 0x15 or 0x18.
		/// </summary>
		public enum IOM_DigitalInputConfig : ushort
		{
			Disabled = 0x00,
			Start_Stop = 0x01,
			AlarmReset = 0x02,
			Invert_10V_open = 0x04,
			Rotation = 0x05,
			Firemode = 0x06,
			Invert_10V_close = 0x08,
			MotorOutputOff = 0x09,
			ModbusDisable = 0x0a,
			FiremodeMax = 0x0b,
			DigitalDualSpeed = 0x0c,
			ModbusEnable = 0x0d,
			Modbus_ID_Offset_1 = 0x0e,
			Modbus_ID_Offset_2 = 0x0f,
			Modbus_ID_Offset_10 = 0x10,
			FiremodeMax_with_disable = 0x11,
			RootingLocked = 0x12,
			IOM_UVoltageSet = 0x13,
			IOM_FsetOrStepup = 0x14,
			IOM_FaultResetOrStartFreqReadAtStop = 0x16,
			IOM_3_on = 0x17,
		}
		/// <summary>
		/// Codes for the IOM_IO_OPTION_1_Cfg register, which holds either an output function (below
		/// 100) or an input function (100 and up).
		/// </summary>
		public enum IOM_PinFunctionOption : ushort
		{
			Disabled = 0x00,
			Output_RunningStart = 0x02,
			Output_AlarmOut = 0x03,
			Output_RunningSpin = 0x04,
			Output_SetOutputStatusViaCoilStat_33 = 0x05,
			Output_Singel_Error_Alarm = 0x06,
			Alarm_NC = 0x07,
			AlarmOut_Or_Firemode = 0x09,
			RunningStart_NO_Firemode = 0x0a,
			RunningSpin_NO_Firemode = 0x0b,
			V0BCrelay = 0x0d,
			ABcRelay = 0x0e,
			IOM3_filtered = 0x0f,
			IOM4_filtered = 0x10,
			IOM4_state = 0x11,
			IOM_state = 0x12,
			V0BCrelay_V2 = 0x13,
			MCV_OsciOut = 0x14,
			FsetOrSomethingElse = 0x15,

			/// <summary>
			/// Input codes are the IOM_DigitalInputConfig code plus 100, for example UVoltageSet
			/// 119 against IOM_UVoltageSet 0x13, and FsetOrStepup_FLAG_IRDA_TX 120 against
			/// IOM_FsetOrStepup 0x14.
			/// </summary>
			Input_Start_Stop = 101,
			Input_AlarmReset = 102,
			Input_Invert_10V_open = 104,
			Input_Rotation = 105,
			Input_Firemode = 106,
			Input_Invert_10V_close = 108,
			Input_Motor_Output_Off = 109,
			Input_ModbusDisable = 110,
			Input_FiremodeMax = 111,
			Input_DigitalDualSpeed = 112,
			Input_ModbusEnable = 113,
			Modbus_ID_Offset_1 = 114,
			Modbus_ID_Offset_2 = 115,
			Modbus_ID_Offset_10 = 116,
			FiremodeMax_with_disable = 117,
			UVoltageSet = 119,
			FsetOrStepup_FLAG_IRDA_TX = 120,
		}
		/// <summary>
		/// Same layout for IOM_IO_OPTION_2_Cfg, with these differences: it has MB_IDs_2 at 103, it
		/// lacks the 119 and 120 input codes, and its coil-status output is named for coil 34
		/// instead of 33.
		/// </summary>
		public enum IOM_PinFunctionOption_2 : ushort
		{
			Disabled = 0x00,
			Output_RunningStart = 0x02,
			Output_AlarmOut = 0x03,
			Output_RunningSpin = 0x04,
			Output_SetOutputStatusViaCoilStat_34 = 0x05,
			Output_Singel_Error_Alarm = 0x06,
			Alarm_NC = 0x07,
			AlarmOut_Or_Firemode = 0x09,
			RunningStart_NO_Firemode = 0x0a,
			RunningSpin_NO_Firemode = 0x0b,
			V0BCrelay = 0x0d,
			ABcRelay = 0x0e,
			IOM3_filtered = 0x0f,
			IOM4_filtered = 0x10,
			IOM4_state = 0x11,
			IOM_state = 0x12,
			V0BCrelay_V2 = 0x13,
			MCV_OsciOut = 0x14,
			FsetOrSomethingElse = 0x15,

			Input_Start_Stop = 101,
			Input_AlarmReset = 102,
			MB_IDs_2 = 103,
			Input_Invert_10V_open = 104,
			Input_Rotation = 105,
			Input_Firemode = 106,
			Input_Invert_10V_close = 108,
			Input_Motor_Output_Off = 109,
			Input_ModbusDisable = 110,
			Input_FiremodeMax = 111,
			Input_DigitalDualSpeed = 112,
			Input_ModbusEnable = 113,
			Modbus_ID_Offset_1 = 114,
			Modbus_ID_Offset_2 = 115,
			Modbus_ID_Offset_10 = 116,
			FiremodeMax_with_disable = 117,
		}
		public enum IOM_AnalogOutConfig : ushort
		{
			Disabled = 0x00,
			ActSpeed = 0x01
		};
		/// <summary>
		/// Only two codes; the IOM_AnalogInConfig2 getter passes SpeedControl_4_20mA rather than
		/// Disabled as its fallback.
		/// </summary>
		public enum IOM_AnalogInConfig_2 : ushort
		{
			Disabled = 0x00,
			SpeedControl_4_20mA = 0x01,
		};
		/// <summary>
		/// No member has value 0, so a zero register has no matching name here; the
		/// AnalogInputHW_Mode getter passes SpeedControl_0_10V as its fallback.
		/// </summary>
		public enum DV_AnalogInputHW_Mode : ushort
		{
			SpeedControl_0_10V = 0x01,
			SpeedControl_4_20mA = 0x02,
			TempMeasurement_PTC1k = 0x03,
			TempMeasurement_NTC10K = 0x04,
			TempMeasurement_NTC47K = 0x05,
			TempMeasurement_PT100 = 0x06,
			TempMeasurement_PT1000 = 0x07,
		}
		/// <summary>
		/// Codes for the AnalogInFunct register; like DV_AnalogInputHW_Mode it starts at 0x01.
		/// </summary>
		public enum DV_AnalogInputFunct : ushort
		{
			SpeedControl = 0x01,
			TemperatureMeasurements = 0x02,
		}
		/// <summary>
		/// Set only by the constructors that take a Version_t; the parameterless constructor leaves
		/// it at the default for its type.
		/// </summary>
		public Version_t Version { get; private set; }
		/// <summary>
		/// Backing store indexed by register number; its length decides which registers can be read
		/// or written.
		/// </summary>
		private ushort[] data;

		/// <summary>
		/// Sizes the array from MCV.GetHoldingRegisterCountMax and records no version.
		/// </summary>
		public HoldingRegister_t()
		{
			data = new ushort[MCV.GetHoldingRegisterCountMax()];
		}

		/// <summary>
		/// Sizes the array from the count MCV.GetHoldingRegisterCount returns for ver, cast to int,
		/// and records ver in Version.
		/// </summary>
		public HoldingRegister_t(Version_t ver)
		{
			data = new ushort[(int)MCV.GetHoldingRegisterCount(ver)];
			Version = ver;
		}
		/// <summary>
		/// Keeps the caller's array reference instead of copying it, so later writes through this
		/// object show up in that array and the reverse; nothing checks its length against ver.
		/// </summary>
		public HoldingRegister_t(Version_t ver, ushort[] data)
		{
			this.data = data;
			this.Version = ver;
		}

		/// <summary>
		/// Lets callers index by the HoldingRegister enum; the value is cast to ushort and passed
		/// to the int indexer, so both paths share the same bounds behaviour.
		/// </summary>
		public ushort this[HoldingRegister register]
		{
			get { return this[(ushort)register]; }
			set { this[(ushort)register] = value; }
		}
		/// <summary>
		/// Reads and writes handle the end of the array differently: a register at or beyond
		/// data.Length reads as 0, while writing it throws IndexOutOfRangeException from the array.
		/// With a 10-element array, this[12] returns 0 but this[12] = 5 throws.
		/// </summary>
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
			set
			{
				data[register] = value;
			}
		}

		/// <summary>
		/// True when any of six configuration registers selects dual speed: the two main digital
		/// inputs, the two IOM digital inputs and the two IOM pin options. The first four compare
		/// against input code 0x0c, the pin options against 112.
		/// </summary>
		public bool IsDualSpeedActive()
		{
			return DigitalInputConfig1 == DigitalInputConfig.DigitalDualSpeed ||
				DigitalInputConfig2 == DigitalInputConfig.DigitalDualSpeed ||
				DigitalInputConfig3IOM == IOM_DigitalInputConfig.DigitalDualSpeed ||
				DigitalInputConfig4IOM == IOM_DigitalInputConfig.DigitalDualSpeed ||
				IOM_PinFunctionOption1 == IOM_PinFunctionOption.Input_DigitalDualSpeed ||
				IOM_PinFunctionOption2 == IOM_PinFunctionOption_2.Input_DigitalDualSpeed;
		}

		/// <summary>
		/// Recomputed from the Drive_Type register on every read, so it follows later writes to
		/// that register.
		/// </summary>
		public DriveTypeEnum DriveType
		{
			get
			{
				return GetDriveType(this[HoldingRegister.Drive_Type]);
			}
		}
		public bool RotationsInHz()
		{
			return RotationsInHz(this.DriveType);
		}
		/// <summary>
		/// True for both AC categories, that is raw Drive_Type values 1 to 89 and 10000 to 10999;
		/// each comparison reads DriveType again.
		/// </summary>
		public bool IsACMotor()
		{
			return (DriveType == DriveTypeEnum.AC_ClosedLoop ||
					DriveType == DriveTypeEnum.AC_OpenLoop);
		}

		/// <summary>
		/// Classifies a raw Drive_Type value by range: 1 to 89 is AC open loop, 10000 to 10999 is
		/// AC closed loop, and everything else, including 0 and 90 to 9999, is PM. For example, 45
		/// gives AC_OpenLoop, 10500 gives AC_ClosedLoop, and 0 or 11000 give PM_ClosedLoop.
		/// </summary>
		public static DriveTypeEnum GetDriveType(ushort driveType)
		{
			if (0 < driveType && driveType < 90)
			{
				return DriveTypeEnum.AC_OpenLoop;
			}
			if (10000 <= driveType && driveType <= 10999)
			{
				return DriveTypeEnum.AC_ClosedLoop;
			}
			else
			{
				return DriveTypeEnum.PM_ClosedLoop;
			}
		}
		/// <summary>
		/// Each of the three members has its own case, so the default branch only runs for an int
		/// cast to DriveTypeEnum outside them, and that value then reaches the else branch with its
		/// number.
		/// </summary>
		public static string DriveTypeToString(DriveTypeEnum value)
		{
			string str = "";
			switch (value)
			{
				case DriveTypeEnum.AC_OpenLoop:
					str = "IM/AC Motor, Open loop";
					break;
				case DriveTypeEnum.AC_ClosedLoop:
					str = "IM/AC Motor, Closed loop";
					break;
				case DriveTypeEnum.PM_ClosedLoop:
					str = "PM Motor";
					break;
				default:
					if (Enum.IsDefined(typeof(DriveTypeEnum), value))
					{
						str = Enum.GetName(typeof(DriveTypeEnum), value);
					}
					else
					{
						// ToString on an undefined enum value yields its number, so a cast of 7
						// produces "Unknowen [7]".
						str = "Unknowen [" + value.ToString() + "]";
					}
					break;
			}
			return str;
		}
		/// <summary>
		/// Only AC open loop reports speed in Hz; both closed-loop types return false.
		/// </summary>
		public static bool RotationsInHz(DriveTypeEnum value)
		{
			return (value == DriveTypeEnum.AC_OpenLoop);
		}
		/// <summary>
		/// Same test on a raw register value: 45 gives true, while 10500 and 0 give false.
		/// </summary>
		public static bool RotationsInHz(ushort value)
		{
			return (GetDriveType(value) == DriveTypeEnum.AC_OpenLoop);
		}

		/// <summary>
		/// The register stores an index into BaudRateList, not the rate itself.
		/// </summary>
		public int Baudrate
		{
			set
			{
				// A rate not in the list gives -1, and the setter throws
				// ArgumentOutOfRangeException without touching the register; 57600 stores index 4.
				int index = BaudRateToIndex(value);
				if (index != -1)
				{
					this[HoldingRegister.BaudRate] = (ushort)index;
				}
				else
				{
					throw new ArgumentOutOfRangeException();
				}
			}
			get
			{
				int retVal = -1;
				// A stored index of 5 or more returns -1 instead of throwing, so callers must
				// check for -1 before using the result as a rate.
				if (this[HoldingRegister.BaudRate] < BaudRateList().Length)
				{
					retVal = BaudRateList()[this[HoldingRegister.BaudRate]];
				}
				return retVal;
			}
		}
		/// <summary>
		/// The order defines the stored codes and is not ascending: index 3 is 115200 and index 4
		/// is 57600, so reordering would change what stored codes mean. Each call builds a new
		/// array, so a caller changing the returned array does not affect later calls.
		/// </summary>
		public static int[] BaudRateList()
		{
			return new int[] { 9600, 19200, 38400, 115200, 57600 };
		}
		/// <summary>
		/// Array.IndexOf gives the position of an exact match or -1; 38400 gives 2, and 4800 gives
		/// -1.
		/// </summary>
		public static int BaudRateToIndex(int baudrate)
		{
			return Array.IndexOf(BaudRateList(), baudrate);
		}
		/// <summary>
		/// Non-numeric text such as "fast" returns -1, the same as a number not in the list;
		/// "57600" gives 4.
		/// </summary>
		public static int BaudRateToIndex(string baudrate)
		{
			int baud;
			if (int.TryParse(baudrate, out baud))
			{
				return BaudRateToIndex(baud);
			}
			else
			{
				return -1;
			}
		}

		/// <summary>
		/// Register value 1 means one stop bit and 2 means two; any other value, including 0, reads
		/// as StopBits.One.
		/// </summary>
		public StopBits StopBit
		{
			get
			{
				if (this[HoldingRegister.StopBits] == 1)
				{
					return StopBits.One;
				}
				else if (this[HoldingRegister.StopBits] == 2)
				{
					return StopBits.Two;
				}
				return StopBits.One;
			}
			// Only One and Two can be written; None and OnePointFive throw
			// ArgumentOutOfRangeException and leave the register unchanged.
			set
			{
				if (value == StopBits.One)
				{
					this[HoldingRegister.StopBits] = 1;
				}
				else if (value == StopBits.Two)
				{
					this[HoldingRegister.StopBits] = 2;
				}
				else
				{
					throw new ArgumentOutOfRangeException();
				}
			}
		}

		/// <summary>
		/// Codes are 0 for none, 1 for odd and 2 for even; Mark and Space have no code, so the
		/// setter throws for them.
		/// </summary>
		public Parity Parity
		{
			set
			{
				if (value == Parity.None)
				{
					this[HoldingRegister.Parity] = 0;
				}
				else if (value == Parity.Odd)
				{
					this[HoldingRegister.Parity] = 1;
				}
				else if (value == Parity.Even)
				{
					this[HoldingRegister.Parity] = 2;
				}
				else
				{
					throw new ArgumentOutOfRangeException();
				}
			}
			// Any other code, such as 3, reads back as Parity.None, so a read cannot tell an
			// unknown code from a real 0.
			get
			{
				switch (this[HoldingRegister.Parity])
				{
					case 0: return Parity.None;
					case 1: return Parity.Odd;
					case 2: return Parity.Even;
					default: return Parity.None;
				}
			}
		}

		/// <summary>
		/// The getter passes the raw register to ParseEnum with Disabled as the fallback argument;
		/// the setter stores the enum's numeric code unchanged.
		/// </summary>
		public DigitalInputConfig DigitalInputConfig1
		{
			get { return this[HoldingRegister.DigIn1Cfg].ParseEnum<DigitalInputConfig>(DigitalInputConfig.Disabled); }
			set { this[HoldingRegister.DigIn1Cfg] = (ushort)value; }
		}
		public DigitalInputConfig DigitalInputConfig2
		{
			get { return this[HoldingRegister.DigIn2Cfg].ParseEnum<DigitalInputConfig>(DigitalInputConfig.Disabled); }
			set { this[HoldingRegister.DigIn2Cfg] = (ushort)value; }
		}

		/// <summary>
		/// The version matters only for code 0x0a: from v216 on it reads "Modbus Disable", and
		/// before that the same code reads "Modbus Enable", the same text as 0x0d. Members without
		/// their own case go to the default branch.
		/// </summary>
		public static string DigitalInputConfigToString(DigitalInputConfig value, Version_t ver)
		{
			string str = "";
			switch (value)
			{
				case DigitalInputConfig.Disabled:
					str = "Disabled";
					break;
				case DigitalInputConfig.Start_Stop:
					str = "Start/Stop";
					break;
				case DigitalInputConfig.AlarmReset:
					str = "Alarm reset";
					break;
				case DigitalInputConfig.MB_IDs_2:
					str = "Use modbus ID 2 when high";
					break;
				case DigitalInputConfig.Invert_10V_open:
					str = "Invert 0-10V (open = inverted)";
					break;
				case DigitalInputConfig.Rotation:
					str = "Rotation";
					break;
				case DigitalInputConfig.Firemode:
					str = "Firemode";
					break;
				case DigitalInputConfig.MotorOverheat:
					str = "Motor overheat";
					break;
				case DigitalInputConfig.Invert_10V_close:
					str = "Invert 0-10V (open = not inverted)";
					break;
				case DigitalInputConfig.MotorOutputOff:
					str = "All stop";
					break;
				case DigitalInputConfig.ModbusDisable:
					if (ver >= Version_t.v216)
						str = "Modbus Disable";
					else
						str = "Modbus Enable";
					break;
				case DigitalInputConfig.FiremodeMax:
					str = "Firemode Max";
					break;
				case DigitalInputConfig.DigitalDualSpeed:
					str = "Digital Dual Speed";
					break;
				case DigitalInputConfig.ModbusEnable:
					str = "Modbus Enable";
					break;
				case DigitalInputConfig.Modbus_ID_Offset_1:
					str = "Modbus ID Offset 1";
					break;
				case DigitalInputConfig.Modbus_ID_Offset_2:
					str = "Modbus ID Offset 2";
					break;
				case DigitalInputConfig.Modbus_ID_Offset_10:
					str = "Modbus ID Offset 10";
					break;
				case DigitalInputConfig.FiremodeMax_with_disable:
					str = "FiremodeMax with disable";
					break;
				case DigitalInputConfig.Safe_torque_off:
					str = "Safe torque off";
					break;
				// Defined members with no case, such as RootingLocked or IOM_4_on, show their enum
				// name; an undefined value such as 0x30 shows "Unknown [48]".
				default:
					if (Enum.IsDefined(typeof(DigitalInputConfig), value))
					{
						str = Enum.GetName(typeof(DigitalInputConfig), value);
					}
					else
					{
						str = "Unknown [" + value.ToString() + "]";
					}
					break;
			}
			return str;
		}

		/// <summary>
		/// The IOM inputs use IOM_DigitalInputConfig, so their register codes are checked against
		/// that narrower enum.
		/// </summary>
		public IOM_DigitalInputConfig DigitalInputConfig3IOM
		{
			get { return this[HoldingRegister.IOM_DigIn3Cfg].ParseEnum<IOM_DigitalInputConfig>(IOM_DigitalInputConfig.Disabled); }
			set { this[HoldingRegister.IOM_DigIn3Cfg] = (ushort)value; }
		}
		public IOM_DigitalInputConfig DigitalInputConfig4IOM
		{
			get { return this[HoldingRegister.IOM_DigIn4Cfg].ParseEnum<IOM_DigitalInputConfig>(IOM_DigitalInputConfig.Disabled); }
			set { this[HoldingRegister.IOM_DigIn4Cfg] = (ushort)value; }
		}

		/// <summary>
		/// Uses the same labels and v216 rule as DigitalInputConfigToString for the shared codes,
		/// except that 0x04 reads "Invert 10-0V". The default returns Enum.GetName, which gives the
		/// member name for RootingLocked and the later IOM members and null for a value outside the
		/// enum.
		/// </summary>
		public static string IOM_DigitalInputConfigToString(IOM_DigitalInputConfig value, Version_t ver)
		{
			string str = "";
			switch (value)
			{
				case IOM_DigitalInputConfig.Disabled:
					str = "Disabled";
					break;
				case IOM_DigitalInputConfig.Start_Stop:
					str = "Start/Stop";
					break;
				case IOM_DigitalInputConfig.AlarmReset:
					str = "Alarm reset";
					break;
				case IOM_DigitalInputConfig.Invert_10V_open:
					str = "Invert 10-0V (open = inverted)";
					break;
				case IOM_DigitalInputConfig.Rotation:
					str = "Rotation";
					break;
				case IOM_DigitalInputConfig.Firemode:
					str = "Firemode";
					break;
				case IOM_DigitalInputConfig.Invert_10V_close:
					str = "Invert 0-10V (open = not inverted)";
					break;
				case IOM_DigitalInputConfig.MotorOutputOff:
					str = "All stop";
					break;
				case IOM_DigitalInputConfig.ModbusDisable:
					if (ver >= Version_t.v216)
						str = "Modbus Disable";
					else
						str = "Modbus Enable";
					break;
				case IOM_DigitalInputConfig.FiremodeMax:
					str = "Firemode Max";
					break;
				case IOM_DigitalInputConfig.DigitalDualSpeed:
					str = "Digital Dual Speed";
					break;
				case IOM_DigitalInputConfig.ModbusEnable:
					str = "Modbus Enable";
					break;
				case IOM_DigitalInputConfig.Modbus_ID_Offset_1:
					str = "Modbus ID Offset 1";
					break;
				case IOM_DigitalInputConfig.Modbus_ID_Offset_2:
					str = "Modbus ID Offset 2";
					break;
				case IOM_DigitalInputConfig.Modbus_ID_Offset_10:
					str = "Modbus ID Offset 10";
					break;
				case IOM_DigitalInputConfig.FiremodeMax_with_disable:
					str = "FiremodeMax with disable";
					break;
				default:
					str = Enum.GetName(typeof(IOM_DigitalInputConfig), value);
					break;
			}
			return str;
		}

		/// <summary>
		/// The single digital output register; codes from 100 up select input functions, as listed
		/// in DigitalOutputConfig.
		/// </summary>
		public DigitalOutputConfig DigitalOutputConfig1
		{
			get { return this[HoldingRegister.DigOutCfg].ParseEnum<DigitalOutputConfig>(DigitalOutputConfig.Disabled); }
			set { this[HoldingRegister.DigOutCfg] = (ushort)value; }
		}
		/// <summary>
		/// Output codes 0x00 to 0x0c and the whole 100 to 117 block have labels; outputs 0x0d to
		/// 0x26 go to the default and show their enum name, such as Heartbit for 0x1f, and an
		/// undefined code gives null from Enum.GetName.
		/// </summary>
		public static string DigitalOutputConfigToString(DigitalOutputConfig value)
		{
			string str = "";
			switch (value)
			{
				case DigitalOutputConfig.Disabled:
					str = "Disabled";
					break;
				case DigitalOutputConfig.TachoOut:
					str = "Tacho out (1 per revolution)";
					break;
				case DigitalOutputConfig.RunningStart:
					str = "RunningOnStart (Running = HI)";
					break;
				case DigitalOutputConfig.AlarmOut:
					str = "Alarm (Alarm = HI)";
					break;
				case DigitalOutputConfig.RunningSpin:
					str = "RunningOnSpin (Running = HI)";
					break;
				case DigitalOutputConfig.SetOutputStateViaStatCoil:
					str = "Set output status via coilstat 24";
					break;
				case DigitalOutputConfig.SingelErrorOccurrence:
					str = "Alarm on first occurrence";
					break;
				case DigitalOutputConfig.AlarmIndicator:
					str = "Alarm (Alarm = LO)";
					break;
				case DigitalOutputConfig.TachoOut_5Pulses:
					str = "Tacho out (5 per revolution)";
					break;
				case DigitalOutputConfig.AlarmOut_Or_Firemode:
					str = "AlarmOut or Firemode";
					break;
				case DigitalOutputConfig.RunningStart_NO_Firemode:
					str = "RunningStart No Firemode";
					break;
				case DigitalOutputConfig.RunningSpin_NO_Firemode:
					str = "RunningSpin No Firemode";
					break;
				case DigitalOutputConfig.Ext_Buzzer:
					str = "External buzzer";
					break;
				case DigitalOutputConfig.Input_Disabled:
					str = "Input Disabled";
					break;
				case DigitalOutputConfig.Start_Stop:
					str = "Start Stop";
					break;
				case DigitalOutputConfig.AlarmReset:
					str = "Alarm Reset";
					break;
				case DigitalOutputConfig.MB_IDs_2:
					str = "Use modbus ID 2 when high";
					break;
				case DigitalOutputConfig.Invert_0_10V:
					str = "Invert 0-10V (open = inverted)";
					break;
				case DigitalOutputConfig.Rotation:
					str = "Rotation";
					break;
				case DigitalOutputConfig.Firemode:
					str = "Firemode";
					break;
				case DigitalOutputConfig.Motor_Overheat:
					str = "Motor Overheat";
					break;
				case DigitalOutputConfig.Invert_0_10V2:
					str = "Invert 0-10V (open = not inverted)";
					break;
				case DigitalOutputConfig.MotorOutputOff:
					str = "Motor Output Off";
					break;
				case DigitalOutputConfig.ModbusDisable:
					str = "Modbus Disable";
					break;
				case DigitalOutputConfig.FiremodeMax:
					str = "Firemode Max";
					break;
				case DigitalOutputConfig.DigitalDualSpeed:
					str = "Digital Dual Speed";
					break;
				case DigitalOutputConfig.ModbusEnable:
					str = "Modbus Enable";
					break;
				case DigitalOutputConfig.Modbus_ID_Offset_1:
					str = "Modbus ID Offset 1";
					break;
				case DigitalOutputConfig.Modbus_ID_Offset_2:
					str = "Modbus ID Offset 2";
					break;
				case DigitalOutputConfig.Modbus_ID_Offset_10:
					str = "Modbus ID Offset 10";
					break;
				case DigitalOutputConfig.FiremodeMax_with_disable:
					str = "Firemode Max with disable";
					break;
				default:
					str = Enum.GetName(typeof(DigitalOutputConfig), value);
					break;
			}
			return str;
		}

		/// <summary>
		/// The fallback passed to ParseEnum is supply_10V; the enum has no member for 0.
		/// </summary>
		public AnalogOutputHWConfig AnalogOutput
		{
			get { return this[HoldingRegister.AnalogOutConfigNew].ParseEnum<AnalogOutputHWConfig>(AnalogOutputHWConfig.supply_10V); }
			set { this[HoldingRegister.AnalogOutConfigNew] = (ushort)value; }
		}
		/// <summary>
		/// Any value other than the two members goes to Enum.GetName, which returns null for an
		/// undefined code.
		/// </summary>
		public static string AnalogOutputToString(AnalogOutputHWConfig value)
		{
			string str;
			if (value == AnalogOutputHWConfig.supply_10V)
			{
				str = "10V supply";
			}
			else if (value == AnalogOutputHWConfig.supply_24V)
			{
				str = "24V supply";
			}
			else
			{
				str = Enum.GetName(typeof(AnalogOutputHWConfig), value);
			}
			return str;
		}

		/// <summary>
		/// The two IOM pin-option registers each have their own enum: the second allows MB_IDs_2
		/// and drops the 119 and 120 inputs.
		/// </summary>
		public IOM_PinFunctionOption IOM_PinFunctionOption1
		{
			get { return this[HoldingRegister.IOM_IO_OPTION_1_Cfg].ParseEnum<IOM_PinFunctionOption>(IOM_PinFunctionOption.Disabled); }
			set { this[HoldingRegister.IOM_IO_OPTION_1_Cfg] = (ushort)value; }
		}
		public IOM_PinFunctionOption_2 IOM_PinFunctionOption2
		{
			get { return this[HoldingRegister.IOM_IO_OPTION_2_Cfg].ParseEnum<IOM_PinFunctionOption_2>(IOM_PinFunctionOption_2.Disabled); }
			set { this[HoldingRegister.IOM_IO_OPTION_2_Cfg] = (ushort)value; }
		}

		/// <summary>
		/// The version affects only output code 0x05: from v216 it names coil stat 33, and before
		/// that coil stat 24. Output codes 0x0d to 0x15 and inputs 119 and 120 have no case and
		/// fall to Enum.GetName.
		/// </summary>
		public static string IOM_PinFunctionOptionToString(IOM_PinFunctionOption value, Version_t ver)
		{
			string str = "";
			switch (value)
			{
				case IOM_PinFunctionOption.Disabled:
					str = "Disabled";
					break;
				case IOM_PinFunctionOption.Output_RunningStart:
					str = "Output, Running start";
					break;
				case IOM_PinFunctionOption.Output_AlarmOut:
					str = "Output, Alarm out";
					break;
				case IOM_PinFunctionOption.Output_RunningSpin:
					str = "Output, Running spin";
					break;
				case IOM_PinFunctionOption.Output_SetOutputStatusViaCoilStat_33:
					if (ver >= Version_t.v216)
						str = "Set output status via coil stat 33";
					else
						str = "Set output status via coil stat 24";
					break;
				case IOM_PinFunctionOption.Output_Singel_Error_Alarm:
					str = "Output, Single Error Alarm";
					break;
				case IOM_PinFunctionOption.Alarm_NC:
					str = "Alarm NC";
					break;
				case IOM_PinFunctionOption.AlarmOut_Or_Firemode:
					str = "AlarmOut or Firemode";
					break;
				case IOM_PinFunctionOption.RunningStart_NO_Firemode:
					str = "RunningStart No Firemode";
					break;
				case IOM_PinFunctionOption.RunningSpin_NO_Firemode:
					str = "RunningSpin No Firemode";
					break;
				case IOM_PinFunctionOption.Input_Start_Stop:
					str = "Input, Start/Stop";
					break;
				case IOM_PinFunctionOption.Input_AlarmReset:
					str = "Input, AlarmReset";
					break;
				case IOM_PinFunctionOption.Input_Invert_10V_open:
					str = "Input, Invert 10-0V";
					break;
				case IOM_PinFunctionOption.Input_Rotation:
					str = "Input, Rotation";
					break;
				case IOM_PinFunctionOption.Input_Firemode:
					str = "Input, Firemode";
					break;
				case IOM_PinFunctionOption.Input_Invert_10V_close:
					str = "Input, Invert 0-10V";
					break;
				case IOM_PinFunctionOption.Input_Motor_Output_Off:
					str = "Input, All stop";
					break;
				case IOM_PinFunctionOption.Input_ModbusDisable:
					str = "Input, Modbus Disable";
					break;
				case IOM_PinFunctionOption.Input_FiremodeMax:
					str = "Input, Firemode Max";
					break;
				case IOM_PinFunctionOption.Input_DigitalDualSpeed:
					str = "Input, Digital Dual Speed";
					break;
				case IOM_PinFunctionOption.Input_ModbusEnable:
					str = "Input, Modbus Enable";
					break;
				case IOM_PinFunctionOption.Modbus_ID_Offset_1:
					str = "Modbus ID Offset 1";
					break;
				case IOM_PinFunctionOption.Modbus_ID_Offset_2:
					str = "Modbus ID Offset 2";
					break;
				case IOM_PinFunctionOption.Modbus_ID_Offset_10:
					str = "Modbus ID Offset 10";
					break;
				case IOM_PinFunctionOption.FiremodeMax_with_disable:
					str = "FiremodeMax with disable";
					break;
				default:
					str = Enum.GetName(typeof(IOM_PinFunctionOption), value);
					break;
			}
			return str;
		}

		/// <summary>
		/// Matches IOM_PinFunctionOptionToString for the second pin, except that v216 and later
		/// name coil stat 34; MB_IDs_2 (103) and output codes 0x0d to 0x15 have no case and show
		/// their enum name.
		/// </summary>
		public static string IOM_PinFunctionOptionToString_2(IOM_PinFunctionOption_2 value, Version_t ver)
		{
			string str = "";
			switch (value)
			{
				case IOM_PinFunctionOption_2.Disabled:
					str = "Disabled";
					break;
				case IOM_PinFunctionOption_2.Output_RunningStart:
					str = "Output, Running start";
					break;
				case IOM_PinFunctionOption_2.Output_AlarmOut:
					str = "Output, Alarm out";
					break;
				case IOM_PinFunctionOption_2.Output_RunningSpin:
					str = "Output, Running spin";
					break;
				case IOM_PinFunctionOption_2.Output_SetOutputStatusViaCoilStat_34:
					if (ver >= Version_t.v216)
						str = "Set output status via coil stat 34";
					else
						str = "Set output status via coil stat 24";
					break;
				case IOM_PinFunctionOption_2.Output_Singel_Error_Alarm:
					str = "Output, Single Error Alarm";
					break;
				case IOM_PinFunctionOption_2.Alarm_NC:
					str = "Alarm NC";
					break;
				case IOM_PinFunctionOption_2.AlarmOut_Or_Firemode:
					str = "AlarmOut or Firemode";
					break;
				case IOM_PinFunctionOption_2.RunningStart_NO_Firemode:
					str = "RunningStart No Firemode";
					break;
				case IOM_PinFunctionOption_2.RunningSpin_NO_Firemode:
					str = "RunningSpin No Firemode";
					break;
				case IOM_PinFunctionOption_2.Input_Start_Stop:
					str = "Input, Start/Stop";
					break;
				case IOM_PinFunctionOption_2.Input_AlarmReset:
					str = "Input, AlarmReset";
					break;
				case IOM_PinFunctionOption_2.Input_Invert_10V_open:
					str = "Input, Invert 10-0V";
					break;
				case IOM_PinFunctionOption_2.Input_Rotation:
					str = "Input, Rotation";
					break;
				case IOM_PinFunctionOption_2.Input_Firemode:
					str = "Input, Firemode";
					break;
				case IOM_PinFunctionOption_2.Input_Invert_10V_close:
					str = "Input, Invert 0-10V";
					break;
				case IOM_PinFunctionOption_2.Input_Motor_Output_Off:
					str = "Input, All stop";
					break;
				case IOM_PinFunctionOption_2.Input_ModbusDisable:
					str = "Input, Modbus Disable";
					break;
				case IOM_PinFunctionOption_2.Input_FiremodeMax:
					str = "Input, Firemode Max";
					break;
				case IOM_PinFunctionOption_2.Input_DigitalDualSpeed:
					str = "Input, Digital Dual Speed";
					break;
				case IOM_PinFunctionOption_2.Input_ModbusEnable:
					str = "Input, Modbus Enable";
					break;
				case IOM_PinFunctionOption_2.Modbus_ID_Offset_1:
					str = "Modbus ID Offset 1";
					break;
				case IOM_PinFunctionOption_2.Modbus_ID_Offset_2:
					str = "Modbus ID Offset 2";
					break;
				case IOM_PinFunctionOption_2.Modbus_ID_Offset_10:
					str = "Modbus ID Offset 10";
					break;
				case IOM_PinFunctionOption_2.FiremodeMax_with_disable:
					str = "FiremodeMax with disable";
					break;
				default:
					str = Enum.GetName(typeof(IOM_PinFunctionOption_2), value);
					break;
			}
			return str;
		}

		/// <summary>
		/// The fallback is Disabled; ActSpeed is the only other code.
		/// </summary>
		public IOM_AnalogOutConfig IOM_AnalogOutConfig1
		{
			get { return this[HoldingRegister.IOM_AnalogOut1Cfg].ParseEnum<IOM_AnalogOutConfig>(IOM_AnalogOutConfig.Disabled); }
			set { this[HoldingRegister.IOM_AnalogOut1Cfg] = (ushort)value; }
		}
		public static string IOM_AnalogOutConfigToString(IOM_AnalogOutConfig value)
		{
			string str = "";
			switch (value)
			{
				case IOM_AnalogOutConfig.Disabled:
					str = "Disabled";
					break;
				case IOM_AnalogOutConfig.ActSpeed:
					str = "Actual speed";
					break;
				default:
					str = Enum.GetName(typeof(IOM_AnalogOutConfig), value);
					break;
			}
			return str;
		}

		/// <summary>
		/// The fallback passed to ParseEnum is SpeedControl_4_20mA, while the other IOM getters
		/// pass Disabled.
		/// </summary>
		public IOM_AnalogInConfig_2 IOM_AnalogInConfig2
		{
			get { return this[HoldingRegister.IOM_AnalogIn2Cfg].ParseEnum<IOM_AnalogInConfig_2>(IOM_AnalogInConfig_2.SpeedControl_4_20mA); }
			set { this[HoldingRegister.IOM_AnalogIn2Cfg] = (ushort)value; }
		}
		/// <summary>
		/// Labels both members; any other code goes to Enum.GetName, which gives null for an
		/// undefined value.
		/// </summary>
		public static string IOM_AnalogIntConfigToString(IOM_AnalogInConfig_2 value)
		{
			string str = "";
			switch (value)
			{
				case IOM_AnalogInConfig_2.Disabled:
					str = "Disabled";
					break;
				case IOM_AnalogInConfig_2.SpeedControl_4_20mA:
					str = "Speed Control 4-20mA";
					break;
				default:
					str = Enum.GetName(typeof(IOM_AnalogInConfig_2), value);
					break;
			}
			return str;
		}

		/// <summary>
		/// Stored in a separate register from AnalogInFunct; the two are read and written
		/// independently, so nothing here keeps a temperature sensor mode paired with the
		/// temperature function.
		/// </summary>
		public DV_AnalogInputHW_Mode AnalogInputHW_Mode
		{
			get { return this[HoldingRegister.AnalogInHWConfig].ParseEnum<DV_AnalogInputHW_Mode>(DV_AnalogInputHW_Mode.SpeedControl_0_10V); }
			set { this[HoldingRegister.AnalogInHWConfig] = (ushort)value; }
		}
		public static string AnalogInputHW_ModeToString(DV_AnalogInputHW_Mode value)
		{
			string str = "";
			switch (value)
			{
				case DV_AnalogInputHW_Mode.SpeedControl_0_10V:
					str = "0-10V";
					break;
				case DV_AnalogInputHW_Mode.SpeedControl_4_20mA:
					str = "4-20mA";
					break;
				case DV_AnalogInputHW_Mode.TempMeasurement_PTC1k:
					str = "PTC1K temperature sensor";
					break;
				case DV_AnalogInputHW_Mode.TempMeasurement_NTC10K:
					str = "NTC10K temperature sensor";
					break;
				case DV_AnalogInputHW_Mode.TempMeasurement_NTC47K:
					str = "NTC47K temperature sensor";
					break;
				case DV_AnalogInputHW_Mode.TempMeasurement_PT100:
					str = "PT100 temperature sensor";
					break;
				case DV_AnalogInputHW_Mode.TempMeasurement_PT1000:
					str = "PT1000 temperature sensor";
					break;
				default:
					str = Enum.GetName(typeof(DV_AnalogInputHW_Mode), value);
					break;
			}
			return str;
		}
		public DV_AnalogInputFunct AnalogInputFunct
		{
			get { return this[HoldingRegister.AnalogInFunct].ParseEnum<DV_AnalogInputFunct>(DV_AnalogInputFunct.SpeedControl); }
			set { this[HoldingRegister.AnalogInFunct] = (ushort)value; }
		}
		/// <summary>
		/// Labels both function codes; any other value goes to Enum.GetName.
		/// </summary>
		public static string AnalogInputFunctToString(DV_AnalogInputFunct value)
		{
			string str = "";
			switch (value)
			{
				case DV_AnalogInputFunct.TemperatureMeasurements:
					str = "Temperature measurement";
					break;
				case DV_AnalogInputFunct.SpeedControl:
					str = "Speed control";
					break;
				default:
					str = Enum.GetName(typeof(DV_AnalogInputFunct), value);
					break;
			}
			return str;
		}

		/// <summary>
		/// Codes for the SwitchMode register; 0 selects automatic and the getter also falls back to
		/// AutoSpeed.
		/// </summary>
		public enum SwitcheModeConfig : ushort
		{
			AutoSpeed = 0x00,
			Constant4kHz = 0x01,
			Constant8kHz = 0x02
		};

		public SwitcheModeConfig SwitcheMode
		{
			get { return this[HoldingRegister.SwitchMode].ParseEnum<SwitcheModeConfig>(SwitcheModeConfig.AutoSpeed); }
			set { this[HoldingRegister.SwitchMode] = (ushort)value; }
		}
		/// <summary>
		/// The fixed-frequency codes get relative labels: Constant4kHz shows as "Low" and
		/// Constant8kHz as "High".
		/// </summary>
		public static string SwitcheModeConfigToString(SwitcheModeConfig value)
		{
			string str = "";
			switch (value)
			{
				case SwitcheModeConfig.AutoSpeed:
					str = "Auto";
					break;
				case SwitcheModeConfig.Constant4kHz:
					str = "Low";
					break;
				case SwitcheModeConfig.Constant8kHz:
					str = "High";
					break;
				default:
					str = Enum.GetName(typeof(SwitcheModeConfig), value);
					break;
			}
			return str;
		}

		/// <summary>
		/// A 32-bit value split over two registers, the high half in BACnetDeviceObjectInstanceHIGH
		/// and the low half in BACnetDeviceObjectInstanceLOW. Writing 0x12345 stores 0x0001 high
		/// and 0x2345 low, and reading rebuilds 0x10000 + 0x2345 = 0x12345.
		/// </summary>
		public int BACnetDeviceObjectInstance
		{
			// Both halves are promoted to int before the shift, so a high half of 0x8000 or more
			// sets the sign bit and the result is negative. Writing -1 stores 0xFFFF in both
			// registers, and reading gives -65536 + 65535 = -1 again.
			get { return (this[HoldingRegister.BACnetDeviceObjectInstanceHIGH] << 16) + this[HoldingRegister.BACnetDeviceObjectInstanceLOW]; }
			set
			{
				// Each half is masked to 16 bits before the ushort cast, and the mask also drops
				// the sign bits that the arithmetic right shift copies in for a negative value.
				this[HoldingRegister.BACnetDeviceObjectInstanceLOW] = (ushort)(value & 0xffff);
				this[HoldingRegister.BACnetDeviceObjectInstanceHIGH] = (ushort)((value >> 16) & 0xffff);
			}
		}
		public const ushort LastPublic = 4095;
	}
}
