/*
 * Fills the drop-downs of the Configure tab with enum options that depend on the firmware version,
 * and hides or locks Configure controls by the current AccessLevel. Each edit the user makes is
 * written back into the form's shared holdingRegister and coilsBits objects.
 * tabPageConfigurePopultate builds the option lists. ConfigureEventHandler is one handler shared
 * by many controls: it finds the control by comparing it with sender, converts the control's value
 * into register units, stores it, and then calls ConfigureUpdateVisibility. Speed and frequency
 * fields go through getRegisterValue_fromRPMHZ, which scales by 100 when holdingRegister reports
 * rotations in Hz and caps the result at ushort.MaxValue; getRPMHZ does the reverse conversion for
 * display.
 */
using LANNERIO.DataTypes;
using LANNERIO.MCV;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using NPlot;
using LANNERIO.DV.Common;
using System.Xml.Linq;

using log4net;

using static MCV_PC_Tool.MainForm;

namespace MCV_PC_Tool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the lists for each drop-down from the full enum, removes the entries that
        /// firmware older than ver does not support, and binds the lists to the combo boxes. The
        /// version checks are separate ifs, not else-ifs, so they stack. For example, ver 215 meets
        /// the &lt;216, &lt;226, &lt;250 and &lt;400 blocks. List.Remove only returns false when
        /// the value is already gone, so an entry that several blocks remove is removed once and
        /// nothing fails. For version 400 and up, holdingRegister.DigitalInputConfig2 is read, so
        /// it should already hold the device's values.
        /// </summary>
        private void tabPageConfigurePopultate(Version_t ver)
        {
            // Init Drop Downs
            comboBoxConfigureSwitchFrequency.DataSource = Enum.GetValues(typeof(HoldingRegister_t.SwitcheModeConfig));
            // This unfiltered source is replaced further down by the version-filtered
            // SpeedControlSource list.
            comboBoxConfigureSpeedControlleMode.DataSource = Enum.GetValues(typeof(Coils_t.SpeedControlSource_t));
            comboBoxConfigureRotationDirection.DataSource = Enum.GetValues(typeof(Coils_t.RotationDirection_t));
            comboBoxConfigureAnalogStart.DataSource = Enum.GetValues(typeof(Coils_t.StartStopSource_t));
            comboBoxConfigureStartVoltage.DataSource = Enum.GetValues(typeof(Coils_t.AnalogStartVoltage_t));

            
            // Each ToList makes a new list from the enum's values, so the removals below change
            // only these lists and the combo boxes bound to them.
            var DigitalInputConfigs1 = ((HoldingRegister_t.DigitalInputConfig[])Enum.GetValues(typeof(HoldingRegister_t.DigitalInputConfig))).ToList();
            var DigitalOutputConfigs = ((HoldingRegister_t.DigitalOutputConfig[])Enum.GetValues(typeof(HoldingRegister_t.DigitalOutputConfig))).ToList();
            var IOMDigitalInputConfigs = ((HoldingRegister_t.IOM_DigitalInputConfig[])Enum.GetValues(typeof(HoldingRegister_t.IOM_DigitalInputConfig))).ToList();
            var SpeedControlSource = ((Coils_t.SpeedControlSource_t[])Enum.GetValues(typeof(Coils_t.SpeedControlSource_t))).ToList();
            var IOM_PinFunctionOption1s = ((HoldingRegister_t.IOM_PinFunctionOption[])Enum.GetValues(typeof(HoldingRegister_t.IOM_PinFunctionOption))).ToList();
            var IOM_PinFunctionOption2s = ((HoldingRegister_t.IOM_PinFunctionOption_2[])Enum.GetValues(typeof(HoldingRegister_t.IOM_PinFunctionOption_2))).ToList();

            // No version check filters this list, so the analog input combo always offers every
            // IOM_AnalogInConfig_2 value.
            var IOM_AnalogInConfigs = ((HoldingRegister_t.IOM_AnalogInConfig_2[])Enum.GetValues(typeof(HoldingRegister_t.IOM_AnalogInConfig_2))).ToList();

            // -V by Versioning

            if (ver < 216)
            {
                // Options added in version 216 are removed for anything older, from the main and
                // IOM digital inputs and from both IOM pin function enums.
                DigitalInputConfigs1.Remove(HoldingRegister_t.DigitalInputConfig.FaultResetOrStartFreqReadAtStop);
                IOMDigitalInputConfigs.Remove(HoldingRegister_t.IOM_DigitalInputConfig.IOM_FaultResetOrStartFreqReadAtStop);
                IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.MCV_OsciOut);
                IOM_PinFunctionOption2s.Remove(HoldingRegister_t.IOM_PinFunctionOption_2.MCV_OsciOut);
            }
            if (ver < 212)
            {
                // Options added in version 212 are removed here. Only the first IOM pin function
                // list loses UVoltageSet and FsetOrStepup here; the second list is not touched in
                // this block.
                DigitalInputConfigs1.Remove(HoldingRegister_t.DigitalInputConfig.UVoltageSet);
                DigitalInputConfigs1.Remove(HoldingRegister_t.DigitalInputConfig.FsetOrStepup);
                IOMDigitalInputConfigs.Remove(HoldingRegister_t.IOM_DigitalInputConfig.IOM_UVoltageSet);
                IOMDigitalInputConfigs.Remove(HoldingRegister_t.IOM_DigitalInputConfig.IOM_FsetOrStepup);
                IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.UVoltageSet);
                IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.FsetOrStepup_FLAG_IRDA_TX);
            }
            if (ver < 211)
            {
                // Options added in version 211 are removed, including the two relay outputs. The
                // FaultReset entries are already gone for these versions because of the <216
                // block, so removing them again changes nothing.
                DigitalInputConfigs1.Remove(HoldingRegister_t.DigitalInputConfig.RootingLocked);
                IOMDigitalInputConfigs.Remove(HoldingRegister_t.IOM_DigitalInputConfig.RootingLocked);
                DigitalInputConfigs1.Remove(HoldingRegister_t.DigitalInputConfig.FaultResetOrStartFreqReadAtStop);
                IOMDigitalInputConfigs.Remove(HoldingRegister_t.IOM_DigitalInputConfig.IOM_FaultResetOrStartFreqReadAtStop);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.V0BcRelay);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.ABcRelay);
                IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.FsetOrSomethingElse);
                IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.ABcRelay);
                IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.V0BCrelay);
                IOM_PinFunctionOption2s.Remove(HoldingRegister_t.IOM_PinFunctionOption_2.FsetOrSomethingElse);
                IOM_PinFunctionOption2s.Remove(HoldingRegister_t.IOM_PinFunctionOption_2.ABcRelay);
                IOM_PinFunctionOption2s.Remove(HoldingRegister_t.IOM_PinFunctionOption_2.V0BCrelay);
            }
            // The IOM3/IOM4 options stay only inside the window 226 to 249 inclusive. For example,
            // ver 240 keeps them and ver 250 loses them. For ver 400 and up, the lists are rebuilt
            // further down, so these removals do not last there.
            if (ver < 226 || ver > 249)
            {
                // A debug firmware keeps the IOM3/IOM4 options at any version, so these entries
                // can be used outside the release window.
                if (!ver.IsDebugVersion)
                {
                    // Only IOM_3_on is removed from the IOM input list, while the main input list
                    // loses both IOM_3_on and IOM_4_on.
                    DigitalInputConfigs1.Remove(HoldingRegister_t.DigitalInputConfig.IOM_3_on);
                    DigitalInputConfigs1.Remove(HoldingRegister_t.DigitalInputConfig.IOM_4_on);
                    IOMDigitalInputConfigs.Remove(HoldingRegister_t.IOM_DigitalInputConfig.IOM_3_on);
                    DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.IOM3_filtered);
                    DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.IOM4_filtered);
                    DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.IOM4_state);
                    IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.IOM3_filtered);
                    IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.IOM4_filtered);
                    IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.IOM4_state);
                    IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.IOM_state);
                    IOM_PinFunctionOption1s.Remove(HoldingRegister_t.IOM_PinFunctionOption.V0BCrelay_V2);
                    IOM_PinFunctionOption2s.Remove(HoldingRegister_t.IOM_PinFunctionOption_2.IOM3_filtered);
                    IOM_PinFunctionOption2s.Remove(HoldingRegister_t.IOM_PinFunctionOption_2.IOM4_filtered);
                    IOM_PinFunctionOption2s.Remove(HoldingRegister_t.IOM_PinFunctionOption_2.IOM4_state);
                    IOM_PinFunctionOption2s.Remove(HoldingRegister_t.IOM_PinFunctionOption_2.IOM_state);
                    IOM_PinFunctionOption2s.Remove(HoldingRegister_t.IOM_PinFunctionOption_2.V0BCrelay_V2);

                }
            }
            // The Relay and NamurFeedback output functions are offered only from version 250 on.
            if (ver < 250)
            {
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.Relay);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.NamurFeedback);
            }
            // The Auto speed control source needs version 210. Older firmware offers only the
            // other SpeedControlSource_t values.
            if (ver < 210)
            {
                SpeedControlSource.Remove(Coils_t.SpeedControlSource_t.Auto);
            }
            // Every output function in this block needs version 400. This removes the pl* status
            // signals, Heartbit and the hall sensor outputs for older firmware.
            if (ver < 400)
            {
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.BLDCReference);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plHalfspeed);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plReverseInput);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plLimitcycle);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plBatteryDetected);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plMCVStalled);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plPotentiometerFailure);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plBatteryEmptyUndervoltage);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plNTCOvertemperature);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plAmaxSignalizedBrake);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plGenericFault);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.Heartbit);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plRunningState);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.PlOvercurrent);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.plInitFailure);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.hallSensor1);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.hallSensor2);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.hallSensor3);
                DigitalOutputConfigs.Remove(HoldingRegister_t.DigitalOutputConfig.hallSensorFault);
            }
            // For version 400 and up, all five filtered lists are rebuilt from the full enums.
            // This throws away every removal above, including the IOM3/IOM4 window check that ver
            // > 249 triggers. SpeedControlSource and IOM_AnalogInConfigs are not rebuilt, but no
            // check above filters them at these versions anyway.
            if (ver >= 400)
            {
                DigitalInputConfigs1 = ((HoldingRegister_t.DigitalInputConfig[])Enum.GetValues(typeof(HoldingRegister_t.DigitalInputConfig))).ToList();
                IOMDigitalInputConfigs = ((HoldingRegister_t.IOM_DigitalInputConfig[])Enum.GetValues(typeof(HoldingRegister_t.IOM_DigitalInputConfig))).ToList();
                DigitalOutputConfigs = ((HoldingRegister_t.DigitalOutputConfig[])Enum.GetValues(typeof(HoldingRegister_t.DigitalOutputConfig))).ToList();
                IOM_PinFunctionOption1s = ((HoldingRegister_t.IOM_PinFunctionOption[])Enum.GetValues(typeof(HoldingRegister_t.IOM_PinFunctionOption))).ToList();
                IOM_PinFunctionOption2s = ((HoldingRegister_t.IOM_PinFunctionOption_2[])Enum.GetValues(typeof(HoldingRegister_t.IOM_PinFunctionOption_2))).ToList();

                // If the device already has IOM_4_on on input 2, that entry stays so the current
                // value can be shown, and the combo is disabled so the user cannot change it.
                // Below version 400 this Enabled state is not touched.
                if (holdingRegister.DigitalInputConfig2 == HoldingRegister_t.DigitalInputConfig.IOM_4_on)
                {
                    comboBoxConfigureDigitalInput2.Enabled = false;
                }
                else
                {
                    // DigitalInputConfigs1 feeds both input 1 and input 2, so removing IOM_4_on
                    // here takes it out of both combo boxes.
                    DigitalInputConfigs1.Remove(HoldingRegister_t.DigitalInputConfig.IOM_4_on);
                    if (!comboBoxConfigureDigitalInput2.Enabled)
                        comboBoxConfigureDigitalInput2.Enabled = true;
                }
            }         

            // Init Data Binding

            comboBoxConfigureDigitalInput2.DataSource = DigitalInputConfigs1.ToArray();
            // Input 2 was bound to an array copy of this list. Two ComboBoxes on one form bound to
            // the same object share a CurrencyManager through the form's BindingContext, so their
            // selections would move together. The separate copy gives each combo its own position.
            // Option 2 and input 4 are bound to copies for the same reason.
            comboBoxConfigureDigitalInput1.DataSource = DigitalInputConfigs1;
            comboBoxConfigureDigitalOutput1.DataSource = DigitalOutputConfigs;
            comboBoxConfigureIOM_Option1.DataSource = IOM_PinFunctionOption1s;
            comboBoxConfigureIOM_Option2.DataSource = IOM_PinFunctionOption2s.ToArray();
            comboBoxConfigureIOM_AnalogInput2.DataSource = IOM_AnalogInConfigs;
            comboBoxConfigureDigitalInput3IOM.DataSource = IOMDigitalInputConfigs;
            comboBoxConfigureDigitalInput4IOM.DataSource = IOMDigitalInputConfigs.ToArray();
            // This replaces the unfiltered enum source set at the top with the version-filtered
            // list, so Auto is missing before version 210.
            comboBoxConfigureSpeedControlleMode.DataSource = SpeedControlSource;
            // These three combos always offer every value of their enums, whatever the version.
            comboBoxConfigureAnalogInputHW.DataSource = Enum.GetValues(typeof(HoldingRegister_t.DV_AnalogInputHW_Mode));
            comboBoxAnalogInputMode.DataSource = Enum.GetValues(typeof(HoldingRegister_t.DV_AnalogInputFunct));
            comboBoxAnalogOutputMode.DataSource = Enum.GetValues(typeof(HoldingRegister_t.AnalogOutputHWConfig));
        }

        /// <summary>
        /// Applies access rights to the Configure tab. Production loses the whole tab. OJINTERN,
        /// Engineer and Engineer_Plus keep everything. Every other level loses the variant save and
        /// delete buttons. Levels other than Service also lose the variant selectors. User is also
        /// blocked from the drive type and basic hardware settings.
        /// </summary>
        private void ConfigureApplyAccessLevel()
        {
            // Hide all Settings that are not meant to be changed by costumers
            if (AccessLevel == AccessLevel_t.Production)
            {
                // The whole tab is removed from the tab control, so none of the checks below apply
                // to Production.
                tabControlMain.TabPages.Remove(tabPageConfigure);
            }
            else if ((AccessLevel != AccessLevel_t.OJINTERN) && (AccessLevel != AccessLevel_t.Engineer) && (AccessLevel != AccessLevel_t.Engineer_Plus))
            {
                // Service keeps the variant combos visible but cannot save or delete variants,
                // because these buttons are hidden for it.
                this.buttonConfigureFanVariantSave.Hide();
                this.buttonConfigureMotorVariantSave.Hide();
                this.buttonConfigureFanVariantDelete.Hide();
                this.buttonConfigureMotorVariantDelete.Hide();
                this.buttonConfigureFanVariantDeleteAll.Hide();
                this.buttonConfigureMotorVariantDeleteAll.Hide();
                if (AccessLevel != AccessLevel_t.Service)
                {
                    this.labelConfigureFanVariant.Hide();
                    this.comboBoxConfigureFanVariant.Hide();
                    this.labelConfigureMotorVariant.Hide();
                    this.comboBoxConfigureMotorVariant.Hide();
                }

                // User is not Service, so the variant labels and combos are already hidden above;
                // hiding them again changes nothing. This block adds the drive type lock and hides
                // the basic hardware group and the jump frequency panel.
                if (AccessLevel == AccessLevel_t.User)
                {
                    numericUpDownConfigureDriveType.Enabled = false;
                    buttonConfigureSetDriveType.Enabled = false;
                    this.groupBoxConfigureBasicHWSettings.Hide();
                    this.labelConfigureMotorVariant.Hide();
                    this.labelConfigureFanVariant.Hide();
                    this.comboBoxConfigureFanVariant.Hide();
                    this.comboBoxConfigureMotorVariant.Hide();
                    this.flowLayoutPanelConfigureJumpFrequency_DualSpeed.Hide();
                }
            }
        }


        /// <summary>
        /// Shared change handler for the Configure controls. It compares sender with each control
        /// in turn, and the first match decides which register or coil bit is written. Decimal
        /// values are cast to ushort, which drops any fraction. A value below 0 or above 65535
        /// makes the cast throw OverflowException, so the control's Minimum and Maximum set the
        /// safe range. An unmatched sender shows a message box. In every case the method ends by
        /// calling ConfigureUpdateVisibility.
        /// </summary>
        private void ConfigureEventHandler(object sender, EventArgs e)
        {
            /////////////////////////////////////
            // NU Register
            /////////////////////////////////////

            if (this.numericUpDownConfigureRampTimeDown.Equals(sender))
            {
                // Whole-number registers take the control value as it is; for example, a ramp time
                // of 12 is stored as 12.
                this.holdingRegister[HoldingRegister.RampDownTime] = (ushort)this.numericUpDownConfigureRampTimeDown.Value;
            }
            else if (this.numericUpDownConfigureRampTimeUp.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.RampUpTime] = (ushort)this.numericUpDownConfigureRampTimeUp.Value;
            }
            else if (this.numericUpDownConfigureRPMMax.Equals(sender))
            {
                // Min and max speed go through getRegisterValue_fromRPMHZ, so they are stored as
                // hundredths in Hz mode, or as plain rpm otherwise.
                this.holdingRegister[HoldingRegister.MaxRpm] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureRPMMax);
            }
            else if (this.numericUpDownConfigureRPMMin.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.MinRpm] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureRPMMin);
            }
            else if (this.comboBoxConfigureSwitchFrequency.Equals(sender))
            {
                // SelectedIndex is -1 when nothing is selected, and that case stores 0.
                if (comboBoxConfigureSwitchFrequency.SelectedIndex >= 0)
                {
                    // This stores the position in the list, not the enum value itself. The two
                    // agree only while the SwitcheModeConfig values run 0, 1, 2, ... in list
                    // order.
                    this.holdingRegister[HoldingRegister.SwitchMode] = (ushort)this.comboBoxConfigureSwitchFrequency.SelectedIndex;
                }
                else 
                {
                    this.holdingRegister[HoldingRegister.SwitchMode] = 0;
                }
            }
            else if (this.comboBoxConfigureRotationDirection.Equals(sender))
            {
                // SelectedValue holds the boxed enum item from the bound list, and the cast
                // unboxes it. This assumes an item is selected.
                this.coilsBits.RotationDirection = (Coils_t.RotationDirection_t)this.comboBoxConfigureRotationDirection.SelectedValue;
            }
            else if (this.comboBoxConfigureSpeedControlleMode.Equals(sender))
            {
                this.coilsBits.SpeedControlMode = (Coils_t.SpeedControlSource_t)this.comboBoxConfigureSpeedControlleMode.SelectedValue;
            }
            else if (this.numericUpDownConfigureMaxIOut.Equals(sender))
            {
                // The control value is multiplied by 1000; for example, 2.5 is stored as 2500. The
                // same scaling applies to the boost current below.
                this.holdingRegister[HoldingRegister.Max_I_Out] = (ushort)(this.numericUpDownConfigureMaxIOut.Value * 1000);
            }
            else if (this.numericUpDownConfigureBoostIOut.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.BOOST_I_OUT] = (ushort)(this.numericUpDownConfigureBoostIOut.Value * 1000);
            }
            else if (this.numericUpDownConfigureUMinHz.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.UminHz] = (ushort)this.numericUpDownConfigureUMinHz.Value;
            }
            else if (this.numericUpDownConfigureFreqUMax.Equals(sender))
            {
                // The control value is multiplied by 100; for example, 50.25 is stored as 5025.
                this.holdingRegister[HoldingRegister.FreqUmax] = (ushort)(this.numericUpDownConfigureFreqUMax.Value * 100);
            }
            else if (this.numericUpDownConfigureExpSet.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.ExpSet] = (ushort)this.numericUpDownConfigureExpSet.Value;
            }
            else if (this.numericUpDownConfigureDualSpeedMin.Equals(sender)) // Dual Speed
            {
                // The dual speed min control and the jump frequency 1 low control write the same
                // register, Jumping_Frequency_Low_1, so whichever was edited last wins. The max
                // control and jump 1 high share Jumping_Frequency_High_1 in the same way.
                holdingRegister[HoldingRegister.Jumping_Frequency_Low_1] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureDualSpeedMin);
            }
            // Jumping Frequency
            else if (this.numericUpDownConfigureJumpingFreq1Low.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.Jumping_Frequency_Low_1] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureJumpingFreq1Low);
            }
            else if (this.numericUpDownConfigureDualSpeedMax.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.Jumping_Frequency_High_1] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureDualSpeedMax);
            }
            else if (this.numericUpDownConfigureJumpingFreq1High.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.Jumping_Frequency_High_1] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureJumpingFreq1High);
            }
            else if(this.numericUpDownConfigureJumpingFreq2Low.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.Jumping_Frequency_Low_2] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureJumpingFreq2Low);
            }
            else if (this.numericUpDownConfigureJumpingFreq2High.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.Jumping_Frequency_High_2] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureJumpingFreq2High);
            }
            else if (this.numericUpDownConfigureJumpingFreq3Low.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.Jumping_Frequency_Low_3] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureJumpingFreq3Low);
            }
            else if (this.numericUpDownConfigureJumpingFreq3High.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.Jumping_Frequency_High_3] = getRegisterValue_fromRPMHZ(this.numericUpDownConfigureJumpingFreq3High);
            }
            /////////////////////////////
            //  One Bit Set config
            /////////////////////////////
            else if(this.radioButtonConfigureInversAnalogControlEnabled.Equals(sender))
            {
                // Only the "Enabled" radio button is checked here. Its Checked state sets the coil
                // bit directly, so true means the bit is set.
                this.coilsBits[CoilBits.INVERSE_ANALOG_SPEED_INPUT] = this.radioButtonConfigureInversAnalogControlEnabled.Checked;
            }
            else if (this.radioButtonConfigure3PhasePowersupplyEnabled.Equals(sender))
            {
                this.coilsBits[CoilBits.CONFIG_3x230V] = this.radioButtonConfigure3PhasePowersupplyEnabled.Checked;
            }
            else if (this.checkBoxConfigureVeryHighFrequency.Equals(sender))
            {
                this.coilsBits[CoilBits.VERY_HIGH_SWITCH_FREQUENCY] = this.checkBoxConfigureVeryHighFrequency.Checked;
            }
            else if (this.comboBoxConfigureAnalogStart.Equals(sender))
            {
                // The start/stop source and analog start voltage are written through typed
                // coilsBits properties instead of bit indexes.
                this.coilsBits.StartStopSource = (Coils_t.StartStopSource_t)this.comboBoxConfigureAnalogStart.SelectedValue;
            }
            else if (this.comboBoxConfigureStartVoltage.Equals(sender))
            {
                this.coilsBits.AnalogStartVoltage = (Coils_t.AnalogStartVoltage_t)this.comboBoxConfigureStartVoltage.SelectedValue;
            }
            else if (this.comboBoxConfigureDigitalInput1.Equals(sender))                                // Digital Input 1
            {
                // Input and output functions are written through typed holdingRegister properties.
                // The value comes from the version-filtered list, so only options the firmware
                // supports can be chosen.
                holdingRegister.DigitalInputConfig1 = (HoldingRegister_t.DigitalInputConfig)comboBoxConfigureDigitalInput1.SelectedValue;
            }
            else if (this.comboBoxConfigureDigitalInput2.Equals(sender))                                // Digital Input 2
            {
                holdingRegister.DigitalInputConfig2 = (HoldingRegister_t.DigitalInputConfig)comboBoxConfigureDigitalInput2.SelectedValue;
            }
            else if (this.comboBoxConfigureDigitalInput3IOM.Equals(sender))                             // Digital Input 3
            {
                holdingRegister.DigitalInputConfig3IOM = (HoldingRegister_t.IOM_DigitalInputConfig)comboBoxConfigureDigitalInput3IOM.SelectedValue;
            }
            else if (this.comboBoxConfigureDigitalInput4IOM.Equals(sender))                             // Digital Input 4
            {
                holdingRegister.DigitalInputConfig4IOM = (HoldingRegister_t.IOM_DigitalInputConfig)comboBoxConfigureDigitalInput4IOM.SelectedValue;
            }
            else if (this.comboBoxConfigureDigitalOutput1.Equals(sender))                               // Digital Output
            {
                holdingRegister.DigitalOutputConfig1 = (HoldingRegister_t.DigitalOutputConfig)comboBoxConfigureDigitalOutput1.SelectedValue;
            }
            else if (this.comboBoxConfigureIOM_Option1.Equals(sender))                                  // IOM 1
            {
                holdingRegister.IOM_PinFunctionOption1 = (HoldingRegister_t.IOM_PinFunctionOption)comboBoxConfigureIOM_Option1.SelectedValue;
            }
            else if (this.comboBoxConfigureIOM_Option2.Equals(sender))                                  // IOM 2
            {
                holdingRegister.IOM_PinFunctionOption2 = (HoldingRegister_t.IOM_PinFunctionOption_2)comboBoxConfigureIOM_Option2.SelectedValue;
            }
            else if (this.comboBoxConfigureIOM_AnalogInput2.Equals(sender))                             // IOM 2 Analog input Pin configuration
            {
                holdingRegister.IOM_AnalogInConfig2 = (HoldingRegister_t.IOM_AnalogInConfig_2)comboBoxConfigureIOM_AnalogInput2.SelectedValue;
            }
            else if(this.comboBoxConfigureAnalogInputHW.Equals(sender))
            {
                holdingRegister.AnalogInputHW_Mode = (HoldingRegister_t.DV_AnalogInputHW_Mode)comboBoxConfigureAnalogInputHW.SelectedValue;
            }
            else if (this.comboBoxAnalogInputMode.Equals(sender))
            {
                holdingRegister.AnalogInputFunct = (HoldingRegister_t.DV_AnalogInputFunct)comboBoxAnalogInputMode.SelectedValue;
            }
            else if (this.comboBoxAnalogOutputMode.Equals(sender))
            {
                holdingRegister.AnalogOutput = (HoldingRegister_t.AnalogOutputHWConfig)comboBoxAnalogOutputMode.SelectedValue;
            }
            else if(this.checkBoxConfigureAllowFieldWeakening.Equals(sender))
            {
                    // The field weakening permission is one coil bit that follows the check box.
                    coilsBits[CoilBits.ALLOW_USING_FIELD_WEAKENING] = checkBoxConfigureAllowFieldWeakening.Checked;
            }
            else if (this.numericUpDownConfigureThermistorThreshhold.Equals(sender)) // NTC Temperature trigger level
            {
                // The NTC trigger level is stored without scaling.
                this.holdingRegister[HoldingRegister.ThermistorThreshold] = (ushort)this.numericUpDownConfigureThermistorThreshhold.Value;
            }
            else if (this.numericUpDownWindmillingTime.Equals(sender))
            {
                this.holdingRegister[HoldingRegister.MaxWindmillingTime] = (ushort)this.numericUpDownWindmillingTime.Value;
            }
            else
            {
                // This shows the sender's ToString text, which for a control includes its type and
                // text.
                MessageBox.Show("Unknown event sender : " + sender.ToString());
            }

            // This runs after every branch, including the unknown-sender case, so visibility
            // always matches the latest edit.
            ConfigureUpdateVisibility(sender, e);
        }

        /// <summary>
        /// Handles free-text edits of the motor and fan variant combos. The text is parsed as an
        /// unsigned 16-bit number and written back in its normal form. For example, "007" becomes
        /// "7". Text that is not a number, or is above 65535 such as "70000", fails TryParse and
        /// becomes "0". The parsed value is then stored in MotorCfg or FanConfig.
        /// </summary>
        private void ComboBoxConfigureVariantTextChanged(object sender, EventArgs e)
        {
            // If sender is neither variant combo, text stays empty, value stays 0, and nothing is
            // written.
            string text = "";
            ushort value = 0;

            if (comboBoxConfigureMotorVariant.Equals(sender))
            {
                text = comboBoxConfigureMotorVariant.Text;
            }
            else if(comboBoxConfigureFanVariant.Equals(sender))
            {
                text = comboBoxConfigureFanVariant.Text;
            }

            // TryParse sets value to 0 when parsing fails, so an unparsable entry stores 0 instead
            // of keeping the old register value.
            ushort.TryParse(text, out value);

            if (comboBoxConfigureMotorVariant.Equals(sender))
            {
                // After this rewrite the text parses to the same value, so a second TextChanged
                // pass stores the same number again.
                comboBoxConfigureMotorVariant.Text = value.ToString();
                holdingRegister[HoldingRegister.MotorCfg] = value;
            }
            else if(comboBoxConfigureFanVariant.Equals(sender))
            {
                text = comboBoxConfigureFanVariant.Text = value.ToString();
                holdingRegister[HoldingRegister.FanConfig] = value;
            }

        }


        /// <summary>
        /// Converts a raw speed register to the number a control shows. In Hz mode the register
        /// holds hundredths, so 5025 shows as 50.25. In rpm mode the raw value is used as it is.
        /// </summary>
        private decimal getRPMHZ(ushort value)
        {
            if (holdingRegister.RotationsInHz()) return ((Decimal)value) * 0.01M;
            else return (decimal)value;
        }

        /// <summary>
        /// Converts a control's speed value to register units, the inverse of getRPMHZ. In Hz mode
        /// the value is multiplied by 100 (50.25 gives 5025). A result above 65535 is capped, and
        /// the control is set back to the capped value. For example, 700 Hz gives 70000, which caps
        /// to 65535, and the control shows 655.35.
        /// </summary>
        private ushort getRegisterValue_fromRPMHZ(NumericUpDown num)
        {
            Decimal val = num.Value;

            if (holdingRegister.RotationsInHz())
            {
                val *= 100;
            }
            if (val > ushort.MaxValue)
            {
                // The control is set back in its own units so that the field shows what is
                // actually stored. Setting Value can raise the control's change event again, and
                // that later pass then computes 65535 without needing the cap.
                if (holdingRegister.RotationsInHz())
                    num.Value = ((Decimal)ushort.MaxValue) * 0.01M;
                else
                    num.Value = ushort.MaxValue;
                val = ushort.MaxValue;
            }

            // The cast drops any fraction left after scaling; for example, 50.255 Hz becomes
            // 5025.5 and then 5025. A negative control value would make this cast throw
            // OverflowException.
            return (ushort)val;
        }
    }
}
