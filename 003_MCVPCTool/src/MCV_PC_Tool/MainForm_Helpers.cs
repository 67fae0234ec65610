/*
 * Partial form code that gathers serial-scan settings from the UI and hands them to a background
 * worker, plus small helpers used across the form. Both start handlers fill the same shared
 * scanSettings object before starting backgroundWorkerGetVersion, so settings from the last click
 * stay in place for the next run. Other helpers clamp values into control ranges, join and split
 * '|' separated strings, and report errors in a MessageBox with the calling file, line and method.
 * A byte-length check decides whether old or new descriptor files from app settings are used for
 * motor and fan configs.
 */
using LANNERIO.MCV;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LANNERIO.DV;
using System.Configuration;
using System.IO;
using LANNERIO.DV.Common;
using System.Diagnostics;
using System.Reflection;
using log4net;
using System.IO.Ports;

namespace MCV_PC_Tool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Uses the COM port from the loaded config rather than the setup combo box, and passes
        /// scanSettings itself as the worker argument.
        /// </summary>
        private void buttonStart_Click(object sender, EventArgs e)
        {        
            this.scanSettings.PortName = this.config.Port.ComPort.ToString();
            // The Cast calls require the checked items to already be int, Parity and StopBits
            // values, or enumeration throws InvalidCastException.
            this.scanSettings.Baudrates = checkedListBoxBaudRate.CheckedItems.Cast<int>().ToArray();
            this.scanSettings.Parities = checkedListBoxParity.CheckedItems.Cast<Parity>().ToArray();
            this.scanSettings.StopBits = checkedListBoxStopBit.CheckedItems.Cast<StopBits>().ToArray();
            this.scanSettings.checkmethod = (MCV.CheckMethod)comboBoxCheckMethod.SelectedItem;
            // Produces IDs 1 through 247, because RangeIds stops before its end value.
            this.scanSettings.IDs = RangeIds(1, 248);
            this.scanSettings.ReadTimeout = (int)numericUpDownReadTimeout.Value;
            this.scanSettings.Retries = (int)numericUpDownRetries.Value;

            // A second click while a scan is running is ignored, and scanSettings is still
            // overwritten with the new UI values.
            if (!backgroundWorkerGetVersion.IsBusy)
            {
                backgroundWorkerGetVersion.RunWorkerAsync(this.scanSettings);
                toolStripProgressBarStatus.Enabled = true;
                toolStripStatusLabelStatus.Enabled = true;
            }
        }

        private byte[] RangeIds(byte start, byte end)
        {
            List<byte> ids = new List<byte>();
            // The upper bound is exclusive, so RangeIds(1, 248) yields 247 entries; start equal to
            // end gives an empty array.
            for (byte n = start; n < end; n++)
                ids.Add(n);
            return ids.ToArray();
        }

        private void ButtonAdvanceSearchStart_Click(object sender, EventArgs e)
        {
            // Differs from buttonStart_Click by taking the port name as typed or selected in
            // comboBoxSetupSerialComPort.
            this.scanSettings.PortName = comboBoxSetupSerialComPort.Text;
            this.scanSettings.Baudrates = checkedListBoxBaudRate.CheckedItems.Cast<int>().ToArray();
            this.scanSettings.Parities = checkedListBoxParity.CheckedItems.Cast<Parity>().ToArray();
            this.scanSettings.StopBits = checkedListBoxStopBit.CheckedItems.Cast<StopBits>().ToArray();
            this.scanSettings.checkmethod = (MCV.CheckMethod)comboBoxCheckMethod.SelectedItem;
            this.scanSettings.IDs = RangeIds(1, 248);
            this.scanSettings.ReadTimeout = (int)numericUpDownReadTimeout.Value;
            this.scanSettings.Retries = (int)numericUpDownRetries.Value;

            if (!backgroundWorkerGetVersion.IsBusy)
            {
                // The worker receives the clicked control as its argument instead of scanSettings.
                backgroundWorkerGetVersion.RunWorkerAsync(sender);
                toolStripProgressBarStatus.Enabled = true;
                toolStripStatusLabelStatus.Enabled = true;
            }
        }

        /// <summary>
        /// Sets the value of a NumericUpDown, auto-limit the value to stay within the maximum and minimum.
        /// </summary>
        /// <param name="numericUpDown">The NumericUpDown type.</param>
        /// <param name="value">The value to set the NumericUpDown to.</param>
        private static void SetNumericUpDownWithAutoLimit(NumericUpDown numericUpDown, decimal value)
        {
            // Clamping first avoids the ArgumentOutOfRangeException that NumericUpDown.Value
            // raises for out-of-range values; for example, 500 with Maximum 100 becomes 100.
            if (value > numericUpDown.Maximum)
                value = numericUpDown.Maximum;
            if (value < numericUpDown.Minimum)
                value = numericUpDown.Minimum;
            numericUpDown.Value = value;
        }

        /// <summary>
        /// Sets the value of a TrackBar, auto-limit the value to stay within the maximum and minimum.
        /// </summary>
        /// <param name="trackBar">The TrackBar type.</param>
        /// <param name="value">The value to set the TrackBar to.</param>
        private static void SetTrackBarWithAutoLimit(TrackBar trackBar, int value)
        {
            if (value > trackBar.Maximum)
                value = trackBar.Maximum;
            if (value < trackBar.Minimum)
                value = trackBar.Minimum;
            trackBar.Value = value;
        }

        /// <summary>
        /// Turns a string[] into a string that is seperated with '|'.
        /// </summary>
        /// <param name="sa">The string[]</param>
        /// <returns>The "serialized" string.</returns>
        private static string StringArrayToString(string[] sa)
        {
            // Joins elements with '|'; a null array throws on Length.
            string output = "";
            for (int i = 0; i < sa.Length; i++)
            {
                if (i > 0)
                    output += "|";
                output += sa[i];
            }

            // Collapses repeated separators so empty elements disappear, for example {"a","","b"}
            // becomes "a||b" and then "a|b".
            while (output.IndexOf("||") >= 0)
                output = output.Replace("||", "|");

            return output;
        }

        /// <summary>
        /// Turns a string that is seperated with '|' into a string[].
        /// </summary>
        /// <param name="s">The "serialized" string.</param>
        /// <returns>The string[]</returns>
        private static string[] StringToStringArray(string s)
        {
            // An empty input gives a one-element array holding an empty string, and a string from
            // StringArrayToString never yields empty middle elements.
            string[] output = s.Split('|');
            for (int i = 0; i < output.Length; i++)
                output[i] = output[i].Replace("|", "");

            return output;
        }

        /// <summary>
        /// Reports unknown sender error to a MessageBox.
        /// </summary>
        /// <param name="sender">The sender.</param>
        private static void ReportUnknownSenderError(object sender)
        {
            var type = sender.GetType();
            string senderText = sender.ToString();
            // The control name is appended only for Control-derived senders; a null sender throws
            // on GetType.
            if (typeof(Control).IsAssignableFrom(type))
                senderText += ", Name: " + (sender as Control).Name;
            // A skip count of 2 makes the reported frame the method that called
            // ReportUnknownSenderError rather than this helper.
            ReportError("Unknown sender: " + senderText, 2);
        }

        /// <summary>
        /// Reports an error to a MessageBox.
        /// </summary>
        /// <param name="message">The error message.</param>
        private static void ReportError(string message, int skipFrames = 1)
        {
            // With the default of 1, the frame is the caller of ReportError; file name and line
            // come from debug symbols, so they may be missing in a build without them.
            StackFrame frame = new StackFrame(skipFrames, true);
            MessageBox.Show("Error: " + message + ", File: " + frame.GetFileName() + ", Line: " + frame.GetFileLineNumber().ToString() +
                ", Method:" + frame.GetMethod().Name);
        }


        private void ValidateByteLength(int byteLength)
        {
            // 102 and 128 are the motor lengths, and 36 and 64 are the fan lengths that
            // GetConfigPath tests for the old or new layout.
            int[] validLengths = { 102, 128, 36, 64 };

            if (!validLengths.Contains(byteLength))
            {
                string message = string.Format("The ByteLength didn't match any of the known ranges, ByteLength: {0}", byteLength);
                log.Warn(message);
                throw new ArgumentOutOfRangeException(message);
            }
        }

        private string GetConfigPath(int byteLength, ConfigType_t targetConfig)
        {
            ValidateByteLength(byteLength);

            string configPath = ConfigurationManager.AppSettings["ConfigPath"];
            string configFile = String.Empty;

            if (targetConfig == ConfigType_t.MotorConfig)
            {
                // Only 102 selects the old motor file; 128, and also 36 or 64, select the new one.
                configFile = byteLength == 102
                        ? ConfigurationManager.AppSettings["OldMotorConfigDescriptorFilePM"]
                        : ConfigurationManager.AppSettings["NewMotorConfigDescriptorFilePM"];
            }
            else if (targetConfig == ConfigType_t.FanConfig)
            {
                // Only 36 selects the old fan file; 64, and also 102 or 128, select the new one.
                configFile = byteLength == 36
                        ? ConfigurationManager.AppSettings["OldFanConfigDescriptorFile"]
                        : ConfigurationManager.AppSettings["NewFanConfigDescriptorFile"];
            }

            // For any other ConfigType_t value, configFile stays empty and only the ConfigPath
            // setting feeds the result.
            return Path.Combine(configPath, configFile);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Designer components are disposed only on an explicit Dispose, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (this != null)
                base.Dispose(disposing);
        }
    }
}
