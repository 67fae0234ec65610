/*
 * Keeps the config generator's text boxes and motor-type combo box in step with two parameter
 * structs, one for AC mode and one for PM mode, chosen each time by ConfigGeneratorUsingAC. When a
 * text box is validated, its text is parsed and stored in that box's field of the active struct.
 * The whole display is then refreshed from that struct, which also redraws the regulator response
 * graphs and reruns the sanity check. Choosing a motor type writes it to both structs, switches
 * which mode-specific controls are visible, and refreshes the display. Starting a new config opens
 * the motor and fan files named by the chosen power size, then enables the editing group boxes.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using LANNERIO.Forms;
using NPlot;
using LANNERIO.DV.Common;



namespace MCV_PC_Tool
{
	public partial class MainForm : Form
	{
        #region Private Functions

        #region Configs

        /// <summary>
        /// Handler shared by the config generator text boxes; it picks the parse type and the
        /// target field by comparing the sender with each known text box. On a parse failure the
        /// box turns red and the method returns at once, so the struct keeps its previous value and
        /// neither the resync nor the sanity check runs. On success the value goes into the AC or
        /// PM struct, as ConfigGeneratorUsingAC selects, and the display is rebuilt from that
        /// struct.
        /// </summary>
        private void TextBoxConfigGeneratorValidated(object sender, EventArgs e)
        {
            // The cast assumes the handler is attached only to TextBox controls; any other sender
            // throws InvalidCastException here.
            TextBox textBox = (TextBox)sender;

            // Comparison is by control identity: the four version and variant boxes hold integer
            // settings, and every other box holds a floating-point one.
            if (textBox.Equals( textBoxConfigGeneratorMotorVersion)
             || textBox.Equals( textBoxConfigGeneratorFanVersion)
             || textBox.Equals( textBoxConfigGeneratorMotorVariant)
             || textBox.Equals( textBoxConfigGeneratorFanVariant)
                )
            {
                // Is the field now a valid value then set default BackColor else change BackColor to Red and exit validation
                ushort value = 0;
                // ushort.TryParse rejects negatives, fractions and anything over 65535, so "70000"
                // and "1.5" fail while "12" yields 12.
                if (!ushort.TryParse(textBox.Text, out value))
                {
                    // Red marks the box as unparsed; returning here skips both the struct write
                    // and the resync, so the user's text stays in the box until it is corrected.
                    textBox.BackColor = ApplicationLookAndFeel.Red;
                    return;
                }
                else
                {
                    // Reset on success, so a box left red by an earlier failed entry goes back to
                    // the normal background.
                    textBox.BackColor = ApplicationLookAndFeel.TextBoxBackGround;
                }

                // Version and variant fields exist in both structs, so these four boxes map to
                // same-named fields in either mode; only the active struct is written, and the
                // other keeps its old value.
                if (ConfigGeneratorUsingAC)
                {
                    if (textBox.Equals(textBoxConfigGeneratorMotorVersion))  { configGenerator_mfccs_AC.MotorConfigVersion = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanVersion))  { configGenerator_mfccs_AC.FanConfigVersion = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorVariant)) { configGenerator_mfccs_AC.MotorConfigVariant = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanVariant)) { configGenerator_mfccs_AC.FanConfigVariant = value; }
                    else { throw new NotImplementedException(); }
                }
                else
                {
                    if (textBox.Equals(textBoxConfigGeneratorMotorVersion))  { configGenerator_mfccs_PM.MotorConfigVersion = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanVersion))  { configGenerator_mfccs_PM.FanConfigVersion = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorVariant)) { configGenerator_mfccs_PM.MotorConfigVariant = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanVariant)) { configGenerator_mfccs_PM.FanConfigVariant = value; }
                    else { throw new NotImplementedException(); }
                }
            }
            else
            {
                // Is the field now a valid value then set default BackColor else change BackColor to Red and exit validation
                double value = 0d;
                // double.TryParse uses the current culture with thousands separators allowed, so
                // the accepted decimal separator depends on the machine; under an English culture
                // "1,5" parses as 15, not 1.5.
                if (!double.TryParse(textBox.Text, out value))
                {
                    textBox.BackColor = ApplicationLookAndFeel.Red;
                    return;
                }
                else
                {
                    textBox.BackColor = ApplicationLookAndFeel.TextBoxBackGround;
                }

                if (ConfigGeneratorUsingAC)
                {
                    // The final else throws NotImplementedException for a box with no AC field,
                    // such as textBoxConfigGeneratorMotorR or the torque-constant box;
                    // ConfigGeneratorUpdateVisibility hides those boxes in AC mode.
                    if (textBox.Equals(textBoxConfigGeneratorMotor_R_s))  { configGenerator_mfccs_AC.R_s = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotor_R_r))  { configGenerator_mfccs_AC.R_r = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotor_L_s)) { configGenerator_mfccs_AC.L_s = value / 1000.0d; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotor_L_r))  { configGenerator_mfccs_AC.L_r = value / 1000.0d; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotor_L_m))  { configGenerator_mfccs_AC.L_m = value / 1000.0d; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorPolePair))  { configGenerator_mfccs_AC.pp = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorRPMMax))  { configGenerator_mfccs_AC.RPM_MaxMotor = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorInertia))  { configGenerator_mfccs_AC.J_motor = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorMaxShaftPower))  { configGenerator_mfccs_AC.Motor_MaxPower = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanInertia))  { configGenerator_mfccs_AC.J_fan = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanNorminalRPM))  { configGenerator_mfccs_AC.RPM_MaxFan = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanNorminalLoad))  { configGenerator_mfccs_AC.T_fan_nominal = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorMaxCurrent))  { configGenerator_mfccs_AC.MaxMotorPhaseCurrentRMS_2 = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorStartDCurrent))  { configGenerator_mfccs_AC.Start_DCurrent_Irms = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorMinimumDCurrent))  { configGenerator_mfccs_AC.Min_DCurrent_Irms = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorMaximumDCurrent))  { configGenerator_mfccs_AC.Max_DCurrent_Irms = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorMergingPercentage))  { configGenerator_mfccs_AC.MergingPercentage = value; }
                    else { throw new NotImplementedException(); }
                }
                else
                {
                    // The PM field set differs from the AC one: a single R instead of R_s and R_r,
                    // L_d and L_q instead of three inductances, plus back-EMF and torque-constant
                    // boxes, and MaxMotorPhaseCurrentRMS instead of MaxMotorPhaseCurrentRMS_2. The
                    // start, minimum and maximum D-current boxes and the merging-percentage box
                    // have no PM field and would reach the throwing else.
                    if (textBox.Equals(textBoxConfigGeneratorMotorR))  { configGenerator_mfccs_PM.R = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotor_L_d)) { configGenerator_mfccs_PM.L_d = value / 1000.0d; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotor_L_q))  { configGenerator_mfccs_PM.L_q = value / 1000.0d; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorPolePair))  { configGenerator_mfccs_PM.pp = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorRPMMax))  { configGenerator_mfccs_PM.RPM_MaxMotor = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorBackEMFConstantVrms1000Rpm))  { configGenerator_mfccs_PM.BEMFConstantVrms1000Rpm = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorInertia))  { configGenerator_mfccs_PM.J_motor = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorTorqueConstant))  { configGenerator_mfccs_PM.K_T = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorMaxShaftPower))  { configGenerator_mfccs_PM.Motor_MaxPower = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanInertia))  { configGenerator_mfccs_PM.J_fan = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanNorminalRPM))  { configGenerator_mfccs_PM.RPM_MaxFan = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorFanNorminalLoad))  { configGenerator_mfccs_PM.T_fan_nominal = value; }
                    else if (textBox.Equals(textBoxConfigGeneratorMotorMaxCurrent))  { configGenerator_mfccs_PM.MaxMotorPhaseCurrentRMS = value; }
                    else { throw new NotImplementedException(); }
                }

            }
            

            // Passing null requests a full refresh rather than only the edited box. Every field is
            // reformatted with ConfigGeneratorStringFormat, the gain boxes and graphs are
            // refreshed from the struct, and the sanity check recolours the boxes; the text just
            // typed is also replaced by the struct's formatted value.
            if (ConfigGeneratorUsingAC)
            {
                TextBoxConfigGeneratorSyncFromStruct_AC(null);
            }
            else
            {
                TextBoxConfigGeneratorSyncFromStruct_PM(null);
            }
        }

        /// <summary>
        /// Copies the AC struct back into the controls. A null sender refreshes everything,
        /// including the regulator gain boxes and both response graphs; a non-null sender refreshes
        /// only the control it equals and leaves the gains and graphs as they are. In both cases
        /// the AC sanity check runs at the end.
        /// </summary>
        private void TextBoxConfigGeneratorSyncFromStruct_AC(object sender)
        {
            // When called from the Config Loader init the complete display
            if (sender == null)
            {
                // Regulator gains are written only on a full refresh; none of them has a branch
                // keyed to a sender.
                textBoxConfigGeneratorIReg_Kp_d.Text = configGenerator_mfccs_AC.IReg_Kp_d.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Ki_d.Text = configGenerator_mfccs_AC.IReg_Ki_d.ToString(ConfigGeneratorStringFormat);

                textBoxConfigGeneratorIReg_Kp_q.Text = configGenerator_mfccs_AC.IReg_Kp_q.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Ki_q.Text = configGenerator_mfccs_AC.IReg_Ki_q.ToString(ConfigGeneratorStringFormat);

                textBoxConfigGeneratorSpeedReg_Ki.Text = configGenerator_mfccs_AC.SpeedReg_Ki.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorSpeedReg_Kp.Text = configGenerator_mfccs_AC.SpeedReg_Kp.ToString(ConfigGeneratorStringFormat);

                // Both graphs are redrawn only on a full refresh, so a single-field sync leaves
                // them as they were last drawn.
                DrawIRegResponseGraf_AC();
                DrawSpeedRegResponseGraf();
            }

                // Each block below pairs one control with one struct field; a sender that matches
                // none of them updates nothing but still reaches the sanity check.
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotor_R_s))
                {
                    textBoxConfigGeneratorMotor_R_s.Text = configGenerator_mfccs_AC.R_s.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotor_R_r))
                {
                    textBoxConfigGeneratorMotor_R_r.Text = configGenerator_mfccs_AC.R_r.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotor_L_s))
                {
                    // Stored inductances are multiplied by 1000 for display, the inverse of the
                    // division in TextBoxConfigGeneratorValidated; a stored L_s of 0.0025 is
                    // formatted from 2.5.
                    textBoxConfigGeneratorMotor_L_s.Text = (configGenerator_mfccs_AC.L_s * 1000.0d).ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotor_L_r))
                {
                    textBoxConfigGeneratorMotor_L_r.Text = (configGenerator_mfccs_AC.L_r * 1000.0d).ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotor_L_m))
                {
                    textBoxConfigGeneratorMotor_L_m.Text = (configGenerator_mfccs_AC.L_m * 1000.0d).ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorStartDCurrent))
                {
                    textBoxConfigGeneratorMotorStartDCurrent.Text = configGenerator_mfccs_AC.Start_DCurrent_Irms.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorMinimumDCurrent))
                {
                    textBoxConfigGeneratorMotorMinimumDCurrent.Text = configGenerator_mfccs_AC.Min_DCurrent_Irms.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorMaximumDCurrent))
                {
                    textBoxConfigGeneratorMotorMaximumDCurrent.Text = configGenerator_mfccs_AC.Max_DCurrent_Irms.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorMergingPercentage))
                {
                    textBoxConfigGeneratorMotorMergingPercentage.Text = configGenerator_mfccs_AC.MergingPercentage.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorPolePair))
                {
                    textBoxConfigGeneratorMotorPolePair.Text = configGenerator_mfccs_AC.pp.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorRPMMax))
                {
                    textBoxConfigGeneratorMotorRPMMax.Text = configGenerator_mfccs_AC.RPM_MaxMotor.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorInertia))
                {
                    textBoxConfigGeneratorMotorInertia.Text = configGenerator_mfccs_AC.J_motor.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorMaxShaftPower))
                {
                    textBoxConfigGeneratorMotorMaxShaftPower.Text = configGenerator_mfccs_AC.Motor_MaxPower.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorMaxCurrent))
                {
                    // In AC mode the current-limit box maps to MaxMotorPhaseCurrentRMS_2, while
                    // the PM path uses MaxMotorPhaseCurrentRMS for the same box.
                    textBoxConfigGeneratorMotorMaxCurrent.Text = configGenerator_mfccs_AC.MaxMotorPhaseCurrentRMS_2.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorFanInertia))
                {
                    textBoxConfigGeneratorFanInertia.Text = configGenerator_mfccs_AC.J_fan.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorFanNorminalRPM))
                {
                    textBoxConfigGeneratorFanNorminalRPM.Text = configGenerator_mfccs_AC.RPM_MaxFan.ToString(ConfigGeneratorStringFormat);
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorFanNorminalLoad))
                {
                    textBoxConfigGeneratorFanNorminalLoad.Text = configGenerator_mfccs_AC.T_fan_nominal.ToString(ConfigGeneratorStringFormat);
                }

                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorVersion))
                {
                    // Version and variant are ushort and use the default ToString rather than
                    // ConfigGeneratorStringFormat, so they appear as plain integers that
                    // ushort.TryParse accepts again on the next validation.
                    textBoxConfigGeneratorMotorVersion.Text = configGenerator_mfccs_AC.MotorConfigVersion.ToString();
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorMotorVariant))
                {
                    textBoxConfigGeneratorMotorVariant.Text = configGenerator_mfccs_AC.MotorConfigVariant.ToString();
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorFanVersion))
                {
                    textBoxConfigGeneratorFanVersion.Text = configGenerator_mfccs_AC.FanConfigVersion.ToString();
                }
                if (sender == null || sender.Equals(textBoxConfigGeneratorFanVariant))
                {
                    textBoxConfigGeneratorFanVariant.Text = configGenerator_mfccs_AC.FanConfigVariant.ToString();
                }

                if (sender == null || sender.Equals(comboBoxConfigGeneratorMotorType))
                {
                    // The struct's motor type is saved before the list is changed and written back
                    // afterwards; that value is the one selected in the combo box.
                    ushort motorType = configGenerator_mfccs_AC.MotorType;
                    // Clean operating
                    if (ConfigGeneratorMotorTypeList.Any(v => ((v < 1) || (v > 3)) && (v != configGenerator_mfccs_AC.MotorType)))
                    {
                        // ToList takes a snapshot of the matches, so the list can be changed
                        // inside the loop without breaking the enumeration.
                        foreach (ushort v in ConfigGeneratorMotorTypeList.Where(v => (v < 1) || (v > 3)).ToList())
                        {
                            ConfigGeneratorMotorTypeList.Remove(v);
                        }
                    }
                    // Ensures the current type is in the list, even when it is out of range, so
                    // that it can be selected; the format handler shows such a value as "Undefined
                    // [n]".
                    if (!ConfigGeneratorMotorTypeList.Contains(configGenerator_mfccs_AC.MotorType))
                    {
                        ConfigGeneratorMotorTypeList.Add(configGenerator_mfccs_AC.MotorType);
                    }
                    configGenerator_mfccs_AC.MotorType = motorType;
                    // Selecting the struct's type keeps the combo box on the value that the
                    // previous step made sure is in the list.
                    comboBoxConfigGeneratorMotorType.SelectedItem = configGenerator_mfccs_AC.MotorType;
                }

                // Must be initialized at last so no red background is set if something else does not parse the first time
                // Its called on every postback to "clean" background
                ConfigGeneratorSanityCheck_AC();
        }

        /// <summary>
        /// Works like the AC sync, driven by the PM struct. A full refresh also writes the back-EMF
        /// constant in Vp per rad/s and the align and align-brake gain sets; a single-field sync
        /// refreshes none of these.
        /// </summary>
        private void TextBoxConfigGeneratorSyncFromStruct_PM(object sender)
        {
            // When called from the Config Loader init the complete display, else only update requested
            if(sender == null)
            {
                // This box has no single-field branch here and no field in the validation handler,
                // so it changes only on a full refresh.
                textBoxConfigGeneratorMotorBackEMFConstantVpRadS.Text = configGenerator_mfccs_PM.BEMFConstantVp_Rad_s.ToString(ConfigGeneratorStringFormat);

                textBoxConfigGeneratorIReg_Kp_d.Text = configGenerator_mfccs_PM.IReg_Kp_d.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Ki_d.Text = configGenerator_mfccs_PM.IReg_Ki_d.ToString(ConfigGeneratorStringFormat);

                textBoxConfigGeneratorIReg_Kp_q.Text = configGenerator_mfccs_PM.IReg_Kp_q.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Ki_q.Text = configGenerator_mfccs_PM.IReg_Ki_q.ToString(ConfigGeneratorStringFormat);

                textBoxConfigGeneratorIReg_Kp_d_align.Text = configGenerator_mfccs_PM.IReg_Kp_d_align.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Kp_q_align.Text = configGenerator_mfccs_PM.IReg_Kp_q_align.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Ki_d_align.Text = configGenerator_mfccs_PM.IReg_Ki_d_align.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Ki_q_align.Text = configGenerator_mfccs_PM.IReg_Ki_q_align.ToString(ConfigGeneratorStringFormat);

                textBoxConfigGeneratorIReg_Kp_d_align_brake.Text = configGenerator_mfccs_PM.IReg_Kp_d_align_brake.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Kp_q_align_brake.Text = configGenerator_mfccs_PM.IReg_Kp_q_align_brake.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Ki_d_align_brake.Text = configGenerator_mfccs_PM.IReg_Ki_d_align_brake.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorIReg_Ki_q_align_brake.Text = configGenerator_mfccs_PM.IReg_Ki_q_align_brake.ToString(ConfigGeneratorStringFormat);

                textBoxConfigGeneratorSpeedReg_Ki.Text = configGenerator_mfccs_PM.SpeedReg_Ki.ToString(ConfigGeneratorStringFormat);
                textBoxConfigGeneratorSpeedReg_Kp.Text = configGenerator_mfccs_PM.SpeedReg_Kp.ToString(ConfigGeneratorStringFormat);

                // Uses the PM current-regulator graph; the speed-regulator graph is shared with
                // the AC path.
                DrawIRegResponseGraf_PM();
                DrawSpeedRegResponseGraf();
            }


            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorR))
            {
                textBoxConfigGeneratorMotorR.Text = configGenerator_mfccs_PM.R.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotor_L_d))
            {
                // L_d and L_q are shown times 1000, matching the division by 1000 when they are
                // entered.
                textBoxConfigGeneratorMotor_L_d.Text = (configGenerator_mfccs_PM.L_d * 1000.0d).ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotor_L_q))
            {
                textBoxConfigGeneratorMotor_L_q.Text = (configGenerator_mfccs_PM.L_q * 1000.0d).ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorPolePair))
            {
                textBoxConfigGeneratorMotorPolePair.Text = configGenerator_mfccs_PM.pp.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorRPMMax))
            {
                textBoxConfigGeneratorMotorRPMMax.Text = configGenerator_mfccs_PM.RPM_MaxMotor.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorBackEMFConstantVrms1000Rpm))
            {
                textBoxConfigGeneratorMotorBackEMFConstantVrms1000Rpm.Text = configGenerator_mfccs_PM.BEMFConstantVrms1000Rpm.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorInertia))
            {
                textBoxConfigGeneratorMotorInertia.Text = configGenerator_mfccs_PM.J_motor.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorTorqueConstant))
            {
                textBoxConfigGeneratorMotorTorqueConstant.Text = configGenerator_mfccs_PM.K_T.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorMaxShaftPower))
            {
                textBoxConfigGeneratorMotorMaxShaftPower.Text = configGenerator_mfccs_PM.Motor_MaxPower.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorMaxCurrent))
            {
                textBoxConfigGeneratorMotorMaxCurrent.Text = configGenerator_mfccs_PM.MaxMotorPhaseCurrentRMS.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorFanInertia))
            {
                textBoxConfigGeneratorFanInertia.Text = configGenerator_mfccs_PM.J_fan.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorFanNorminalRPM))
            {
                textBoxConfigGeneratorFanNorminalRPM.Text = configGenerator_mfccs_PM.RPM_MaxFan.ToString(ConfigGeneratorStringFormat);
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorFanNorminalLoad))
            {
                textBoxConfigGeneratorFanNorminalLoad.Text = configGenerator_mfccs_PM.T_fan_nominal.ToString(ConfigGeneratorStringFormat);
            }

            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorVersion))
            {
                textBoxConfigGeneratorMotorVersion.Text = configGenerator_mfccs_PM.MotorConfigVersion.ToString();
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorMotorVariant))
            {
                textBoxConfigGeneratorMotorVariant.Text = configGenerator_mfccs_PM.MotorConfigVariant.ToString();
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorFanVersion))
            {
                textBoxConfigGeneratorFanVersion.Text = configGenerator_mfccs_PM.FanConfigVersion.ToString();
            }
            if (sender == null || sender.Equals(textBoxConfigGeneratorFanVariant))
            {
                textBoxConfigGeneratorFanVariant.Text = configGenerator_mfccs_PM.FanConfigVariant.ToString();
            }

            if (sender == null || sender.Equals(comboBoxConfigGeneratorMotorType))
            {
                // Same list cleanup as in the AC sync, driven by the PM struct's MotorType; the
                // combo-box handler writes the same type to both structs, so both paths normally
                // see the same value.
                ushort motorType = configGenerator_mfccs_PM.MotorType;
                // Clean operating
                if (ConfigGeneratorMotorTypeList.Any(v => ((v < 1) || (v > 3)) && (v != configGenerator_mfccs_PM.MotorType)))
                {
                    foreach (ushort v in ConfigGeneratorMotorTypeList.Where(v => (v < 1) || (v > 3)).ToList())
                    {
                        ConfigGeneratorMotorTypeList.Remove(v);
                    }
                }
                if (!ConfigGeneratorMotorTypeList.Contains(configGenerator_mfccs_PM.MotorType))
                {
                    ConfigGeneratorMotorTypeList.Add(configGenerator_mfccs_PM.MotorType);
                }
                configGenerator_mfccs_PM.MotorType = motorType;
                comboBoxConfigGeneratorMotorType.SelectedItem = configGenerator_mfccs_PM.MotorType;
            }

            // Must be initialized at last so no red background is set if something else does not parse the first time
            // Its called on every postback to "clean" background
            ConfigGeneratorSanityCheck_PM();
        }

        /// <summary>
        /// Enables or disables, as one unit, the five group boxes that hold the motor, fan and
        /// controller settings; a disabled group box also disables the controls inside it.
        /// </summary>
        private void ConfigGeneratorSetActive(bool active)
        {
            groupBoxConfigGeneratorMotor.Enabled = active;
            groupBoxConfigGeneratorFan.Enabled = active;
            groupBoxConfigGeneratorCurrentControllerId.Enabled = active;
            groupBoxConfigGeneratorCurrentControllerIq.Enabled = active;
            groupBoxConfigGeneratorSpeedController.Enabled = active;
        }

        /// <summary>
        /// The dialog result gates everything: on Cancel nothing is opened and the group boxes keep
        /// their current enabled state. On OK the motor config file is opened first and the fan
        /// config second, both named by the chosen power size, and editing is enabled only after
        /// both calls return.
        /// </summary>
        private void ButtonConfigGeneratorNewConfigClick(object sender, EventArgs e)
        {
            if (powerSizeChooser.ShowDialog(this) == DialogResult.OK)
            {
                ConfigGeneratorPowersizeChooser.PowerSizeStruct chosenPowerSize = powerSizeChooser.ChosenPowerSize;
                ConfigGenerator_OpenConfig(chosenPowerSize.MotorConfigFilename);
                ConfigGenerator_OpenConfig(chosenPowerSize.FanConfigFilename);
                ConfigGeneratorSetActive(true);
            }
        }

        /// <summary>
        /// Format handler for the motor-type combo box; it changes only each item's display text,
        /// so SelectedItem stays a number. Types 1, 2 and 3 get fixed names, and any other type,
        /// such as 7, shows as "Undefined [7]". The unboxing cast requires e.Value to be a boxed
        /// ushort, otherwise it throws InvalidCastException.
        /// </summary>
        private void ComboBoxConfigGeneratorMotorTypeFormat(object sender, ListControlConvertEventArgs e)
        {
            switch ((ushort)e.Value)
            {
                case 1:
                    e.Value = "PM";
                    break;
                case 2:
                    e.Value = "AC";
                    break;
                case 3:
                    e.Value = "PM NZ";
                    break;
                default:
                    // e.Value still holds the original boxed number here, so ToString gives its
                    // digits.
                    e.Value = "Undefined [" + e.Value.ToString() + "]";
                    break;
            }
        }

        /// <summary>
        /// An item must be selected, because unboxing a null SelectedItem throws
        /// NullReferenceException. The type is written to both structs, so the AC and PM settings
        /// agree whichever mode ConfigGeneratorUsingAC then picks. Visibility is updated first,
        /// then the struct for the now-active mode is copied into the controls in full.
        /// </summary>
        private void ComboBoxConfigGeneratorMotorTypeSelectedIndexChanged(object sender, EventArgs e)
        {
            configGenerator_mfccs_PM.MotorType = (ushort)comboBoxConfigGeneratorMotorType.SelectedItem;
            configGenerator_mfccs_AC.MotorType = (ushort)comboBoxConfigGeneratorMotorType.SelectedItem;

            ConfigGeneratorUpdateVisibility();
            if (ConfigGeneratorUsingAC)
            {
                TextBoxConfigGeneratorSyncFromStruct_AC(null);
            }
            else
            {
                TextBoxConfigGeneratorSyncFromStruct_PM(null);
            }
        }

        /// <summary>
        /// Shows the active mode's controls and hides the other mode's. Each PM control's Visible
        /// is the negation of ConfigGeneratorUsingAC and each AC control's Visible equals it,
        /// except buttonConfigGeneratorNewConfig_AC, which stays hidden in both modes. Controls
        /// used by both modes, such as the pole-pair and inertia boxes, are not touched here.
        /// </summary>
        private void ConfigGeneratorUpdateVisibility()
        {
            // tableLayoutPanel37 and the fan group box are hidden while the child controls are
            // toggled and are shown again at the end, so both are visible in either mode.
            tableLayoutPanel37.Visible = false;
            groupBoxConfigGeneratorFan.Visible = false;

            // PM
            {
                buttonConfigGeneratorOpen_PM.Visible = !ConfigGeneratorUsingAC;
                buttonConfigGeneratorGetConfigFromDrive_PM.Visible = !ConfigGeneratorUsingAC;
                buttonConfigGeneratorSave_PM.Visible = !ConfigGeneratorUsingAC;
                buttonConfigGeneratorSendConfigToDrive_PM.Visible = !ConfigGeneratorUsingAC;
                buttonConfigGeneratorAutoGain_PM.Visible = !ConfigGeneratorUsingAC;
                buttonConfigGeneratorNewConfig_PM.Visible = !ConfigGeneratorUsingAC;

                // These numbered labels are switched together with the PM-only boxes; making a box
                // PM-only or shared requires changing its label's line here as well.
                label21.Visible = !ConfigGeneratorUsingAC;
                label22.Visible = !ConfigGeneratorUsingAC;
                label40.Visible = !ConfigGeneratorUsingAC;
                label35.Visible = !ConfigGeneratorUsingAC;
                label23.Visible = !ConfigGeneratorUsingAC;
                label37.Visible = !ConfigGeneratorUsingAC;
                label66.Visible = !ConfigGeneratorUsingAC;
                label67.Visible = !ConfigGeneratorUsingAC;
                label68.Visible = !ConfigGeneratorUsingAC;
                label69.Visible = !ConfigGeneratorUsingAC;
                label62.Visible = !ConfigGeneratorUsingAC;
                label63.Visible = !ConfigGeneratorUsingAC;
                label64.Visible = !ConfigGeneratorUsingAC;
                label65.Visible = !ConfigGeneratorUsingAC;
                label44.Visible = !ConfigGeneratorUsingAC;
                label38.Visible = !ConfigGeneratorUsingAC;

                textBoxConfigGeneratorMotorR.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotor_L_d.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotor_L_q.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotorBackEMFConstantVrms1000Rpm.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotorBackEMFConstantVpRadS.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotorTorqueConstant.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorIReg_Kp_q_align.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorIReg_Ki_q_align.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorIReg_Kp_q_align_brake.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorIReg_Ki_q_align_brake.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorIReg_Kp_d_align.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorIReg_Ki_d_align.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorIReg_Kp_d_align_brake.Visible = !ConfigGeneratorUsingAC;
                textBoxConfigGeneratorIReg_Ki_d_align_brake.Visible = !ConfigGeneratorUsingAC;
            }

            // AC
            {
                buttonConfigGeneratorOpen_AC.Visible = ConfigGeneratorUsingAC;
                buttonConfigGeneratorGetConfigFromDrive_AC.Visible = ConfigGeneratorUsingAC;
                buttonConfigGeneratorSave_AC.Visible = ConfigGeneratorUsingAC;
                buttonConfigGeneratorSendConfigToDrive_AC.Visible = ConfigGeneratorUsingAC;
                buttonConfigGeneratorAutoGain_AC.Visible = ConfigGeneratorUsingAC;
                // Hidden in both modes, unlike the other AC buttons, which follow
                // ConfigGeneratorUsingAC.
                buttonConfigGeneratorNewConfig_AC.Visible = false;

                textBoxConfigGeneratorMotor_R_s.Visible = ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotor_R_r.Visible = ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotor_L_s.Visible = ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotor_L_r.Visible = ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotor_L_m.Visible = ConfigGeneratorUsingAC;
                // These numbered labels are switched together with the AC-only boxes, the reverse
                // of the PM group above.
                label43.Visible = ConfigGeneratorUsingAC;
                label57.Visible = ConfigGeneratorUsingAC;
                label51.Visible = ConfigGeneratorUsingAC;
                label47.Visible = ConfigGeneratorUsingAC;
                label45.Visible = ConfigGeneratorUsingAC;
                label58.Visible = ConfigGeneratorUsingAC;
                label59.Visible = ConfigGeneratorUsingAC;
                label60.Visible = ConfigGeneratorUsingAC;
                label61.Visible = ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotorStartDCurrent.Visible = ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotorMinimumDCurrent.Visible = ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotorMaximumDCurrent.Visible = ConfigGeneratorUsingAC;
                textBoxConfigGeneratorMotorMergingPercentage.Visible = ConfigGeneratorUsingAC;
            }


            // Both
            {
                tableLayoutPanel37.Visible = true;
                groupBoxConfigGeneratorFan.Visible = true;
            }
        }
        #endregion
        #endregion
    }
}
