/*
 * Runs each device job of the main form on a background worker and picks the job by comparing the
 * worker's argument with the form's buttons and tab pages. Each run makes a fresh device API
 * object and forwards its status events to the worker's progress report. It calls the API's
 * `_OpenClose` methods, mostly in chains that stop at the first failure. Values read from the
 * drive go into form fields such as `inputRegister`, `holdingRegister`, `coilsBits`, `stateBits`
 * and the log buffers. Later jobs write those same fields back or index into them, so a read job
 * must run before the matching write job. The run ends with a `BackgroundWorkerResult` in
 * `e.Result`, carrying the argument as `sender`, so the completion handler knows which control
 * started it.
 */
namespace MCV_PC_Tool
{
    using MCV_PC_Tool.Properties;
    using NPlot;
    using LANNERIO.DataTypes;
    using LANNERIO.DV.Common;
    using LANNERIO.MCV;
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.Data;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Main form for the MCV-PC Tool
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows a status update of the device API in the status bar, through the worker's progress report.
        /// </summary>
        /// <param name="args">
        /// The status update.
        /// </param>
        private void SetStatusInUi(LANNERIO.MCV.MCV.StatusUpdateEventArgs args)
        {
            // Uses the status update's `Prc` as the progress percentage and passes the whole
            // update as user state. The report always goes through `backgroundWorkerGetVersion`,
            // whichever worker built the device object that raised the event.
            backgroundWorkerGetVersion.ReportProgress(args.Prc, args);
        }

