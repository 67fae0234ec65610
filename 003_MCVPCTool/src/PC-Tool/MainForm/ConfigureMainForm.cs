using System;
using System.Windows.Forms;
using LANNERIO.Forms;
using LANNERIO.Helpers;
using LANNERIO.MCV;

namespace MCV_PC_Tool
{
	public partial class MainForm : Form
	{
		void tabPageConfigureUpdate(object sender)
		{
			//Populate all combo boxes etc. according to firmware version (and drive type)
			tabPageConfigurePopultate(inputRegister.Version);

			//Update all data per drive type

			if (!numericUpDownConfigureDriveType.Equals(sender))
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureDriveType, holdingRegister[HoldingRegister.DriveTypeAdr]);

			SetNumericUpDownWithAutoLimit(numericUpDownConfigureRampTimeDown, holdingRegister[HoldingRegister.RampTimeDnAdr]);
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureRampTimeUp, holdingRegister[HoldingRegister.RampTimeUpAdr]);
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureRPMMax, getRPMHZ(holdingRegister[HoldingRegister.MaximumSpeedAdr]));
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureRPMMin, getRPMHZ(holdingRegister[HoldingRegister.MinimumSpeedAdr]));
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureMaxIOut, ((decimal)holdingRegister[HoldingRegister.MaxCurrentAdr]) / 1000);
			if (holdingRegister.Version >= 0x00d2 && holdingRegister.IsACMotor())

				SetNumericUpDownWithAutoLimit(numericUpDownConfigureBoostIOut, ((decimal)holdingRegister[HoldingRegister.Boost_IoutReferenceAdr]) / 1000);

			SetNumericUpDownWithAutoLimit(numericUpDownConfigureUMinHz, holdingRegister[HoldingRegister.Umin_HzAdr]);
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureFreqUMax, ((decimal)holdingRegister[HoldingRegister.Freq_UmaxAdr]) / 100);
			SetNumericUpDownWithAutoLimit(numericUpDownConfigureExpSet, ((decimal)holdingRegister[HoldingRegister.Exp_SetAdr]));
			SetNumericUpDownWithAutoLimit(numericUpDownWindmillingTime, holdingRegister[HoldingRegister.startActiveBreakingTimAdr]);
			checkBoxConfigureAllowFieldWeakening.Checked = coilsBits[CoilBits.FieldWeakeningBit];
			radioButtonConfigureInversAnalogControlEnabled.Checked = coilsBits[CoilBits.InverseAnalogControlBit];
			radioButtonConfigureInversAnalogControlDisabled.Checked = !coilsBits[CoilBits.InverseAnalogControlBit];
			if (coilsBits.Version >= 0xCB)
			{
				radioButtonConfigure3PhasePowersupplyEnabled.Checked = coilsBits[CoilBits.ThreePhasePowerSupplyBit];
				radioButtonConfigure3PhasePowersupplyDisabled.Checked = !coilsBits[CoilBits.ThreePhasePowerSupplyBit];
			}

			if (coilsBits.Version >= 0xCD)
				checkBoxConfigureVeryHighFrequency.Checked = coilsBits[CoilBits.VeryHighFrequencyBit];

			comboBoxConfigureMotorVariant.Items.Clear();
			foreach (var e in motorVarianter)
				comboBoxConfigureMotorVariant.Items.Add(e.Variant);
			comboBoxConfigureMotorVariant.SelectedIndex = comboBoxConfigureMotorVariant.FindStringExact(holdingRegister[HoldingRegister.MotorVariantAdr].ToString());

			comboBoxConfigureFanVariant.Items.Clear();
			foreach (var e in fanVarianter)
				comboBoxConfigureFanVariant.Items.Add(e.Variant);
			comboBoxConfigureFanVariant.SelectedIndex = comboBoxConfigureFanVariant.FindStringExact(holdingRegister[HoldingRegister.FanVariantAdr].ToString());


			//Set combo boxes
			comboBoxConfigureRotationDirection.SelectedItem = coilsBits.RotationDirection;
			comboBoxConfigureSwitchFrequency.SelectedItem = holdingRegister.SwitcheMode;
			comboBoxConfigureSpeedControlleMode.SelectedItem = coilsBits.SpeedControlMode;
			comboBoxConfigureAnalogStart.SelectedItem = coilsBits.StartStopSource;
			if (coilsBits.Version >= 0xCB)
				comboBoxConfigureStartVoltage.SelectedItem = coilsBits.AnalogStartVoltage;
			comboBoxConfigureDigitalInput1.SelectedItem = holdingRegister.DigitalInputConfig1;

			comboBoxConfigureDigitalInput2.SelectedItem = holdingRegister.DigitalInputConfig2;
			comboBoxConfigureDigitalInput3IOM.SelectedItem = holdingRegister.DigitalInputConfig3IOM;
			comboBoxConfigureDigitalInput3IOM.Visible = inputRegister.IOM_SW_Version != 0;
			labelConfigureDigitalInput3IOM.Visible = inputRegister.IOM_SW_Version != 0;
			comboBoxConfigureDigitalInput4IOM.SelectedItem = holdingRegister.DigitalInputConfig4IOM;
			comboBoxConfigureDigitalInput4IOM.Visible = inputRegister.IOM_SW_Version != 0;
			labelConfigureDigitalInput4IOM.Visible = inputRegister.IOM_SW_Version != 0;
			comboBoxConfigureDigitalOutput1.SelectedItem = holdingRegister.DigitalOutputConfig1;
			comboBoxConfigureIOM_Option1.SelectedItem = holdingRegister.IOM_PinFunctionOption1;
			comboBoxConfigureIOM_Option2.SelectedItem = holdingRegister.IOM_PinFunctionOption2;
			comboBoxConfigureIOM_AnalogInput2.SelectedItem = holdingRegister.IOM_AnalogInConfig2;

			comboBoxAnalogInputMode.SelectedItem = holdingRegister.AnalogInputFunct;
			comboBoxConfigureAnalogInputHW.SelectedItem = holdingRegister.AnalogInputHW_Mode;
			comboBoxAnalogOutputMode.SelectedItem = holdingRegister.AnalogOutput;

			SetNumericUpDownWithAutoLimit(numericUpDownConfigureThermistorThreshhold, holdingRegister[HoldingRegister.ThermistorThreshholdAdr]);

			if (holdingRegister.Version >= 0x00d5)
			{
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureDualSpeedMin, getRPMHZ(holdingRegister[HoldingRegister.Jumping_FrequenceMinAdr]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureDualSpeedMax, getRPMHZ(holdingRegister[HoldingRegister.Jumping_FrequenceMaxAdr]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq1Low, getRPMHZ(holdingRegister[HoldingRegister.Jumping_FrequenceMinAdr]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq1High, getRPMHZ(holdingRegister[HoldingRegister.Jumping_FrequenceMaxAdr]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq2Low, getRPMHZ(holdingRegister[HoldingRegister.secondJumping_FrequenceMinAdr]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq2High, getRPMHZ(holdingRegister[HoldingRegister.secondJumping_FrequenceMaxAdr]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq3Low, getRPMHZ(holdingRegister[HoldingRegister.thirdJumping_FrequenceMinAdr]));
				SetNumericUpDownWithAutoLimit(numericUpDownConfigureJumpingFreq3High, getRPMHZ(holdingRegister[HoldingRegister.thirdJumping_FrequenceMaxAdr]));
			}
		}

		void ConfigureGetDataFromDrive()
		{
			ButtonStartBackgroundWorkerClick(tabPageConfigure, null);
		}

		void NumericUpDownConfigure_RPMHZ(NumericUpDown num, Label lab)
		{
			if (holdingRegister.RotationsInHz())
			{
				lab.Text = lab.Text.Replace("RPM", "Hz");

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
			holdingRegister[HoldingRegister.DriveTypeAdr] = (ushort)numericUpDownConfigureDriveType.Value;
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
			labelConfigureMaxIout.Visible = holdingRegister.IsACMotor();
			numericUpDownConfigureMaxIOut.Visible = holdingRegister.IsACMotor();
			labelConfigureBoostIout.Visible = holdingRegister.Version >= 0xd2 && holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.DC;
			numericUpDownConfigureBoostIOut.Visible = holdingRegister.Version >= 0xd2 && holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.DC;
			labelConfigureUminHz.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.DC;
			labelConfigureFreqUmax.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.DC;
			labelConfigureExpSet.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.DC;
			numericUpDownConfigureUMinHz.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.DC;
			numericUpDownConfigureFreqUMax.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.DC;
			numericUpDownConfigureExpSet.Visible = holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.DC;


			bool isBLDCPermenantMotor = (holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.BLDC_PMSM || holdingRegister.DriveType == HoldingRegister_t.DriveTypeEnum.BLDC);
			tableLayoutPanelConfigureMotorVariant.Visible = isBLDCPermenantMotor;
			tableLayoutPanelConfigureFanVariant.Visible = isBLDCPermenantMotor;
			comboBoxConfigureMotorVariant.Visible = isBLDCPermenantMotor;
			comboBoxConfigureFanVariant.Visible = isBLDCPermenantMotor;
			labelConfigureFanVariant.Visible = isBLDCPermenantMotor;
			labelConfigureMotorVariant.Visible = isBLDCPermenantMotor;

			tabPageConfigureUpdate(sender);
		}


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
			labelConfigureAnalogStart.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Constant;
			comboBoxConfigureAnalogStart.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Constant;
			labelConfigureInversAnalogControl.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Constant;
			radioButtonConfigureInversAnalogControlDisabled.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Constant;
			radioButtonConfigureInversAnalogControlEnabled.Visible = coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Constant;
			radioButtonConfigure3PhasePowersupplyEnabled.Visible = coilsBits.Version >= 0xcb;
			radioButtonConfigure3PhasePowersupplyDisabled.Visible = coilsBits.Version >= 0xcb;
			labelConfigureBasicHW3x230V_Supply.Visible = coilsBits.Version >= 0xcb;
			comboBoxConfigureStartVoltage.Visible = coilsBits.Version >= 0xcb && coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Constant && coilsBits.StartStopSource == Coils_t.StartStopSource_t.ANA;
			labelConfigureBasicHWStartVoltage.Visible = coilsBits.Version >= 0xcb && coilsBits.SpeedControlMode != Coils_t.SpeedControlSource_t.Constant && coilsBits.StartStopSource == Coils_t.StartStopSource_t.ANA;
			checkBoxConfigureVeryHighFrequency.Visible = coilsBits.Version >= 0xCD;
			labelConfigureBasicHWVeryHighFrequency.Visible = coilsBits.Version >= 0xCD;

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
