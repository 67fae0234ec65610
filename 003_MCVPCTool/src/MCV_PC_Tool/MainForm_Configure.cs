/*
 * Fills the Configure tab from the drive's cached holding registers, coil bits and input
 * registers, and shows or hides controls by drive type and firmware version.
 * tabPageConfigureUpdate first rebuilds the choice lists for the input-register version. It then
 * writes each register or bit into numeric boxes, check boxes, radio buttons and combo boxes,
 * scaling some values and passing speeds through getRPMHZ. Changing the drive-type box stores the
 * new type in holdingRegister, switches the speed boxes between RPM and Hz, toggles type-specific
 * controls and then reruns the update. ComboBoxConfigureFormat turns enum items into display text,
 * and ConfigureUpdateVisibility hides controls by speed-control source and version.
 */
using System;
using System.Windows.Forms;
using LANNERIO.Forms;
using LANNERIO.MCV;

namespace MCV_PC_Tool
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// sender names the control that caused the refresh; when it is the drive-type box, that
		/// box is skipped so the value just entered is not rewritten from the register.
		/// </summary>
		void tabPageConfigureUpdate(object sender)
		{
			//Populate all combo boxes etc. according to firmware version (and drive type)
			tabPageConfigurePopultate(inputRegister.Version);

			//Update all data per drive type

			if (!numericUpDownConfigureDriveType.Equals(sender))
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureDriveType, holdingRegister[HoldingRegister.Drive_Type]);

			SetNumericUpDownWithAutoLimit(numericUpDownConfigureRampTimeDown, holdingRegister[HoldingRegister.RampDownTime]);
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureRampTimeUp, holdingRegister[HoldingRegister.RampUpTime]);
			// Raw speed registers go through getRPMHZ, the same conversion used for every speed
			// box below, so the shown value matches the RPM or Hz mode set on the box.
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureRPMMax, getRPMHZ(holdingRegister[HoldingRegister.MaxRpm]));
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureRPMMin, getRPMHZ(holdingRegister[HoldingRegister.MinRpm]));
			// Max_I_Out is held in thousandths, so a register value of 2500 shows as 2.5.
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureMaxIOut, ((decimal)holdingRegister[HoldingRegister.Max_I_Out]) / 1000);
			// The boost current is read only from holding version 0x00d2 upward and only for an AC
			// motor; otherwise the box keeps whatever it showed before.
			if (holdingRegister.Version >= 0x00d2 && holdingRegister.IsACMotor())

				SetNumericUpDownWithAutoLimit(numericUpDownConfigureBoostIOut, ((decimal)holdingRegister[HoldingRegister.BOOST_I_OUT]) / 1000);

			SetNumericUpDownWithAutoLimit(numericUpDownConfigureUMinHz, holdingRegister[HoldingRegister.UminHz]);
			// FreqUmax is held in hundredths, so 5000 shows as 50.00.
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureFreqUMax, ((decimal)holdingRegister[HoldingRegister.FreqUmax]) / 100);
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureExpSet, ((decimal)holdingRegister[HoldingRegister.ExpSet]));
			SetNumericUpDownWithAutoLimit(numericUpDownWindmillingTime, holdingRegister[HoldingRegister.MaxWindmillingTime]);
			checkBoxConfigureAllowFieldWeakening.Checked = coilsBits[CoilBits.ALLOW_USING_FIELD_WEAKENING];
			radioButtonConfigureInversAnalogControlEnabled.Checked = coilsBits[CoilBits.INVERSE_ANALOG_SPEED_INPUT];
			// Both radio buttons are set from the one bit, as complements, so one of the pair is
			// checked.
			radioButtonConfigureInversAnalogControlDisabled.Checked = !coilsBits[CoilBits.INVERSE_ANALOG_SPEED_INPUT];
			// The 3x230V bit is read only from coil version 0xCB upward; on older firmware the
			// radio buttons keep their previous state and ConfigureUpdateVisibility hides them.
			if (coilsBits.Version >= 0xCB)
			{
				radioButtonConfigure3PhasePowersupplyEnabled.Checked = coilsBits[CoilBits.CONFIG_3x230V];
				radioButtonConfigure3PhasePowersupplyDisabled.Checked = !coilsBits[CoilBits.CONFIG_3x230V];
			}

			// The very-high-frequency bit is read only from coil version 0xCD upward, the same
			// threshold at which its check box becomes visible.
			if (coilsBits.Version >= 0xCD)
				checkBoxConfigureVeryHighFrequency.Checked = coilsBits[CoilBits.VERY_HIGH_SWITCH_FREQUENCY];

			// The list is rebuilt on every update. The selection is found by matching the
			// register's decimal text exactly against the Variant strings, so MotorCfg 3 selects
			// the item whose text is "3". With no match, FindStringExact returns -1 and nothing is
			// selected.
			comboBoxConfigureMotorVariant.Items.Clear();
			foreach (var e in motorVarianter)
				comboBoxConfigureMotorVariant.Items.Add(e.Variant);
			comboBoxConfigureMotorVariant.SelectedIndex = comboBoxConfigureMotorVariant.FindStringExact(holdingRegister[HoldingRegister.MotorCfg].ToString());

			// Same rebuild-and-match as the motor variant, keyed on the FanConfig register.
			comboBoxConfigureFanVariant.Items.Clear();
			foreach (var e in fanVarianter)
				comboBoxConfigureFanVariant.Items.Add(e.Variant);
			comboBoxConfigureFanVariant.SelectedIndex = comboBoxConfigureFanVariant.FindStringExact(holdingRegister[HoldingRegister.FanConfig].ToString());


			//Set combo boxes
			comboBoxConfigureRotationDirection.SelectedItem = coilsBits.RotationDirection;
			// These selections use enum values taken from the registers, so the list must already
			// hold an equal value, which tabPageConfigurePopultate supplies for the current
			// version.
			comboBoxConfigureSwitchFrequency.SelectedItem = holdingRegister.SwitcheMode;
			comboBoxConfigureSpeedControlleMode.SelectedItem = coilsBits.SpeedControlMode;
			comboBoxConfigureAnalogStart.SelectedItem = coilsBits.StartStopSource;
			if (coilsBits.Version >= 0xCB)
				comboBoxConfigureStartVoltage.SelectedItem = coilsBits.AnalogStartVoltage;
			comboBoxConfigureDigitalInput1.SelectedItem = holdingRegister.DigitalInputConfig1;

			comboBoxConfigureDigitalInput2.SelectedItem = holdingRegister.DigitalInputConfig2;
			comboBoxConfigureDigitalInput3IOM.SelectedItem = holdingRegister.DigitalInputConfig3IOM;
			// Digital inputs 3 and 4 and their labels are shown only when the input registers
			// report an IOM software version other than zero.
			comboBoxConfigureDigitalInput3IOM.Visible = inputRegister.IOM_SW_Version != 0;
			labelConfigureDigitalInput3IOM.Visible = inputRegister.IOM_SW_Version != 0;
			comboBoxConfigureDigitalInput4IOM.SelectedItem = holdingRegister.DigitalInputConfig4IOM;
			comboBoxConfigureDigitalInput4IOM.Visible = inputRegister.IOM_SW_Version != 0;
			labelConfigureDigitalInput4IOM.Visible = inputRegister.IOM_SW_Version != 0;
			comboBoxConfigureDigitalOutput1.SelectedItem = holdingRegister.DigitalOutputConfig1;
			comboBoxConfigureIOM_Option1.SelectedItem = holdingRegister.IOM_PinFunctionOption1;
			comboBoxConfigureIOM_Option2.SelectedItem = holdingRegister.IOM_PinFunctionOption2;
			comboBoxConfigureIOM_AnalogInput2.SelectedItem = holdingRegister.IOM_AnalogInConfig2;

			// These analog modes are filled in on every version but are visible only from holding
			// version 0x190 upward, per ConfigureUpdateVisibility.
			comboBoxAnalogInputMode.SelectedItem = holdingRegister.AnalogInputFunct;
			comboBoxConfigureAnalogInputHW.SelectedItem = holdingRegister.AnalogInputHW_Mode;
			comboBoxAnalogOutputMode.SelectedItem = holdingRegister.AnalogOutput;

			SetNumericUpDownWithAutoLimit(numericUpDownConfigureThermistorThreshhold, holdingRegister[HoldingRegister.ThermistorThreshold]);

			// Dual-speed and jumping-frequency registers are read only from holding version 0x00d5
			// upward; below that both groups are hidden.
			if (holdingRegister.Version >= 0x00d5)
			{
				// The dual-speed boxes show the same Low_1 and High_1 registers as the first
				// jumping-frequency pair. ConfigureUpdateVisibility shows only one of the two
				// groups at a time.
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureDualSpeedMin, getRPMHZ(holdingRegister[HoldingRegister.Jumping_Frequency_Low_1]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureDualSpeedMax, getRPMHZ(holdingRegister[HoldingRegister.Jumping_Frequency_High_1]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq1Low, getRPMHZ(holdingRegister[HoldingRegister.Jumping_Frequency_Low_1]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq1High, getRPMHZ(holdingRegister[HoldingRegister.Jumping_Frequency_High_1]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq2Low, getRPMHZ(holdingRegister[HoldingRegister.Jumping_Frequency_Low_2]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq2High, getRPMHZ(holdingRegister[HoldingRegister.Jumping_Frequency_High_2]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq3Low, getRPMHZ(holdingRegister[HoldingRegister.Jumping_Frequency_Low_3]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq3High, getRPMHZ(holdingRegister[HoldingRegister.Jumping_Frequency_High_3]));
			}
		}

		/// <summary>
		/// Starts a read from the drive through the shared background-worker button handler,
		/// passing the Configure tab page as sender and no event args.
		/// </summary>
		void ConfigureGetDataFromDrive()
		{
			ButtonStartBackgroundWorkerClick(tabPageConfigure, null);
		}

		/// <summary>
		/// In Hz mode the label's "RPM" becomes "Hz" and the box steps by 0.01 with two decimals;
		/// otherwise the reverse, stepping by 1 with none. Replace swaps only the unit word, so
		/// repeated calls switch the label back and forth without duplicating text.
		/// </summary>
		void NumericUpDownConfigure_RPMHZ(NumericUpDown num, Label lab)
		{
			if (holdingRegister.RotationsInHz())
			{
				lab.Text = lab.Text.Replace("RPM", "Hz");

				// decimal(1, 0, 0, false, 2) is 1 scaled by 10^-2, which is 0.01.
				num.Increment = new decimal(1, 0, 0, false, 2);
				num.DecimalPlaces = 2;
			}
			else
			{
				lab.Text = lab.Text.Replace("Hz", "RPM");
				num.Increment = 1;
				num.DecimalPlaces = 0;
			}
		}

		void NumericUpDownConfigureDriveTypeValueChanged(object sender, EventArgs e)
		{
			// The new type is stored first because every later line reads DriveType, IsACMotor or
			// RotationsInHz from holdingRegister and must see the edited value.
			holdingRegister[HoldingRegister.Drive_Type] = (ushort)numericUpDownConfigureDriveType.Value;
			textBoxConfigureMotorType.Text = HoldingRegister_t.DriveTypeToString(holdingRegister.DriveType);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureRPMMin, labelConfigureMinRPM);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureRPMMax, labelConfigureMaxRPM);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureDualSpeedMin, labelConfigureDualSpeedLow);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureDualSpeedMax, labelConfigureDualSpeedHigh);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureJumpingFreq1Low, labelConfigureJumpingFrequency1Low);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureJumpingFreq1High, labelConfigureJumpingFrequency1High);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureJumpingFreq2Low, labelConfigureJumpingFrequency2Low);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureJumpingFreq2High, labelConfigureJumpingFrequency2High);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureJumpingFreq3Low, labelConfigureJumpingFrequency3Low);
			NumericUpDownConfigure_RPMHZ(numericUpDownConfigureJumpingFreq3High, labelConfigureJumpingFrequency3High);
			// Max output current applies to any AC motor. Boost current is narrower: only
			// AC_OpenLoop and only from holding version 0xd2 upward.
			labelConfigureMaxIout.Visible = holdingRegister.IsACMotor();
			numericUpDownConfigureMaxIOut.Visible = holdingRegister.IsACMotor();
			labelConfigureBoostIout.Visible = holdingRegister.Version >= 0xd2 && holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop;
			numericUpDownConfigureBoostIOut.Visible = holdingRegister.Version >= 0xd2 && holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop;
			// UminHz, FreqUmax and ExpSet are shown only for the AC_OpenLoop drive type.
			labelConfigureUminHz.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop;
			labelConfigureFreqUmax.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop;
			labelConfigureExpSet.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop;
			numericUpDownConfigureUMinHz.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop;
			numericUpDownConfigureFreqUMax.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop;
			numericUpDownConfigureExpSet.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop;


			// The motor and fan variant selectors and their panels are shown only when the drive
			// type is PM_ClosedLoop.
			bool isBLDCPermenantMotor = (holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.PM_ClosedLoop || holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.PM_ClosedLoop);
			tableLayoutPanelConfigureMotorVariant.Visible = isBLDCPermenantMotor;
			tableLayoutPanelConfigureFanVariant.Visible = isBLDCPermenantMotor;
			comboBoxConfigureMotorVariant.Visible = isBLDCPermenantMotor;
			comboBoxConfigureFanVariant.Visible = isBLDCPermenantMotor;
			labelConfigureFanVariant.Visible = isBLDCPermenantMotor;
			labelConfigureMotorVariant.Visible = isBLDCPermenantMotor;

			// The update runs last, with this box as sender, so the values are refreshed for the
			// new type while the drive-type box itself is left alone.
			tabPageConfigureUpdate(sender);
		}


		/// <summary>
		/// Format handler for the Configure combo boxes. Each item arrives as an enum value and is
		/// replaced by its display text. The digital-input and IOM conversions also take
		/// holdingRegister.Version, so their text can differ by firmware. Values of any other type
		/// are left unchanged.
		/// </summary>
		void ComboBoxConfigureFormat(object sender, ListControlConvertEventArgs e)
		{
			if (e.Value is Coils_t.RotationDirection_t)
				e.Value = Coils_t.RotationDirectionToString((Coils_t.RotationDirection_t)e.Value);
			else if (e.Value is Coils_t.StartStopSource_t)
				e.Value = Coils_t.StartStopSourceToString((Coils_t.StartStopSource_t)e.Value);
			else if (e.Value is Coils_t.SpeedControlSource_t)
				e.Value = Coils_t.SpeedControlSourceToString((Coils_t.SpeedControlSource_t)e.Value);
			else if (e.Value is HoldingRegister_t.DigitalInputConfig)
				e.Value = HoldingRegister_t.DigitalInputConfigToString((HoldingRegister_t.DigitalInputConfig)e.Value, holdingRegister.Version);
			else if (e.Value is HoldingRegister_t.IOM_DigitalInputConfig)
				e.Value = HoldingRegister_t.IOM_DigitalInputConfigToString((HoldingRegister_t.IOM_DigitalInputConfig)e.Value, holdingRegister.Version);
			else if (e.Value is HoldingRegister_t.IOM_PinFunctionOption)
				e.Value = HoldingRegister_t.IOM_PinFunctionOptionToString((HoldingRegister_t.IOM_PinFunctionOption)e.Value, holdingRegister.Version);
			else if (e.Value is HoldingRegister_t.IOM_PinFunctionOption_2)
				e.Value = HoldingRegister_t.IOM_PinFunctionOptionToString_2((HoldingRegister_t.IOM_PinFunctionOption_2)e.Value, holdingRegister.Version);
			else if (e.Value is HoldingRegister_t.DigitalOutputConfig)
				e.Value = HoldingRegister_t.DigitalOutputConfigToString((HoldingRegister_t.DigitalOutputConfig)e.Value);
			else if (e.Value is HoldingRegister_t.IOM_AnalogInConfig_2)
				e.Value = HoldingRegister_t.IOM_AnalogIntConfigToString((HoldingRegister_t.IOM_AnalogInConfig_2)e.Value);
			else if (e.Value is Coils_t.AnalogStartVoltage_t)
				e.Value = Coils_t.AnalogStartVoltageToString((Coils_t.AnalogStartVoltage_t)e.Value);
			else if (e.Value is HoldingRegister_t.SwitcheModeConfig)
				e.Value = HoldingRegister_t.SwitcheModeConfigToString((HoldingRegister_t.SwitcheModeConfig)e.Value);
			else if (e.Value is HoldingRegister_t.DV_AnalogInputFunct)
				e.Value = HoldingRegister_t.AnalogInputFunctToString((HoldingRegister_t.DV_AnalogInputFunct)e.Value);
			else if (e.Value is HoldingRegister_t.DV_AnalogInputHW_Mode)
				e.Value = HoldingRegister_t.AnalogInputHW_ModeToString((HoldingRegister_t.DV_AnalogInputHW_Mode)e.Value);
			else if (e.Value is HoldingRegister_t.AnalogOutputHWConfig)
				e.Value = HoldingRegister_t.AnalogOutputToString((HoldingRegister_t.AnalogOutputHWConfig)e.Value);
		}

		void ConfigureUpdateVisibility(object sender, EventArgs e)
		{
			// Analog start source and inverse analog input matter only when speed is not
			// controlled over the protocol, so they are hidden for Protocol.
			labelConfigureAnalogStart.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Protocol;
			comboBoxConfigureAnalogStart.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Protocol;
			labelConfigureInversAnalogControl.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Protocol;
			radioButtonConfigureInversAnalogControlDisabled.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Protocol;
			radioButtonConfigureInversAnalogControlEnabled.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Protocol;
			radioButtonConfigure3PhasePowersupplyEnabled.Visible = coilsBits.Version >= 0xcb;
			radioButtonConfigure3PhasePowersupplyDisabled.Visible = coilsBits.Version >= 0xcb;
			labelConfigureBasicHW3x230V_Supply.Visible = coilsBits.Version >= 0xcb;
			// Start voltage needs all three conditions: coil version 0xcb or later, a
			// speed-control source other than Protocol, and an Analog start/stop source.
			comboBoxConfigureStartVoltage.Visible = coilsBits.Version >= 0xcb && coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Protocol && coilsBits.StartStopSource == Coils_t.StartStopSource_t.Analog;
			labelConfigureBasicHWStartVoltage.Visible = coilsBits.Version >= 0xcb && coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Protocol && coilsBits.StartStopSource == Coils_t.StartStopSource_t.Analog;
			checkBoxConfigureVeryHighFrequency.Visible = coilsBits.Version >= 0xCD;
			labelConfigureBasicHWVeryHighFrequency.Visible = coilsBits.Version >= 0xCD;

			// The analog input hardware mode, input function and output mode are shown only from
			// holding version 0x190 upward.
			if (holdingRegister.Version >= 0x190)
			{
				labelConfigureAnalogInHW.Visible = true;
				comboBoxConfigureAnalogInputHW.Visible = true;
				labelConfigureAnalogInputMode.Visible = true;
				comboBoxAnalogInputMode.Visible = true;
				labelConfigureAnalogOutputMode.Visible = true;
				comboBoxAnalogOutputMode.Visible = true;
			}
			else
			{
				labelConfigureAnalogInHW.Visible = false;
				comboBoxConfigureAnalogInputHW.Visible = false;
				labelConfigureAnalogInputMode.Visible = false;
				comboBoxAnalogInputMode.Visible = false;
				labelConfigureAnalogOutputMode.Visible = false;
				comboBoxAnalogOutputMode.Visible = false;
			}

			if (holdingRegister.Version >= 0x00d5)
			{
				// From version 0x00d5, exactly one of the dual-speed and jumping-frequency groups
				// is visible, chosen by IsDualSpeedActive.
				groupBoxConfigureDualSpeed.Visible = holdingRegister.IsDualSpeedActive();
				groupBoxConfigureJumpingFrequency.Visible = !holdingRegister.IsDualSpeedActive();
			}
			else
			{
				groupBoxConfigureDualSpeed.Hide();
				groupBoxConfigureJumpingFrequency.Hide();
			}
		}
	}
}