        /// <summary>
        /// The background worker DoWork fires when a background job is about to run.
        /// </summary>
        /// <param name="sender">
        /// Sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void BackgroundWorkerGetVersionDoWork(object sender, DoWorkEventArgs e)
        {
            // Declared before the `try` and filled in only by the controller config download
            // branch. That branch uses it to compare the drive's variant with the file's variant.
            ControllerConfigVariant controllerConfigVariant = default(ControllerConfigVariant);
            try
            {
                // e.Result holds the return variable.
                BackgroundWorkerResult result = new BackgroundWorkerResult();

                // The worker is passed to the device API and, in the drive-type branch, used for
                // countdown reports. That branch therefore relies on `sender` being the
                // `BackgroundWorker` itself.
                BackgroundWorker worker = sender as BackgroundWorker;

                // A new device object is built from the current `config` on every run. The status
                // handler attached below therefore lives only as long as this one job.
                LANNERIO.MCV.MCV mcv = new LANNERIO.MCV.MCV(this.config, worker);
                mcv.StatusUpdate += (o, args) => this.SetStatusInUi(args);

                // Controls do not override `Equals`, so each test is a reference comparison with
                // the object passed to `RunWorkerAsync`. The first matching branch wins, and an
                // argument matching none of them goes to `ReportUnknownSenderError`.
                if ((this.buttonInfoUpdate.Equals(e.Argument)) || (this.tabPageInfo.Equals(e.Argument)))
                {
                    // The assignment inside the condition stores each call's outcome in
                    // `result.successful`. The status bits are read only when the input register
                    // read succeeded.
                    if (result.successful = mcv.GetInputRegister_OpenClose(out this.inputRegister))
                    {
                        result.successful = mcv.GetStatusBits_OpenClose(out this.stateBits);
                    }

                    // The product ID is read only when the earlier reads succeeded and the
                    // connected device reports that it has one. If it does not, `productID` keeps
                    // whatever value it held before.
                    if (result.successful && mcv.HasProductID)
                    {
                        result.successful = mcv.GetProductId_OpenClose(out this.productID);
                    }
                }
                else if (this.buttonInfoProductIdSet.Equals(e.Argument))
                {
                    // Writes the `productID` and `productIDPassword` the form holds at that
                    // moment, so the UI must fill both before starting this job.
                    result.successful = mcv.SetProductId_OpenClose(this.productID, this.productIDPassword);
                }
                else if (this.buttonSetCurrentTime.Equals(e.Argument))
                {
                    result.successful = mcv.SetCurrentTime_OpenClose();
                }
                else if ((this.tabPageConfigure.Equals(e.Argument)) || this.buttonConfigureGet.Equals(e.Argument))
                {
                    // Reads the holding registers, coils, input registers, motor variant list and
                    // fan variant list in that order. Each read runs only if all earlier ones
                    // succeeded, and the fields that feed the configure tab are filled as it goes.
                    if (result.successful = mcv.GetHoldingRegister_OpenClose(out this.holdingRegister))
                    {
                        result.successful = mcv.GetCoilsBits_OpenClose(out this.coilsBits);
                    }

                    if (result.successful)
                    {
                        result.successful = mcv.GetInputRegister_OpenClose(out this.inputRegister);
                    }

                    if (result.successful)
                    {
                        result.successful = mcv.GetMotorConfigList_OpenClose(out this.motorVarianter);
                    }

                    if (result.successful)
                    {
                        result.successful = mcv.GetFanConfigList_OpenClose(out this.fanVarianter);
                    }
                }
                else if (this.buttonConfigureMotorVariantDelete.Equals(e.Argument))
                {
                    // Deletes the motor variant whose number sits at `MotorCfg` in the holding
                    // registers read earlier. If no configure read has run yet, the index is taken
                    // from whatever `holdingRegister` holds.
                    result.successful = mcv.DeleteMotorConfig_OpenClose(this.holdingRegister[HoldingRegister.MotorCfg]);
                }
                else if (this.buttonConfigureFanVariantDelete.Equals(e.Argument))
                {
                    // Takes the fan variant number from the `FanConfig` slot of the previously
                    // read holding registers.
                    result.successful = mcv.DeleteFanConfig_OpenClose(this.holdingRegister[HoldingRegister.FanConfig]);
                }
                else if (this.buttonConfigureMotorVariantDeleteAll.Equals(e.Argument))
                {
                    result.successful = mcv.DeleteMotorConfigAll_OpenClose();
                }
                else if (this.buttonConfigureFanVariantDeleteAll.Equals(e.Argument))
                {
                    result.successful = mcv.DeleteFanConfigAll_OpenClose();
                }
                else if (this.buttonConfigureSet.Equals(e.Argument))
                {
                    // Sends the edited holding registers and coils together, plus the drive type
                    // taken from the same holding register object.
                    result.successful = mcv.SetConfigure_OpenClose(this.holdingRegister, this.coilsBits, this.holdingRegister.DriveType);
                }
                else if (this.buttonConfigureSetDriveType.Equals(e.Argument))
                {
                    // The numeric control's value wins over the stored register when they differ.
                    // For example, with a stored 3 and a control showing 4, the register becomes 4
                    // before it is sent. The explicit cast from `decimal` drops any fraction and
                    // throws `OverflowException` outside 0–65535.
                    if (this.holdingRegister[HoldingRegister.Drive_Type] != this.numericUpDownConfigureDriveType.Value)
                    {
                        this.holdingRegister[HoldingRegister.Drive_Type] = (ushort)this.numericUpDownConfigureDriveType.Value;
                        log.DebugFormat("holdingRegister[HoldingRegister.Drive_Type] != numericUpDownConfigureDriveType.Value");
                    }

                    result.successful = mcv.SetDriveType_OpenClose(this.holdingRegister[HoldingRegister.Drive_Type]);
                    if (result.successful)
                    {
                        // After a successful write, the job waits five seconds before returning
                        // and reports the time left every 250 ms at a fixed 50 percent. The
                        // countdown goes 5.0, about 4.8, 4.5 and so on, giving roughly 20 reports.
                        // The caller's read-back therefore happens only after this delay.
                        DateTime readBackAt = DateTime.UtcNow.AddSeconds(5);
                        while (readBackAt.CompareTo(DateTime.UtcNow) > 0)
                        {
                            TimeSpan timeSpan = readBackAt - DateTime.UtcNow;
                            worker.ReportProgress(50, "Read back in : " + timeSpan.TotalSeconds.ToString("0.0") + " sec");
                            Thread.Sleep(250);
                        }
                    }
                }
                else if (this.buttonMotorFanConfigGetControllerConfig.Equals(e.Argument))
                {
                    byte[] data;
                    // The raw controller config bytes are handed back in `result.data` as they
                    // are, even when the read failed.
                    result.successful = mcv.GetControllerConfig_OpenClose(out data);
                    result.data = data;
                }
                else if (this.buttonConfigureMotorVariantSave.Equals(e.Argument) || this.buttonMotorFanConfigGetMotorConfig.Equals(e.Argument))
                {
                    byte[] data;
                    if (result.successful = mcv.GetMotorConfig_OpenClose(out data))
                    {
                        // The description file is chosen by the byte count read and the config
                        // type. Only the description is loaded here; the bytes travel back in
                        // `result.data` for the completion handler.
                        this.ControllerMotorFanUserConfig = Config_t.LoadConfigDescription(this.GetConfigPath(data.Length, ConfigType_t.MotorConfig));
                    }

                    result.data = data;
                }
                else if (this.buttonConfigureFanVariantSave.Equals(e.Argument) || this.buttonMotorFanConfigGetFanConfig.Equals(e.Argument))
                {
                    byte[] data;
                    if (result.successful = mcv.GetFanConfig_OpenClose(out data))
                    {
                        // Same flow as the motor branch above, but it picks the fan description
                        // for the received length.
                        this.ControllerMotorFanUserConfig = Config_t.LoadConfigDescription(this.GetConfigPath(data.Length, ConfigType_t.FanConfig));
                    }

                    result.data = data;
                }
                else if (this.buttonMotorFanConfigGetGridConfig.Equals(e.Argument))
                {
                    byte[] data;
                    // Grid config bytes are returned raw, with no description loaded in this
                    // branch.
                    result.successful = mcv.GetGridConfig_OpenClose(out data);
                    result.data = data;
                }
                else if (this.buttonMotorFanConfigGetUserConfig.Equals(e.Argument))
                {
                    byte[] data = null;
                    Version_t AOCVersion = Version_t.Default;
                    // Reads only after the device clears its pending UDF state, then reads the AOC
                    // version and then the user config, each step only if the previous one
                    // succeeded. If a step fails, `data` stays null and `AOCVersion` stays
                    // `Version_t.Default`, and both are still returned.
                    result.successful = mcv.WaitForUnsafedUDFGetCleared_OpenClose();
                    if (result.successful)
                    {
                        result.successful = mcv.GetAOC_Version_OpenClose(out AOCVersion);
                    }

                    if (result.successful)
                    {
                        result.successful = mcv.GetUserConfig_OpenClose(out data);
                    }

                    result.data = data;
                    result.AOCVersion = AOCVersion;
                }
                else if (this.buttonConfigGeneratorGetConfigFromDrive_PM.Equals(e.Argument) || this.buttonConfigGeneratorGetConfigFromDrive_AC.Equals(e.Argument))
                {
                    // Slot 0 holds the motor config and slot 1 the fan config. The `read` flags
                    // mark which reads succeeded, so a description is loaded only for data that
                    // actually arrived.
                    byte[][] data = new byte[2][];
                    bool[] read = new bool[2];

                    // `result.successful` reflects only the motor read. The fan read is tried only
                    // after the motor read succeeds, and its outcome lands only in `read[1]`.
                    result.successful = mcv.GetMotorConfig_OpenClose(out data[0]);
                    if (result.successful)
                    {
                        read[0] = result.successful;
                        read[1] = mcv.GetFanConfig_OpenClose(out data[1]);
                    }

                    if (read[0])
                    {
                        // The motor description is picked by the length of the received motor
                        // bytes.
                        string path = this.GetConfigPath(data[0].Length, ConfigType_t.MotorConfig);
                        this.configConfigGeneratorMotor_PM = Config_t.LoadConfigDescription(path);
                    }

                    if (read[1])
                    {
                        string path = this.GetConfigPath(data[1].Length, ConfigType_t.FanConfig);
                        this.configConfigGeneratorFan_PM = Config_t.LoadConfigDescription(path);
                    }

                    result.data = data;
                }
                else if (this.buttonConfigGeneratorSendConfigToDrive_PM.Equals(e.Argument))
                {
                    // Sends motor then fan config from the generator's PM configs, and sends the
                    // fan only if the motor send succeeded.
                    result.successful = mcv.SendConfigMotor_OpenClose(this.configConfigGeneratorMotor_PM.Data);
                    if (result.successful)
                    {
                        result.successful = mcv.SendConfigFan_OpenClose(this.configConfigGeneratorFan_PM.Data);
                    }

                    if (result.successful)
                    {
                        // Once both sends succeed, the variant numbers are read from the first
                        // element of the named fields and made active on the drive. The return
                        // values of these two calls are not checked, so `result.successful`
                        // reflects the sends only.
                        ushort value = this.configConfigGeneratorMotor_PM.GetData<ushort>("Motor Config Var", 1);
                        mcv.SetMotorVariant_OpenClose(value);
                        value = this.configConfigGeneratorFan_PM.GetData<ushort>("Fan Config Var", 1);
                        mcv.SetFanVariant_OpenClose(value);
                    }
                }
                else if (this.buttonConfigGeneratorSendConfigToDrive_AC.Equals(e.Argument))
                {
                    // Same sequence as the PM branch, using the AC generator configs.
                    result.successful = mcv.SendConfigMotor_OpenClose(this.configConfigGeneratorMotor_AC.Data);
                    if (result.successful)
                    {
                        result.successful = mcv.SendConfigFan_OpenClose(this.configConfigGeneratorFan_AC.Data);
                    }

                    if (result.successful)
                    {
                        ushort value = this.configConfigGeneratorMotor_AC.GetData<ushort>("Motor Config Var", 1);
                        mcv.SetMotorVariant_OpenClose(value);
                        value = this.configConfigGeneratorFan_AC.GetData<ushort>("Fan Config Var", 1);
                        mcv.SetFanVariant_OpenClose(value);
                    }
                }
                else if (this.buttonMotorFanConfigSendConfig.Equals(e.Argument))
                {
                    // Checks the config the user loaded before anything is sent, and picks the
                    // send call by its `ConfigType`. A type outside the ones handled below sends
                    // nothing and leaves `result.successful` unchanged.
                    if (this.ControllerMotorFanUserConfig.EmptyConfig)
                    {
                        MessageBox.Show("The config is empty and will not be send to the drive.");
                        result.successful = false;
                    }
                    else if (this.ControllerMotorFanUserConfig.ConfigType == ConfigType_t.ControllerConfig)
                    {
                        // A controller config is refused when its variant is
                        // `ControllerConfigVariant.Empty` or its version is 0.
                        if (this.ControllerMotorFanUserConfig.GetData<ControllerConfigVariant>("CT Config Var", 1) == ControllerConfigVariant.Empty || this.ControllerMotorFanUserConfig.GetData<ushort>("CT Config Ver", 1) == 0)
                        {
                            MessageBox.Show("The config is invalid. It is forbidden to have Variant or version to be zero.");
                            result.successful = false;
                        }
                        else
                        {
                            result.successful = mcv.SendConfigController_OpenClose(this.ControllerMotorFanUserConfig.Data);
                        }
                    }
                    else if (this.ControllerMotorFanUserConfig.ConfigType == ConfigType_t.MotorConfig || this.ControllerMotorFanUserConfig.ConfigType == ConfigType_t.MotorConfig_ACAsync)
                    {
                        // Both motor config types go through the same zero-variant and
                        // zero-version check and the same send.
                        if (this.ControllerMotorFanUserConfig.GetData<ushort>("Motor Config Var", 1) == 0 || this.ControllerMotorFanUserConfig.GetData<ushort>("Motor Config Ver", 1) == 0)
                        {
                            MessageBox.Show("The config is invalid. It is forbidden to have Variant or version to be zero.");
                            result.successful = false;
                        }
                        else
                        {
                            result.successful = mcv.SendConfigMotor_OpenClose(this.ControllerMotorFanUserConfig.Data);
                            // The variant is read even if the send fails, but it is made active
                            // only after a successful send. The activation result is ignored.
                            ushort value = this.ControllerMotorFanUserConfig.GetData<ushort>("Motor Config Var", 1);
                            if (result.successful)
                            {
                                mcv.SetMotorVariant_OpenClose(value);
                            }
                        }
                    }
                    else if (this.ControllerMotorFanUserConfig.ConfigType == ConfigType_t.FanConfig)
                    {
                        // Same check-send-activate pattern as the motor branch, using the fan
                        // variant and version fields.
                        if (this.ControllerMotorFanUserConfig.GetData<ushort>("Fan Config Var", 1) == 0 || this.ControllerMotorFanUserConfig.GetData<ushort>("Fan Config Ver", 1) == 0)
                        {
                            MessageBox.Show("The config is invalid. It is forbidden to have Variant or version to be zero.");
                            result.successful = false;
                        }
                        else
                        {
                            result.successful = mcv.SendConfigFan_OpenClose(this.ControllerMotorFanUserConfig.Data);
                            ushort value = this.ControllerMotorFanUserConfig.GetData<ushort>("Fan Config Var", 1);
                            if (result.successful)
                            {
                                mcv.SetFanVariant_OpenClose(value);
                            }
                        }
                    }
                    else if (this.ControllerMotorFanUserConfig.ConfigType == ConfigType_t.GridConfig)
                    {
                        // Grid configs are only checked for a nonzero variant and version. No
                        // variant is activated after sending.
                        if (this.ControllerMotorFanUserConfig.GetData<ushort>("Grid Config Var", 1) == 0 || this.ControllerMotorFanUserConfig.GetData<ushort>("Grid Config Ver", 1) == 0)
                        {
                            MessageBox.Show("The config is invalid. It is forbidden to have Variant or version to be zero.");
                            result.successful = false;
                        }
                        else
                        {
                            result.successful = mcv.SendConfigGrid_OpenClose(this.ControllerMotorFanUserConfig.Data);
                        }
                    }
                    else if (this.ControllerMotorFanUserConfig.ConfigType == ConfigType_t.UserConfig)
                    {
                        // Collects the eight Modbus ID fields in a fixed order so they can be
                        // range-checked together below.
                        ushort[] id_s = new ushort[] { this.ControllerMotorFanUserConfig.GetData<ushort>("ModbusID_E_S", 1), this.ControllerMotorFanUserConfig.GetData<ushort>("ModbusID_S_S", 1), this.ControllerMotorFanUserConfig.GetData<ushort>("ModbusID_E_M", 1), this.ControllerMotorFanUserConfig.GetData<ushort>("ModbusID_S_M", 1), this.ControllerMotorFanUserConfig.GetData<ushort>("ModbusID_E_S2", 1), this.ControllerMotorFanUserConfig.GetData<ushort>("ModbusID_S_S2", 1), this.ControllerMotorFanUserConfig.GetData<ushort>("ModbusID_E_M2", 1), this.ControllerMotorFanUserConfig.GetData<ushort>("ModbusID_S_M2", 1) };
                        if (ControllerMotorFanUserConfig.ConfigVersion > 1)
                        {
                            // For structure versions above 1, only the first six IDs are kept. The
                            // last two, `ModbusID_E_M2` and `ModbusID_S_M2`, are then left out of
                            // the range check.
                            Array.Resize<ushort>(ref id_s, 6);
                        }

                        // A missing `Version` field leaves `udfVersion` at 0, which the
                        // variant/version check below rejects. The cast is an unboxing, so it
                        // expects the field to be stored as a `ushort`.
                        ushort udfVersion = 0;
                        object udfVersionTmp = this.ControllerMotorFanUserConfig.GetData("Version", 1);
                        if (udfVersionTmp != null)
                        {
                            udfVersion = (ushort)udfVersionTmp;
                        }

                        // The structure version that the device API derives from the UDF version
                        // must equal the config's own structure version. Versions 0 and 1 map to
                        // 1, and 2 and 3 must match exactly. A structure version above 3 skips
                        // these three checks.
                        if (this.ControllerMotorFanUserConfig.ConfigVersion <= 1 && LANNERIO.MCV.MCV.GetUsesUDFStructureVersionFromUDFVersion(udfVersion) != 1)
                        {
                            MessageBox.Show("UDF version number do not match the config structure version.\n 'Version' should be less between 100-299");
                            result.successful = false;
                        }
                        else if (this.ControllerMotorFanUserConfig.ConfigVersion == 2 && LANNERIO.MCV.MCV.GetUsesUDFStructureVersionFromUDFVersion(udfVersion) != 2)
                        {
                            MessageBox.Show("UDF version number do not match the config structure version.\n 'Version' should be less than 100 or between 300-399");
                            result.successful = false;
                        }
                        else if (this.ControllerMotorFanUserConfig.ConfigVersion == 3 && LANNERIO.MCV.MCV.GetUsesUDFStructureVersionFromUDFVersion(udfVersion) != 3)
                        {
                            MessageBox.Show("UDF version number do not match the config structure version.\n 'Version' should be between 400-499");
                            result.successful = false;
                        }
                        else if (this.ControllerMotorFanUserConfig.GetData<ushort>("Variant", 1) == 0 || udfVersion == 0)
                        {
                            MessageBox.Show("The config is invalid. It is forbidden to have Variant or Version to be zero.");
                            result.successful = false;
                        }
                        else if (id_s.Any(id => (id <= 0 || id > 247)))
                        {
                            MessageBox.Show("The config is invalid. It is forbidden to have a modbus ID equal 0 or bigger than 247.");
                            result.successful = false;
                        }
                        else
                        {
                            result.successful = mcv.SendConfigUser_OpenClose(this.ControllerMotorFanUserConfig.Data, true, true);
                        }
                    }
                }
                else if (this.buttonSetupSearchModbusId.Equals(e.Argument))
                {
                    byte serial_ModbusID;
                    // The found Modbus ID is returned boxed in `result.data`.
                    result.successful = mcv.ModBusFindDevice_OpenClose(out serial_ModbusID);

                    result.data = serial_ModbusID;
                }
                else if (this.buttonAdvancedSearchStart.Equals(e.Argument))
                {
                    // Runs the scan with the settings prepared on the form. `result.successful` is
                    // not set in this branch, and `e.Result` is replaced with `result` after the
                    // branch chain.
                    e.Result = false;
                    mcv.ModbusFindDevice(this.scanSettings);
                }
                else if (this.buttonSetupDeviceComGet.Equals(e.Argument) || this.buttonSetupDeviceComSet.Equals(e.Argument))
                {
                    // Starts as successful, so the Get button goes straight to the read-back below
                    // and the Set button proceeds unless a warning is declined.
                    result.successful = true;

                    if (this.buttonSetupDeviceComSet.Equals(e.Argument))
                    {
                        // The warnings apply only when protocol autodetect is off, because only
                        // then does the chosen protocol alone decide how the device can be
                        // reached.
                        if (this.coilsBits.ProtocolAutodetect == Coils_t.ProtocolAutodetect_t.None)
                        {
                            if (this.coilsBits.ActiveProtocol == Coils_t.Protocol_t.BACnet)
                            {
                                // BACnet alone needs an explicit OK; Cancel is the default button
                                // and clears `result.successful`, so nothing is written. A new
                                // top-most form is used as the owner so the box shows above the
                                // main window.
                                if (MessageBox.Show(new Form { TopMost = true }, "Only BACnet is selected as protocol. It not longer possible to configure the device, with this program if you continue." + Environment.NewLine + "Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.OK)
                                {
                                    result.successful = false;
                                }
                            }

                            // Fixed Modbus with a nonzero alternative ID only shows a notice and
                            // does not stop the write.
                            if (this.coilsBits.ActiveProtocol == Coils_t.Protocol_t.ModbusOJ && this.holdingRegister[HoldingRegister.ModbusID] != 0)
                            {
                                MessageBox.Show(new Form { TopMost = true }, "Fixed Modbus is selcted. The Alternativ ModbusId [" + this.holdingRegister[HoldingRegister.ModbusID].ToString() + "] is used in combination with LANNERIO Default comport settings");
                            }
                        }

                        if (result.successful)
                        {
                            result.successful = mcv.SetDeviceComunication_OpenClose(this.holdingRegister, this.coilsBits);
                        }
                    }

                    // After a set, or for a plain get, both register sets are read back so the
                    // form fields hold what the device actually stores.
                    if (result.successful)
                    {
                        result.successful = mcv.GetHoldingRegister_OpenClose(out this.holdingRegister);
                    }

                    if (result.successful)
                    {
                        result.successful = mcv.GetCoilsBits_OpenClose(out this.coilsBits);
                    }
                }
                else if (this.buttonLogClear.Equals(e.Argument))
                {
                    result.successful = mcv.ClearLog_OpenClose();
                }
                else if (this.buttonEveVibClearLog.Equals(e.Argument))
                {
                    result.successful = mcv.ClearEventAndVibLog_OpenClose();
                }
                else if (this.buttonExtAlarmClearLog.Equals(e.Argument))
                {
                    result.successful = mcv.ClearExtAlarmLog_OpenClose();
                }
                else if (this.buttonLogGet.Equals(e.Argument))
                {
                    // The input registers are refreshed after the log, and only if the log read
                    // succeeded.
                    result.successful = mcv.GetLog_OpenClose(out this.logData);

                    if (result.successful)
                    {
                        result.successful = mcv.GetInputRegister_OpenClose(out this.inputRegister);
                    }
                }
                else if (this.buttonGetEventLog.Equals(e.Argument))
                {
                    // The vibration log is read only after the event log read succeeds. Each log
                    // goes into its own field.
                    result.successful = mcv.GetEventLog_OpenClose(out this.logDataEvent);

                    if (result.successful)
                    {
                        result.successful = mcv.GetVibrationLog_OpenClose(out this.logDataVibration);
                    }
                }
                else if (this.buttonGetExtAlarm.Equals(e.Argument))
                {
                    result.successful = mcv.GetExtAlarmLog_OpenClose(out this.logDataExtAlarm);
                    // The text box belongs to the UI thread, so the clear is posted there with
                    // `BeginInvoke` and runs later without blocking the worker.
                    this.BeginInvoke(new Action(() => textBoxMotorFanConfigFileName.Text = string.Empty));
                    try
                    {
                        byte[] data;
                        // Builds the descriptor path from the `ConfigPath` and
                        // `ControllerConfigDescriptorFile` app settings, joined by a backslash.
                        // The description loads even if the alarm log read failed.
                        string filename = ConfigurationManager.AppSettings["ConfigPath"] + "\\";
                        filename += ConfigurationManager.AppSettings["ControllerConfigDescriptorFile"];
                        this.ControllerMotorFanUserConfig = Config_t.LoadConfigDescription(filename);

                        if (result.successful)
                        {
                            result.successful = mcv.GetControllerConfig_OpenClose(out data);
                            result.data = data;
                            // The controller config is read only after a successful alarm log
                            // read. Its bytes go into the description so the four limits named
                            // below can be read from the first element of their fields and stored
                            // with the alarm log.
                            this.ControllerMotorFanUserConfig.Data = (byte[])result.data;
                            logDataExtAlarm.idc_sat = (SFrac16)this.ControllerMotorFanUserConfig.GetData("idc_sat", 1);
                            logDataExtAlarm.i_max = (SFrac16)this.ControllerMotorFanUserConfig.GetData("i_max", 1);
                            logDataExtAlarm.u_dcb_max = (SFrac16)this.ControllerMotorFanUserConfig.GetData("u_dcb_max", 1);
                            logDataExtAlarm.u_input_max = (SFrac16)this.ControllerMotorFanUserConfig.GetData("u_input_max", 1);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Argument, file, I/O and invalid-operation errors are shown to the user,
                        // and the job still returns a normal result. Any other exception is
                        // rethrown to the outer handler.
                        if (ex is ArgumentException ||
                            ex is ArgumentNullException ||
                            ex is FileNotFoundException ||
                            ex is DirectoryNotFoundException ||
                            ex is IOException ||
                            ex is InvalidOperationException)
                        {
                            MessageBox.Show(ex.Message);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                else if (this.buttonLogClearTotalPowerConsumption.Equals(e.Argument))
                {
                    result.successful = mcv.ClearTotalPowerConsumption_OpenClose();
                }
                else if (this.buttonFirmwareAOCDownload.Equals(e.Argument) || this.buttonFirmwareMOCDownload.Equals(e.Argument) || this.buttonFirmwareGOCDownload.Equals(e.Argument) || this.buttonFirmwareHMIDownload.Equals(e.Argument) || this.buttonFirmwareControllerDownload.Equals(e.Argument) || this.buttonFirmwareMotorDownload.Equals(e.Argument) || this.buttonFirmwareFanDownload.Equals(e.Argument) || this.buttonFirmwareGridDownload.Equals(e.Argument) || this.buttonFirmwareUserDownload.Equals(e.Argument))
                {
                    try
                    {
                        // Refreshes the input registers before any download. Its result is ignored
                        // and only used to log a debug note when both the AOC and MOC boot
                        // versions read 0.
                        mcv.GetInputRegister_OpenClose(out this.inputRegister);
                        if (this.inputRegister.AOC_BootVersion == 0 && this.inputRegister.MOC_BootVersion == 0)
                        {
                            log.Debug("Invalid MOC and AOC bootversion detected!!");
                        }

                        if (this.buttonFirmwareAOCDownload.Equals(e.Argument))
                        {
                            string filename = this.textBoxFirmwareAOCFile.Text;
                            if (filename == string.Empty)
                            {
                                MessageBox.Show("Empty path name is not legal");
                                result.successful = false;
                            }
                            else if (ValidAOCFirmware(filename, mcv))
                            {
                                // Devices whose status bits report version 219 or higher go
                                // through `AllowFirmwareUpdateEvenIfFirmwareIsLocked`, and older
                                // ones are programmed directly with -1 as the second argument. For
                                // example, version 220 takes the first path and 218 the second.
                                // `stateBits` comes from an earlier info or firmware-tab read.
                                if ((ushort)this.stateBits.Version >= 219)
                                {
                                    result.successful = this.AllowFirmwareUpdateEvenIfFirmwareIsLocked(mcv, MCU.AOC);
                                }
                                else
                                {
                                    result.successful = mcv.ProgramAOC_OpenClose(this.textBoxFirmwareAOCFile.Text, -1);
                                }

                                // After a failed download, the result is replaced by what
                                // `CheckFirmwareLockAndGiveErrorMessageBoxWhenItIsSet` returns for
                                // this device.
                                if (result.successful == false)
                                {
                                    result.successful = this.CheckFirmwareLockAndGiveErrorMessageBoxWhenItIsSet(mcv);
                                }
                            }
                            else
                            {
                                // A file that fails the AOC check is sent to the bootloader
                                // instead, with -1 and 5 as the extra arguments. The message is
                                // shown only if that also fails.
                                result.successful = mcv.ProgramBootloader_OpenClose(filename, -1, 5);
                                if (result.successful == false)
                                {
                                    MessageBox.Show("No valid AOC software for this drive");
                                }
                            }
                        }
                        else if (this.buttonFirmwareMOCDownload.Equals(e.Argument))
                        {
                            string filename = this.textBoxFirmwareMOCFile.Text;
                            if (filename == string.Empty)
                            {
                                MessageBox.Show("Empty path name is not legal");
                                result.successful = false;
                            }
                            else if (ValidMOCFirmware(filename))
                            {
                                // Same version split and failure follow-up as the AOC branch,
                                // using the MOC programming call without the extra argument.
                                if ((ushort)this.stateBits.Version >= 219)
                                {
                                    result.successful = this.AllowFirmwareUpdateEvenIfFirmwareIsLocked(mcv, MCU.MOC);
                                }
                                else
                                {
                                    result.successful = mcv.ProgramMOC_OpenClose(this.textBoxFirmwareMOCFile.Text);
                                }

                                if (result.successful == false)
                                {
                                    result.successful = this.CheckFirmwareLockAndGiveErrorMessageBoxWhenItIsSet(mcv);
                                }
                            }
                            else
                            {
                                result.successful = false;
                                MessageBox.Show("This is not a valid MOC firmware for this product or drive not connected");
                            }
                        }
                        else if (this.buttonFirmwareGOCDownload.Equals(e.Argument))
                        {
                            string filename = this.textBoxFirmwareGOCFile.Text;
                            if (filename == string.Empty)
                            {
                                MessageBox.Show("Empty path name is not legal");
                                result.successful = false;
                            }
                            else if (ValidGOCFirmware(filename))
                            {
                                // Whichever call runs first, a false result leads to
                                // `ProgramGOC_OpenClose`, and its outcome becomes the job's
                                // result.
                                if ((ushort)this.stateBits.Version >= 219)
                                {
                                    result.successful = this.AllowFirmwareUpdateEvenIfFirmwareIsLocked(mcv, MCU.GOC);
                                }
                                else
                                {
                                    result.successful = this.CheckMOCInBootloaderAndGiveErrorMessageBoxIfTrue(mcv);
                                }

                                if (result.successful == false)
                                {
                                    result.successful = mcv.ProgramGOC_OpenClose(this.textBoxFirmwareGOCFile.Text);
                                }
                            }
                            else
                            {
                                MessageBox.Show("This is not a valid GOC firmware");
                                result.successful = false;
                            }
                        }
                        else if (this.buttonFirmwareHMIDownload.Equals(e.Argument))
                        {
                            string filename = this.textBoxFirmwareHMIFile.Text;
                            BootloaderProductId[] HMIProductIds = null;
                            // The user is told to reconnect the HMI before programming starts. The
                            // box blocks the worker until it is dismissed.
                            MessageBox.Show("1) Disconnect the HMI " + Environment.NewLine + "2) Press OK " + Environment.NewLine + "3) Connect the HMI to the bus");

                            SoftwareStruct softwareStruct;
                            // When the file name parses as a software package, the bootloader
                            // hardware IDs of its product are passed on to the HMI programming
                            // call.
                            if (SoftwareStruct.TryParse(filename, out softwareStruct))
                            {
                                HMIProductIds = softwareStruct.GetProduct().BootloaderHWId;
                            }

                            // For the `OJINTERN` access level, the product IDs are always cleared
                            // to null, whatever the file parsed to.
                            if (this.AccessLevel == AccessLevel_t.OJINTERN)
                            {
                                HMIProductIds = null;
                            }

                            if (filename == string.Empty)
                            {
                                MessageBox.Show("Empty path name is not legal");
                                result.successful = false;
                            }
                            else if (ValidHMIFirmware(filename))
                            {
                                result.successful = mcv.ProgramHMI_OpenClose(this.textBoxFirmwareHMIFile.Text, HMIProductIds);
                            }
                            else
                            {
                                MessageBox.Show("This is not a valid HMI firmware");
                                result.successful = false;
                            }
                        }
                        else if (this.buttonFirmwareControllerDownload.Equals(e.Argument))
                        {
                            string path = ConfigurationManager.AppSettings["ConfigPath"] + "\\";
                            string file = ConfigurationManager.AppSettings["ControllerConfigDescriptorFile"];

                            // Loads the controller description and fills it with the file's bytes
                            // so the file's variant can be compared with the drive's.
                            Config_t controllerConfig = Config_t.LoadConfigDescription(path + file);
                            controllerConfig.Data = Config_t.LoadConfig(this.textBoxFirmwareControllerFile.Text);
                            ControllerConfigVariant fileControllerConfigVariant = controllerConfig.GetData<ControllerConfigVariant>("CT Config Var", 1);

                            bool askIfContinue = false;
                            // If the drive's variant can't be read, programming goes ahead without
                            // asking. On a mismatch, only a Yes answer proceeds. If the user
                            // declines, nothing is sent and `result.successful` keeps its earlier
                            // value.
                            if (mcv.GetControllerConfigVariant_OpenClose(out controllerConfigVariant))
                            {
                                if (controllerConfigVariant != fileControllerConfigVariant)
                                {
                                    askIfContinue = MessageBox.Show("Drive Variant is\t: " + controllerConfigVariant.ToStringLong() + Environment.NewLine + "File Variant is\t: " + fileControllerConfigVariant.ToStringLong() + Environment.NewLine + "Continuing to program?", "Controller Config Mismatch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes;
                                }
                                else
                                {
                                    askIfContinue = true;
                                }
                            }
                            else
                            {
                                askIfContinue = true;
                            }


                            if (askIfContinue)
                            {
                                result.successful = mcv.SendConfigController_OpenClose(this.textBoxFirmwareControllerFile.Text);
                            }
                        }
                        else if (this.buttonFirmwareMotorDownload.Equals(e.Argument))
                        {
                            // The file is read once to pick the description by its length and to
                            // read its variant. The send itself takes the file path.
                            byte[] data = Config_t.LoadConfig(this.textBoxFirmwareMotorFile.Text);
                            Config_t motorConfig = Config_t.LoadConfigDescription(this.GetConfigPath(data.Length, ConfigType_t.MotorConfig));
                            motorConfig.Data = data;
                            result.successful = mcv.SendConfigMotor_OpenClose(new string[] { this.textBoxFirmwareMotorFile.Text });
                            ushort value = motorConfig.GetData<ushort>("Motor Config Var", 1);
                            if (result.successful)
                            {
                                // The file's variant is made active only after a successful send,
                                // and the outcome of that call is ignored.
                                mcv.SetMotorVariant_OpenClose(value);
                            }
                        }
                        else if (this.buttonFirmwareFanDownload.Equals(e.Argument))
                        {
                            // Same flow as the motor download, with the fan description, send and
                            // variant.
                            byte[] data = Config_t.LoadConfig(this.textBoxFirmwareFanFile.Text);
                            Config_t fanConfig = Config_t.LoadConfigDescription(this.GetConfigPath(data.Length, ConfigType_t.FanConfig));
                            fanConfig.Data = data;
                            result.successful = mcv.SendConfigFan_OpenClose(new string[] { this.textBoxFirmwareFanFile.Text });
                            ushort value = fanConfig.GetData<ushort>("Fan Config Var", 1);
                            if (result.successful)
                            {
                                mcv.SetFanVariant_OpenClose(value);
                            }
                        }
                        else if (this.buttonFirmwareGridDownload.Equals(e.Argument))
                        {
                            string path = ConfigurationManager.AppSettings["ConfigPath"] + "\\";
                            string file = ConfigurationManager.AppSettings["GridConfigDescriptorFile"];

                            // Loads the grid description and the file's bytes before sending the
                            // file by its path.
                            Config_t gridConfig = Config_t.LoadConfigDescription(path + file);
                            gridConfig.Data = Config_t.LoadConfig(this.textBoxFirmwareGridFile.Text);

                            result.successful = mcv.SendConfigGrid_OpenClose(this.textBoxFirmwareGridFile.Text);
                        }
                        else if (this.buttonFirmwareUserDownload.Equals(e.Argument))
                        {
                            // The user config file is sent by path with both flags set to true, as
                            // in the user-config send branch.
                            result.successful = mcv.SendConfigUser_OpenClose(this.textBoxFirmwareUserFile.Text, true, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The listed exceptions are shown and then logged at debug level. Any
                        // other exception is rethrown first, so `log.Debug` is never reached for
                        // it.
                        if (ex is ArgumentException ||
                            ex is ArgumentNullException ||
                            ex is PathTooLongException ||
                            ex is DirectoryNotFoundException ||
                            ex is IOException ||
                            ex is UnauthorizedAccessException ||
                            ex is FileNotFoundException ||
                            ex is NotSupportedException ||
                            ex is System.Security.SecurityException ||
                            ex is InvalidDataException)
                        {
                            MessageBox.Show(ex.Message);
                        }
                        else
                        {
                            throw;
                        }

                        log.Debug(ex);
                    }
                }
                else if (this.tabPageFirmware_Config.Equals(e.Argument) || this.buttonFirmwareUpdate.Equals(e.Argument))
                {
                    // Name Plate
                    if (result.successful = mcv.GetInputRegister_OpenClose(out this.inputRegister))
                    {
                        result.successful = mcv.GetStatusBits_OpenClose(out this.stateBits);
                    }

                    if (result.successful && LANNERIO.MCV.MCV.GetHasProductID(mcv.CompatibleVersion))
                    {
                        result.successful = mcv.GetProductId_OpenClose(out this.productID);
                    }
                }
                else
                {
                    // Arguments that match no branch are reported, and a result with that sender
                    // is still returned below.
                    ReportUnknownSenderError(e.Argument);
                }

                // Recording the argument lets the completion handler route the result back to the
                // control that started the job.
                result.sender = e.Argument;
                e.Result = result;
                mcv = null;
            }
            catch (Exception ex)
            {
                // Anything that escapes the branches is logged and shown. A fresh result carrying
                // only the sender replaces any partial data gathered before the failure.
                log.Error(ex);
                MessageBox.Show(ex.Message);
                e.Result = new BackgroundWorkerResult() { sender = e.Argument };
            }
        }

    }
}
