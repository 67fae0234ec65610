/*
 * Drives the Operate and Setup tabs of the main form. Operate code copies the shared operateData
 * into the controls under its SyncLock, rebuilds an NPlot chart from the logged history, and
 * writes user actions back into operateData under the same lock: start/stop, alarm reset, constant
 * D current and RPM setpoint. It also logs rows to a CSV file. While the GUI refresh runs,
 * operateDisableRPMSetAndON_OFF_Update is held true so the start/stop and RPM handlers make no
 * write-back during it. Setup code fills the serial and protocol selectors, hides controls by
 * access level, and polls the port list on a timer while its tab is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using NPlot;
using log4net;
using System.Runtime.CompilerServices;
using LANNERIO.DV.Common;
using LANNERIO.MCV;
using LANNERIO.Forms;

namespace MCV_PC_Tool
{
    public partial class MainForm : Form
    {
        #region Operate
        void OperateCopyOperateDataToGui()
        {
            // Nothing is shown until an input register exists; the pattern match also binds a
            // local so the rest reads one reference.
            if (operateData.InputRegister is not { } inputRegister)
            {
                return;
            }

            lock (operateData.SyncLock)
            {
                // Held true until the end of the block so the start/stop and RPM handlers do not
                // write back while controls are being updated; it is cleared at the end of this
                // block.
                operateDisableRPMSetAndON_OFF_Update = true;
                // The raw value is divided by 100 in Hz mode, so 5000 shows as "50.00 Hz";
                // otherwise 1500 shows as "1500 rpm".
                textBoxOperateRPMOut.Text = OperateGetRPMSet<float>(inputRegister.RPMout).ToString(inputRegister.RotationsInHz() ? "0.00 Hz" : "0. rpm");
                labelOperateRPM.Text = inputRegister.RotationsInHz() ? "Hz" : "RPM";
                // Temperature is held in hundredths, so 2345 shows as "23.45 °C".
                textBoxOperateTemp.Text = ((double)inputRegister.Temperature * 0.01).ToString("0.00 °C");
                textBoxOperateInputVoltage.Text = inputRegister[LANNERIO.MCV.InputRegister.VOLTAGE_IN].ToString() + " V";
                // Scaled by 0.001, so a raw 1500 shows as "1.500 kW"; the current below is scaled
                // the same way.
                textBoxOperatePowerIn.Text = ((double)inputRegister[LANNERIO.MCV.InputRegister.POWER_IN] * 0.001).ToString("0.000 kW");
                textBoxOperateCurrentOut.Text = ((double)inputRegister[LANNERIO.MCV.InputRegister.I_OUT] * 0.001).ToString("0.000 A");

                // Set when any warning, alarm or error is present.
                operateAlarmActive = operateData.Status.ThereIsAnWarning() || operateData.Status.ThereIsAnAlarm() || operateData.Status.ThereIsAnError();

                labelOperateFiremodeActive.Visible = operateData.FiremodeActive;
                flashLedOperateFireModeActive.Visible = operateData.FiremodeActive;
                flashLedOperateFireModeActive.Flash = operateData.FiremodeActive;

                labelOperateHMIManualOverrideActive.Visible = operateData.HMIManualOverrride;
                flashLedOperateHMIManualOverrideActive.Visible = operateData.HMIManualOverrride;
                flashLedOperateHMIManualOverrideActive.Flash = operateData.HMIManualOverrride;

                // Limits are converted to the same display units as the setpoint, so in Hz mode a
                // raw 5000 becomes 50.
                trackBarOperateRPMSet.Maximum = OperateGetRPMSet<int>(operateData.MaxRPM);
                trackBarOperateRPMSet.Minimum = OperateGetRPMSet<int>(operateData.MinRPM);

                numericUpDownOperateRPMSet.Maximum = OperateGetRPMSet<int>(operateData.MaxRPM);
                numericUpDownOperateRPMSet.Minimum = OperateGetRPMSet<int>(operateData.MinRPM);

                groupBoxOperatePecSet.Text = inputRegister.RotationsInHz() ? "Hz" : "RPM";

                AGaugeOperateSpeed.Value = operateData.AbsPrcOut;
                textBoxOperateAlarm.Lines = operateData.Status.GetStatus();

                // These readings exist only from ver203 on; the matching graph axis selectors are
                // hidden with them, as curves 5 to 7 are only charted from that version.
                if (operateData.Version >= Version_t.ver203)
                {
                    textBoxOperateV_DC_Bus.Visible = true;
                    textBoxOperateVMotorRMS.Visible = true;
                    textBoxOperate_VDCBusRipple.Visible = true;
                    labelOperate_V_DC_Bus_Ripple.Visible = true;
                    labelOperateV_DC_Bus.Visible = true;
                    labelOperateV_Motor.Visible = true;
                    radioButtonOperateDC_Bus_Voltage_graphYAxis_1.Visible = true;
                    radioButtonOperateDC_Bus_Voltage_graphYAxis_2.Visible = true;
                    radioButtonOperateMotorVoltage_graphYAxis_1.Visible = true;
                    radioButtonOperateMotorVoltage_graphYAxis_2.Visible = true;
                    radioButtonOperateDCBusRipple_graphYAxis_1.Visible = true;
                    radioButtonOperateDCBusRipple_graphYAxis_2.Visible = true;

                    textBoxOperateV_DC_Bus.Text = inputRegister[LANNERIO.MCV.InputRegister.V_DC_Bus].ToString() + " V";
                    textBoxOperateVMotorRMS.Text = inputRegister[LANNERIO.MCV.InputRegister.V_MotorRMS].ToString() + " V";
                    textBoxOperate_VDCBusRipple.Text = inputRegister.RelativeDCBusRipple.ToString("0.0") + " %";
                }
                else
                {
                    textBoxOperateV_DC_Bus.Visible = false;
                    textBoxOperateVMotorRMS.Visible = false;
                    textBoxOperate_VDCBusRipple.Visible = false;
                    labelOperate_V_DC_Bus_Ripple.Visible = false;
                    labelOperateV_DC_Bus.Visible = false;
                    labelOperateV_Motor.Visible = false;
                    radioButtonOperateDC_Bus_Voltage_graphYAxis_1.Visible = false;
                    radioButtonOperateDC_Bus_Voltage_graphYAxis_2.Visible = false;
                    radioButtonOperateMotorVoltage_graphYAxis_1.Visible = false;
                    radioButtonOperateMotorVoltage_graphYAxis_2.Visible = false;
                    radioButtonOperateDCBusRipple_graphYAxis_1.Visible = false;
                    radioButtonOperateDCBusRipple_graphYAxis_2.Visible = false;
                }

                textBoxOperateTotalOperationtime.Text = inputRegister.OperatingTime.ToString();

                // Total power consumption is only shown from ver207 on.
                if (operateData.Version >= Version_t.ver207)
                {
                    textBoxOperateTotalPowerConsumption.Visible = true;
                    labelOperateTotalPowerConsumption.Visible = true;
                    textBoxOperateTotalPowerConsumption.Text = inputRegister.TotalPowerConsumption_kWh.ToString("0.000 kWh");
                }
                else
                {
                    textBoxOperateTotalPowerConsumption.Visible = false;
                    labelOperateTotalPowerConsumption.Visible = false;
                }

                ButtonControllStartStopPosition(operateData.On_Off, operateData.MonitorMode);

                // In monitor mode, or when a setpoint reload was requested, the controls are
                // disabled and the numeric box is reloaded from the device's RPMSet. Clearing
                // updatePRCSet makes the reload happen once, so outside monitor mode the controls
                // are enabled again on the next refresh.
                if (operateData.MonitorMode || updatePRCSet)
                {
                    buttonOperateStartStop.Enabled = false;
                    trackBarOperateRPMSet.Enabled = false;
                    numericUpDownOperateRPMSet.Enabled = false;
                    updatePRCSet = false;
                    SetNumericUpDownWithAutoLimit(numericUpDownOperateRPMSet, OperateGetRPMSet<int>(operateData.RPMSet));
                }
                else
                {
                    buttonOperateStartStop.Enabled = true;
                    trackBarOperateRPMSet.Enabled = true;
                    numericUpDownOperateRPMSet.Enabled = true;
                }
                operateDisableRPMSetAndON_OFF_Update = false;
            }
        }

        /// <summary>
        /// Maps curve index 0 to 7 to its axis choice: 1 for the left Y axis, 2 for the right, 0
        /// when neither radio button is checked. Any other index throws.
        /// </summary>
        int OperateGraphAxesEnabled(int i)
        {
            return i switch
            {
                0 => radioButtonOperateMotorRPM_graphYAxis_1.Checked ? 1 : radioButtonOperateMotorRPM_graphYAxis_2.Checked ? 2 : 0,
                1 => radioButtonOperateTemp_graphYAxis_1.Checked ? 1 : radioButtonOperateTemp_graphYAxis_2.Checked ? 2 : 0,
                2 => radioButtonOperateInputVoltage_graphYAxis_1.Checked ? 1 : radioButtonOperateInputVoltage_graphYAxis_2.Checked ? 2 : 0,
                3 => radioButtonOperatePowerIn_graphYAxis_1.Checked ? 1 : radioButtonOperatePowerIn_graphYAxis_2.Checked ? 2 : 0,
                4 => radioButtonOperateMotorCurrent_graphYAxis_1.Checked ? 1 : radioButtonOperateMotorCurrent_graphYAxis_2.Checked ? 2 : 0,
                5 => radioButtonOperateDC_Bus_Voltage_graphYAxis_1.Checked ? 1 : radioButtonOperateDC_Bus_Voltage_graphYAxis_2.Checked ? 2 : 0,
                6 => radioButtonOperateMotorVoltage_graphYAxis_1.Checked ? 1 : radioButtonOperateMotorVoltage_graphYAxis_2.Checked ? 2 : 0,
                7 => radioButtonOperateDCBusRipple_graphYAxis_1.Checked ? 1 : radioButtonOperateDCBusRipple_graphYAxis_2.Checked ? 2 : 0,
                _ => throw new ArgumentOutOfRangeException(nameof(i)),
            };
        }

        /// <summary>
        /// True as soon as one curve within the version's curve count has an axis chosen.
        /// </summary>
        bool OperateGraphSomeAxesEnabled(Version_t version)
        {
            for (int i = 0; i < OperateMaxCurvesCount(version); i++)
            {
                if (OperateGraphAxesEnabled(i) != 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Older devices have 5 curves; from ver203 on there are 8, adding DC bus voltage, motor
        /// voltage and DC bus ripple.
        /// </summary>
        static int OperateMaxCurvesCount(Version_t version)
        {
            return version < Version_t.ver203 ? 5 : 8;
        }

        void OperateUpdateDataChart()
        {
            // The last span is copied to an array so both the ordinate and abscissa projections
            // read the same samples.
            KeyValuePair<DateTime, OperateData_t>[] data = OperatingDataCollection.GetLastSpan(Operate_LoggingTimeSpanOnGraph).ToArray();
            // Projects curve i out of every sample through the per-curve conversion function.
            List<double> value(int i) => data.Select(s => OperateGraphValueDoubleFunc[i](s.Value.InputRegister)).ToList();
            // The surface is cleared and the grid re-added on every update, so only curves added
            // below are drawn.
            operatePlotSurface2D1.Clear();
            Grid grid1 = new Grid();
            operatePlotSurface2D1.Add(grid1, PlotSurface2D.XAxisPosition.Bottom, PlotSurface2D.YAxisPosition.Left);
            operatePlotSurface2D1.Title = "Line Graph";

            // The newest sample's version decides how many curves exist.
            if (data.Length > 0 && OperateGraphSomeAxesEnabled(data.Last().Value.Version))
            {
                for (int i = 0; i < OperateMaxCurvesCount(data.Last().Value.Version); i++)
                {
                    int axisEnabled = OperateGraphAxesEnabled(i);

                    // Each LinePlot is created once and reused; only its data is replaced on later
                    // calls.
                    if (operateLinePlot[i].linePlot is null)
                    {
                        operateLinePlot[i].linePlot = new LinePlot { Label = OperateGraphLabel[i], Color = GraphColor[i] };
                    }

                    // Ordinate and abscissa come from the same array, so both lists have the same
                    // length.
                    operateLinePlot[i].linePlot!.OrdinateData = value(i);
                    operateLinePlot[i].linePlot.AbscissaData = data.Select(s => s.Key).ToList();

                    if (axisEnabled != 0)
                    {
                        operatePlotSurface2D1.Add(operateLinePlot[i].linePlot, PlotSurface2D.XAxisPosition.Bottom, axisEnabled == 1 ? PlotSurface2D.YAxisPosition.Left : PlotSurface2D.YAxisPosition.Right);

                        if (axisEnabled == 1)
                        {
                            operatePlotSurface2D1.YAxis1.Label = "[" + OperateGraphUnit[i] + "]";
                            // The axis range is widened by 5% and then anchored at zero when it is
                            // all on one side. For example, 10..200 becomes 10.5..210, then
                            // 0..210; -200..-10 becomes -210..-10.5, then -210..0; a mixed
                            // -50..100 stays at -52.5..105. The label shows the unit of the last
                            // curve put on this axis.
                            operatePlotSurface2D1.YAxis1.WorldMax *= 1.05;
                            operatePlotSurface2D1.YAxis1.WorldMin *= 1.05;
                            if (operatePlotSurface2D1.YAxis1.WorldMin >= 0.0)
                            {
                                operatePlotSurface2D1.YAxis1.WorldMin = 0.0;
                            }
                            else if (operatePlotSurface2D1.YAxis1.WorldMax < 0.0)
                            {
                                operatePlotSurface2D1.YAxis1.WorldMax = 0.0;
                            }
                        }
                        else if (axisEnabled == 2)
                        {
                            // Same widening and zero anchoring as for the left axis, applied to
                            // the right axis.
                            operatePlotSurface2D1.YAxis2.Label = "[" + OperateGraphUnit[i] + "]";
                            operatePlotSurface2D1.YAxis2.WorldMax *= 1.05;
                            operatePlotSurface2D1.YAxis2.WorldMin *= 1.05;
                            if (operatePlotSurface2D1.YAxis2.WorldMin >= 0.0)
                            {
                                operatePlotSurface2D1.YAxis2.WorldMin = 0.0;
                            }
                            else if (operatePlotSurface2D1.YAxis2.WorldMax < 0.0)
                            {
                                operatePlotSurface2D1.YAxis2.WorldMax = 0.0;
                            }
                        }
                    }
                }
            }
            else
            {
                // With no samples or no axis chosen, an empty LinePlot is added in place of
                // curves.
                operatePlotSurface2D1.Add(new LinePlot { }, PlotSurface2D.XAxisPosition.Bottom, PlotSurface2D.YAxisPosition.Left);
            }

            operatePlotSurface2D1.XAxis1.Label = "Time";

            // A legend is built and attached only when the surface has none.
            if (operatePlotSurface2D1.Legend is null)
            {
                operateLinePlotLegend = new()
                {
                    VerticalEdgePlacement = Legend.Placement.Outside,
                    HorizontalEdgePlacement = Legend.Placement.Outside,
                    BorderStyle = LegendBase.BorderType.Line
                };
                operateLinePlotLegend.AttachTo(PlotSurface2D.XAxisPosition.Top, PlotSurface2D.YAxisPosition.Left);
                operatePlotSurface2D1.Legend = operateLinePlotLegend;
            }

            operatePlotSurface2D1.Refresh();
        }

        /// <summary>
        /// Converts a raw device value to display units: divided by 100 in Hz mode, unchanged in
        /// RPM mode. Casting to int truncates, so 5075 in Hz mode gives 50. Types other than int,
        /// float, double or decimal throw TypeAccessException.
        /// </summary>
        T OperateGetRPMSet<T>(double RPMSet)
        {
            RPMSet /= operateData.InputRegister.RotationsInHz() ? 100.0 : 1.0;

            object result = typeof(T) == typeof(int) ? (int)RPMSet
                          : typeof(T) == typeof(float) ? (float)RPMSet
                          : typeof(T) == typeof(double) ? RPMSet
                          : typeof(T) == typeof(decimal) ? (decimal)RPMSet
                          : throw new TypeAccessException();

            // The boxed result already has type T; ChangeType then lets the object be cast to T.
            return (T)Convert.ChangeType(result, typeof(T));
        }

        /// <summary>
        /// Inverse of OperateGetRPMSet: a display value is multiplied by 100 in Hz mode, so 50 Hz
        /// becomes 5000, and passed through in RPM mode.
        /// </summary>
        T OperateSetPRCSet<T>(double RPM_Hz)
        {
            RPM_Hz *= operateData.InputRegister.RotationsInHz() ? 100.0 : 1.0;

            object result = typeof(T) == typeof(int) ? (int)RPM_Hz
                          : typeof(T) == typeof(float) ? (float)RPM_Hz
                          : typeof(T) == typeof(double) ? RPM_Hz
                          : typeof(T) == typeof(decimal) ? (decimal)RPM_Hz
                          : throw new TypeAccessException();

            return (T)Convert.ChangeType(result, typeof(T));
        }


        /// <summary>
        /// Toggles the requested on/off state, unless a GUI refresh is in progress.
        /// </summary>
        private void ButtonControllStartStopClick(object sender, EventArgs e) //start stop button
        {
            lock (operateData.SyncLock)
            {
                if (!operateDisableRPMSetAndON_OFF_Update)
                {
                    operateData.On_Off = !operateData.On_Off;
                }
            }
        }

        /// <summary>
        /// In monitor mode the button is gray and reports the state ("On"/"Off"). Otherwise it
        /// names the action to take: red "Stop" while on, green "Start" while off.
        /// </summary>
        private void ButtonControllStartStopPosition(bool on, bool MonitorMode)
        {
            if (on)
            {
                buttonOperateStartStop.BackColor = MonitorMode ? ApplicationLookAndFeel.ButtonGray : ApplicationLookAndFeel.Red;
                buttonOperateStartStop.Text = MonitorMode ? "On" : "Stop";
            }
            else
            {
                buttonOperateStartStop.BackColor = MonitorMode ? ApplicationLookAndFeel.ButtonGray : ApplicationLookAndFeel.Green;
                buttonOperateStartStop.Text = MonitorMode ? "Off" : "Start";
            }
        }

        /// <summary>
        /// Only raises the reset request flag in operateData; the flag is set under the lock.
        /// </summary>
        private void ButtonOperateResetAlarmClick(object sender, EventArgs e)
        {
            lock (operateData.SyncLock)
            {
                operateData.ResetAlarm = true;
            }
        }

        /// <summary>
        /// The numeric value is copied as a float percentage under the lock.
        /// </summary>
        private void ButtonOperateConstantDCurrentWriteClick(object sender, EventArgs e)
        {
            lock (operateData.SyncLock)
            {
                operateData.ConstantDCurrent_perc = (float)numericUpDownOperateConstantDCurrent.Value;
            }
        }

        /// <summary>
        /// Keeps the numeric box and track bar in step and writes the setpoint. Syncing one control
        /// raises the other's ValueChanged, so operateDisableRPMSetEvent blocks that second entry.
        /// </summary>
        private void RPMValueChanged(object? sender, EventArgs e)
        {
            if (operateDisableRPMSetEvent)
            {
                return;
            }

            operateDisableRPMSetEvent = true;

            // Whichever control raised the event is copied into the other, with limits applied by
            // the auto-limit helpers.
            if (numericUpDownOperateRPMSet.Equals(sender))
            {
                SetTrackBarWithAutoLimit(trackBarOperateRPMSet, (int)numericUpDownOperateRPMSet.Value);
            }
            else if (trackBarOperateRPMSet.Equals(sender))
            {
                SetNumericUpDownWithAutoLimit(numericUpDownOperateRPMSet, trackBarOperateRPMSet.Value);
            }

            lock (operateData.SyncLock)
            {
                // A null sender skips the write. The track bar value, now synced, is converted to
                // device units, so 50 in Hz mode is stored as 5000.
                if (sender is not null && !operateDisableRPMSetAndON_OFF_Update)
                {
                    operateData.RPMSet = OperateSetPRCSet<double>(trackBarOperateRPMSet.Value);
                }
            }

            operateDisableRPMSetEvent = false;
        }

        /// <summary>
        /// Return in the constant D current box writes the value as the Write button does; other
        /// keys are left to the control.
        /// </summary>
        private void NumericUpDownOperateConstantDCurrentKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                ButtonOperateConstantDCurrentWriteClick(sender, new());
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Checking the box asks for a path, replaces any existing file with a header line, writes
        /// every collected row, then turns on ongoing logging. Setting Checked back to false on
        /// failure or cancel raises this handler again, and that run takes the unchecked branch.
        /// </summary>
        private void CheckBoxOperateLogToFileCheckedChanged(object sender, EventArgs e)
        {
            bool openOK = false;
            // Placeholder so ex is assigned even when no exception is caught.
            Exception ex = new();

            if (checkBoxOperateLogToFile.Checked)
            {
                if (ShowSaveDialog(fileDialogFilterCSV, textBoxOperateLogFilename.Text, out string FileName))
                {
                    textBoxOperateLogFilename.Text = FileName;
                    try
                    {
                        if (File.Exists(FileName))
                        {
                            File.Delete(FileName);
                        }

                        using StreamWriter sw = new(File.Open(FileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite));
                        // The writer is a using declaration, so it is disposed when the try block
                        // ends, closing the file before rows are appended by File.AppendAllText.
                        sw.WriteLine("Date time;" + operateData.GetCSVHeader());
                        openOK = true;
                    }
                    catch (Exception _ex)
                    {
                        ex = _ex;
                        openOK = false;
                    }

                    if (openOK)
                    {
                        // A failing row is reported and the loop goes on with the next one.
                        foreach (var data in OperatingDataCollection.GetAll())
                        {
                            try
                            {
                                SaveOperateToFile(data.Key, data.Value, textBoxOperateLogFilename.Text);
                            }
                            catch (Exception _ex)
                            {
                                ReportError(_ex.ToString());
                            }
                        }

                        Operate_LogToFileEnabled = true;
                        textBoxOperateLogFilename.Enabled = false;
                    }
                    else
                    {
                        // Unchecking here re-enters the handler, which clears
                        // Operate_LogToFileEnabled and re-enables the filename box.
                        checkBoxOperateLogToFile.Checked = false;
                        MessageBox.Show(ex.Message);
                    }
                }
                else
                {
                    checkBoxOperateLogToFile.Checked = false;
                }
            }
            else
            {
                // Turning logging off frees the filename box for editing again.
                Operate_LogToFileEnabled = false;
                textBoxOperateLogFilename.Enabled = true;
            }
        }

        /// <summary>
        /// Appends one row: local time with four fractional second digits, a semicolon, then the
        /// data's CSV fields and "\n". The file is opened and closed on each call, and
        /// operateLogLastSaveToFile records the row's time.
        /// </summary>
        private void SaveOperateToFile(DateTime time, OperateData_t operateData, string FileName)
        {
            StringBuilder builder = new StringBuilder();
            operateLogLastSaveToFile = time;
            builder.AppendFormat("{0:yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ffff};{1}\n", time.ToLocalTime(), operateData.GetCsv());
            File.AppendAllText(FileName, builder.ToString());
        }

        private void TextBoxOperateLogFilenameKeyDown(object sender, KeyEventArgs e)
        {
            // Keys pressed with Alt or Control are let through without the message.
            if (textBoxOperateLogFilename.ReadOnly && !e.Alt && !e.Control)
            {
                MessageBox.Show("Stop logging before editing the file path");
            }
        }

        #endregion

        #region Setup

        /// <summary>
        /// Fills the Setup selectors. The checked lists take every enum value and then drop the
        /// unsupported ones. After that, index 0 is Parity.None and StopBits.One, because
        /// Enum.GetValues returns values in numeric order. Baud index 2 refers to BaudRateList
        /// order, as this list is not sorted like the combo boxes.
        /// </summary>
        void tabPageSetupInit()
        {
            comboBoxSetupSerialParity.DataSource = new Parity[] { Parity.None, Parity.Odd, Parity.Even };
            comboBoxSetupSerialStopBits.DataSource = new StopBits[] { StopBits.One, StopBits.Two };
            comboBoxSetupDeviceComParity.DataSource = new Parity[] { Parity.None, Parity.Odd, Parity.Even };
            comboBoxSetupDeviceComStopBits.DataSource = new StopBits[] { StopBits.One, StopBits.Two };
            comboBoxSetupSerialBaudRate.DataSource = HoldingRegister_t.BaudRateList().OrderBy(i => i).ToList();
            comboBoxSetupDeviceSerialBaudrate.DataSource = HoldingRegister_t.BaudRateList().OrderBy(i => i).ToList();
            ComportListSource.DataSource = ComportList;
            comboBoxSetupSerialComPort.DataSource = ComportListSource;
            comboBoxSetupSerialAdvSearch.DataSource = Enum.GetValues(typeof(YesNo_t)).Cast<object>().ToList();
            comboBoxSetupSerialAdvSearch.SelectedIndex = 0;
            checkedListBoxBaudRate.Items.AddRange(HoldingRegister_t.BaudRateList().Cast<object>().ToArray());
            checkedListBoxParity.Items.AddRange(Enum.GetValues(typeof(System.IO.Ports.Parity)).Cast<object>().ToArray());
            checkedListBoxStopBit.Items.AddRange(Enum.GetValues(typeof(System.IO.Ports.StopBits)).Cast<object>().ToArray());
            comboBoxCheckMethod.Items.AddRange(Enum.GetValues(typeof(LANNERIO.MCV.MCV.CheckMethod)).Cast<object>().ToArray());
            comboBoxCheckMethod.SelectedIndex = 0;

            checkedListBoxStopBit.Items.Remove(StopBits.None);
            checkedListBoxStopBit.Items.Remove(StopBits.OnePointFive);
            checkedListBoxParity.Items.Remove(Parity.Mark);
            checkedListBoxParity.Items.Remove(Parity.Space);

            checkedListBoxBaudRate.SetItemChecked(2, true);
            checkedListBoxParity.SetItemChecked(0, true);
            checkedListBoxStopBit.SetItemChecked(0, true);

            // The protocol list starts with the ver000 set of combinations.
            tabPageSetupPopultate(Version_t.ver000);
        }

        /// <summary>
        /// Lists the protocol autodetect combinations for a version. Below OJINTERN access, only
        /// combinations that include ModbusOJ and are not ModbusOJ alone remain.
        /// </summary>
        void tabPageSetupPopultate(Version_t ver)
        {
            List<Coils_t.ProtocolAutodetect_t> list = new(Coils_t.GetListOfCombinationsOfProtocolAutodetectModes(ver));

            if (AccessLevel != AccessLevel_t.OJINTERN)
            {
                list.RemoveAll(p => !p.HasFlag(Coils_t.ProtocolAutodetect_t.ModbusOJ) || p == Coils_t.ProtocolAutodetect_t.ModbusOJ);
            }

            comboBoxSetupActiveProtocols.DataSource = list;
        }

        private void SetupApplyAccessLevel()
        {
            // OPERATE access hides the device Modbus settings; anything below OJINTERN also hides
            // the advanced search selector.
            if (AccessLevel == AccessLevel_t.OPERATE)
            {
                groupBoxSetupDeviceMBusSettings.Hide();
            }

            if (AccessLevel != AccessLevel_t.OJINTERN)
            {
                comboBoxSetupSerialAdvSearch.Hide();
                labelAdvanceSearch.Hide();
            }
        }

        private void ComboBoxComPortRefresh(object sender, EventArgs e)
        {
            // The symmetric difference of the current and known ports is non-empty only when the
            // set changed. For example, {COM1, COM3} against {COM1, COM2} leaves {COM2, COM3}.
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();

            if (ports.Union(ComportList).Except(ports.Intersect(ComportList)).ToArray().Length > 0)
            {
                string lastText = comboBoxSetupSerialComPort.Text;

                foreach (string port in ports)
                {
                    if (!ComportList.Contains(port))
                    {
                        ComportList.Add(port);
                    }
                }

                // The i-- after RemoveAt makes the loop revisit the index the next entry has moved
                // into.
                for (int i = 0; i < ComportList.Count; i++)
                {
                    if (!ports.Contains(ComportList[i]))
                    {
                        ComportList.RemoveAt(i--);
                    }
                }

                // The previous selection is restored if that port still exists, then the setup
                // handler is run with the combo as sender.
                if (comboBoxSetupSerialComPort.Items.Count > 0)
                {
                    if (!string.IsNullOrEmpty(lastText) && comboBoxSetupSerialComPort.Items.Contains(lastText))
                    {
                        comboBoxSetupSerialComPort.SelectedItem = lastText;
                    }

                    SetupEventHandler(comboBoxSetupSerialComPort, new());
                }
            }
        }

        /// <summary>
        /// Port polling runs only while the Setup tab is active.
        /// </summary>
        private void tabPageSetupEnter(object sender, EventArgs e)
        {
            timerSetup.Start();
        }

        private void TabPageSetupLeave(object sender, EventArgs e)
        {
            // Leaving the tab also cancels the version background worker.
            timerSetup.Stop();
            backgroundWorkerGetVersion.CancelAsync();
        }

        private void TimerSetupTick(object sender, EventArgs e)
        {
            ComboBoxComPortRefresh(tabPageSetup, e);
        }

        /// <summary>
        /// Protocol combination values are shown as text from ProtocolAutodetectToString; other
        /// values keep their default formatting.
        /// </summary>
        private void ComboBoxSetupFormat(object sender, ListControlConvertEventArgs e)
        {
            if (e.Value is Coils_t.ProtocolAutodetect_t)
            {
                e.Value = Coils_t.ProtocolAutodetectToString((Coils_t.ProtocolAutodetect_t)e.Value);
            }
        }

        #endregion
    }
}
