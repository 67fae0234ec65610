/*
 * Drives the configuration-generator page of the main form for two motor kinds, PM and AC, chosen
 * by ConfigGeneratorUsingAC. Each kind has its own generator object (configGenerator_mfccs_PM or
 * configGenerator_mfccs_AC) holding the editable values, and its own motor and fan Config_t
 * objects, whose descriptors are loaded from paths in the application settings. Data moves one of
 * two ways: bytes from a file or from the drive are placed in a Config_t and pushed into the
 * generator before the text boxes are re-synced, or generator values are pulled into the Config_t
 * objects before saving to files or sending to the drive. Device transfers start through
 * ButtonStartBackgroundWorkerClick and come back through the _Complete handlers. Validation, range
 * colouring and trackbar handling keep the form and the generator in step.
 */
namespace MCV_PC_Tool;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LANNERIO;
using LANNERIO.MCV;
using System.IO;
using System.Configuration;
using System.Windows.Forms.DataVisualization.Charting;


public partial class MainForm : Form {
    /// <summary>
    /// Plots the active generator's SpeedRegStepResponseFunction for t from 0 up to 12 in steps of
    /// 12/120 = 0.1, giving about 120 samples. The series is removed and re-created on each call,
    /// so earlier curves never pile up. Samples where the function returns NaN or infinity are not
    /// added. Invalidate then makes the chart repaint with the new points.
    /// </summary>
    void DrawSpeedRegResponseGraf() {
        this.chartConfigGeneratorSpeedRegulatorResponse.Series.Clear();
        this.chartConfigGeneratorSpeedRegulatorResponse.Series.Add(new System.Windows.Forms.DataVisualization.Charting.Series() {
            Name = "Speed reg step Response",
            Color = System.Drawing.Color.Blue,
            IsXValueIndexed = false,
            ChartType = SeriesChartType.Line
        });

        double tmax = 12;
        for (double t = 0; t < tmax; t += tmax / 120) {
            if (!double.IsInfinity(t) && !double.IsNaN(t)) {
                double s = 0;
                // The PM generator is used whenever ConfigGeneratorUsingAC is false, so the curve
                // follows whichever motor kind the page holds at the moment of the call.
                if (!this.ConfigGeneratorUsingAC) {
                    s = this.configGenerator_mfccs_PM.SpeedRegStepResponseFunction(t);
                } else {
                    s = this.configGenerator_mfccs_AC.SpeedRegStepResponseFunction(t);
                }
                if (!double.IsInfinity(s) && !double.IsNaN(s)) {
                    this.chartConfigGeneratorSpeedRegulatorResponse.Series["Speed reg step Response"].Points.AddXY(t, s);
                }
            }
        }
        this.chartConfigGeneratorSpeedRegulatorResponse.Invalidate();
    }
    /// <summary>
    /// Dispatches every AC button on the page by comparing sender with each button field in turn. A
    /// sender that matches none gets a message box instead of an exception. After auto gain,
    /// TextBoxConfigGeneratorSyncFromStruct_AC is called so the text boxes are re-synced once
    /// TriggerFindGain has changed the generator.
    /// </summary>
    void ButtonConfigGeneratorClick_AC(object sender, EventArgs e) {
        if (this.buttonConfigGeneratorAutoGain_AC.Equals(sender)) {
            this.configGenerator_mfccs_AC.TriggerFindGain();
            TextBoxConfigGeneratorSyncFromStruct_AC(null);
        } else if (this.buttonConfigGeneratorOpen_AC.Equals(sender)) {
            // Show dialog for opening a motor config or fan config
            this.ConfigGenerator_OpenConfigClick(sender, e);
        } else if (this.buttonConfigGeneratorSave_AC.Equals(sender)) {
            // Create two config, one for motor and one for fan, and save them one after the other
            ConfigGeneratorLoadDescriptor_AC();
            // The order matters. Descriptors must be present before the generator values are
            // written into the two Config_t objects, and both are filled before either save dialog
            // opens. The motor dialog comes first. Cancelling it still leads on to the fan dialog,
            // because each save handler returns on its own.
            ConfigGeneratorGetMotorConfig_AC(ref this.configConfigGeneratorMotor_AC);
            ConfigGeneratorGetFanConfig_AC(ref this.configConfigGeneratorFan_AC);
            ConfigGenerator_SaveMotorConfigClick_AC(sender, e);
            ConfigGenerator_SaveFanConfigClick_AC(sender, e);
        } else if (this.buttonConfigGeneratorSendConfigToDrive_AC.Equals(sender)) {
            this.ConfigGenerator_SendConfigsToDevice_AC(sender, e);
        } else if (this.buttonConfigGeneratorGetConfigFromDrive_AC.Equals(sender)) {
            this.ConfigGenerator_GetConfigsFromDevice_AC(sender, e);
        } else {
            MessageBox.Show("Not implemented");
        }
    }
    /// <summary>
    /// Same dispatch as the AC handler, but against the _PM buttons, the PM generator and the PM
    /// Config_t fields. Both handlers share ConfigGenerator_OpenConfigClick, which works out the
    /// motor kind itself from ConfigGeneratorUsingAC.
    /// </summary>
    void ButtonConfigGeneratorClick_PM(object sender, EventArgs e) {
        if (this.buttonConfigGeneratorAutoGain_PM.Equals(sender)) {
            this.configGenerator_mfccs_PM.TriggerFindGain();
            TextBoxConfigGeneratorSyncFromStruct_PM(null);
        } else if (this.buttonConfigGeneratorOpen_PM.Equals(sender)) {
            // Show dialog for opening a motor config or fan config
            this.ConfigGenerator_OpenConfigClick(sender, e);
        } else if (this.buttonConfigGeneratorSave_PM.Equals(sender)) {
            // Create two config, one for motor and one for fan, and save them one after the other
            ConfigGeneratorLoadDescriptor_PM();
            // ConfigGeneratorLoadDescriptor_PM runs here without byte lengths. It therefore loads
            // only a descriptor that is still missing, and keeps one already chosen from a file's
            // length.
            ConfigGeneratorGetMotorConfig_PM(ref this.configConfigGeneratorMotor_PM);
            ConfigGeneratorGetFanConfig_PM(ref this.configConfigGeneratorFan_PM);
            ConfigGenerator_SaveMotorConfigClick_PM(sender, e);
            ConfigGenerator_SaveFanConfigClick_PM(sender, e);
        } else if (this.buttonConfigGeneratorSendConfigToDrive_PM.Equals(sender)) {
            this.ConfigGenerator_SendConfigsToDevice_PM(sender, e);
        } else if (this.buttonConfigGeneratorGetConfigFromDrive_PM.Equals(sender)) {
            this.ConfigGenerator_GetConfigsFromDevice_PM(sender, e);
        } else {
            MessageBox.Show("Not implemented");
        }
    }

    #region Sync_Configgenerator_to_json
    /// <summary>
    /// These setters hand a Config_t to the generator and then re-sync the text boxes, so callers
    /// set Data first. The AC motor path calls SetMotorConfig_AC, while the AC fan path calls the
    /// same SetFanConfig name as the PM side.
    /// </summary>
    void ConfigGeneratorSetMotorConfig_PM(Config_t config) {
        this.configGenerator_mfccs_PM.SetMotorConfig(config);
        TextBoxConfigGeneratorSyncFromStruct_PM(null);
    }
    void ConfigGeneratorSetMotorConfig_AC(Config_t config) {
        this.configGenerator_mfccs_AC.SetMotorConfig_AC(config);
        TextBoxConfigGeneratorSyncFromStruct_AC(null);
    }
    void ConfigGeneratorSetFanConfig_PM(Config_t config) {
        this.configGenerator_mfccs_PM.SetFanConfig(config);
        TextBoxConfigGeneratorSyncFromStruct_PM(null);
    }
    void ConfigGeneratorSetFanConfig_AC(Config_t config) {
        this.configGenerator_mfccs_AC.SetFanConfig(config);
        TextBoxConfigGeneratorSyncFromStruct_AC(null);
    }

    /// <summary>
    /// These getters run the other way. The generator writes its current values into the referenced
    /// Config_t, which is then trimmed. A save or send that follows therefore uses the generator's
    /// values at that moment.
    /// </summary>
    void ConfigGeneratorGetMotorConfig_PM(ref Config_t config) {
        this.configGenerator_mfccs_PM.GetMotorConfig(ref config);
        config.Trim(); // full length, as SaveConfig gives it: the items end before the CRC
    }
    void ConfigGeneratorGetMotorConfig_AC(ref Config_t config) {
        this.configGenerator_mfccs_AC.GetMotorConfig_AC(ref config);
        config.Trim(); // full length, as SaveConfig gives it: the items end before the CRC
    }
    void ConfigGeneratorGetFanConfig_PM(ref Config_t config) {
        this.configGenerator_mfccs_PM.GetFanConfig(ref config);
        config.Trim(); // full length, as SaveConfig gives it: the items end before the CRC
    }
    void ConfigGeneratorGetFanConfig_AC(ref Config_t config) {
        this.configGenerator_mfccs_AC.GetFanConfig(ref config);
        config.Trim(); // full length, as SaveConfig gives it: the items end before the CRC
    }
    #endregion

    /// <summary>
    /// Loads the PM motor and fan descriptors. A descriptor is reloaded when a byte length is
    /// passed for it or when none is loaded yet; otherwise the existing one stays. Without a
    /// length, the path is ConfigPath plus the file named in the settings. With a length,
    /// GetConfigPath picks the path from that length and the config type. Listed exception kinds
    /// are shown in a message box, and any other exception is rethrown unchanged. If the fan load
    /// fails, a motor descriptor replaced just before stays replaced.
    /// </summary>
    void ConfigGeneratorLoadDescriptor_PM(int? moterByteLength = null, int? fanByteLength = null) {
        try {
            if (moterByteLength != null || this.configConfigGeneratorMotor_PM.ContentDescriptions == null) {
                var motorpath = ConfigurationManager.AppSettings["ConfigPath"] + "\\" + ConfigurationManager.AppSettings["OldMotorConfigDescriptorFilePM"];
                if (moterByteLength is not null)
                    motorpath = GetConfigPath((int)moterByteLength, LANNERIO.DV.Common.ConfigType_t.MotorConfig);
                // Assigning replaces the whole field. For this reason, callers such as
                // ConfigGenerator_OpenConfig set Data only after this load.
                this.configConfigGeneratorMotor_PM = Config_t.LoadConfigDescription(motorpath);
            }
            if (fanByteLength != null || this.configConfigGeneratorFan_PM.ContentDescriptions == null) {
                var fanpath = ConfigurationManager.AppSettings["ConfigPath"] + "\\" + ConfigurationManager.AppSettings["OldFanConfigDescriptorFile"];
                if (fanByteLength is not null)
                    fanpath = GetConfigPath((int)fanByteLength, LANNERIO.DV.Common.ConfigType_t.FanConfig);
                this.configConfigGeneratorFan_PM = Config_t.LoadConfigDescription(fanpath);
            }
        } catch (Exception exc) when (
            exc is ArgumentException
            || exc is ArgumentNullException
            || exc is FileNotFoundException
            || exc is DirectoryNotFoundException
            || exc is IOException
            || exc is InvalidOperationException) {
            MessageBox.Show(exc.Message);
        } catch { throw; }
    }
    /// <summary>
    /// AC version. There is no choice by byte length: both descriptors come from fixed settings
    /// keys and are loaded only when missing. The motor uses MotorConfigDescriptorFileAC, while the
    /// fan uses the same OldFanConfigDescriptorFile key as the PM default. Errors are handled as in
    /// the PM version.
    /// </summary>
    void ConfigGeneratorLoadDescriptor_AC() {
        try {
            string configfolder = ConfigurationManager.AppSettings["ConfigPath"] + "\\";
            if (this.configConfigGeneratorMotor_AC.ContentDescriptions == null) {
                this.configConfigGeneratorMotor_AC = Config_t.LoadConfigDescription(configfolder + ConfigurationManager.AppSettings["MotorConfigDescriptorFileAC"]);
            }
            if (this.configConfigGeneratorFan_AC.ContentDescriptions == null) {
                this.configConfigGeneratorFan_AC = Config_t.LoadConfigDescription(configfolder + ConfigurationManager.AppSettings["OldFanConfigDescriptorFile"]);
            }
        } catch (Exception exc) when (
            exc is ArgumentException
            || exc is ArgumentNullException
            || exc is FileNotFoundException
            || exc is DirectoryNotFoundException
            || exc is IOException
            || exc is InvalidOperationException) {
            MessageBox.Show(exc.Message);
        } catch { throw; }
    }

    #region ConfigGenerator_File_Handling
    /// <summary>
    /// Offers both the motor and fan filters in one open dialog. The chosen file's extension, not
    /// the selected filter, then decides how the file is loaded. The page is activated only when
    /// ConfigGenerator_OpenConfig reports success. A cancelled dialog, an unknown extension or a
    /// load error therefore leaves the active state as it was.
    /// </summary>
    void ConfigGenerator_OpenConfigClick(object sender, EventArgs e) {
        string fileToOpen;
        string fileDialogFilter = string.Concat(fileDialogFilterMotorConfig, "|", fileDialogFilterFanConfig);
        if (ShowOpenDialog(fileDialogFilter, "", out fileToOpen, 0)) {
            // opening config file
            if (ConfigGenerator_OpenConfig(fileToOpen)) {
                ConfigGeneratorSetActive(true);
            }
        }
    }

    /// <summary>
    /// Saves the PM motor config to a file the user picks. A config with no descriptor is refused
    /// with a message before any dialog opens. SaveConfig writes whatever Data the object holds,
    /// which is why the PM save button fills it from the generator first. Listed I/O, access, path
    /// or security failures are reported and the handler returns normally; other exceptions
    /// propagate.
    /// </summary>
    void ConfigGenerator_SaveMotorConfigClick_PM(object sender, EventArgs e) {
        var filter = fileDialogFilterMotorConfig;
        string fileToSave = "";
        if (this.configConfigGeneratorMotor_PM.ContentDescriptions == null) {
            MessageBox.Show("There is no PM config present to save");
            return;
        }
        if (ShowSaveDialog(filter, "", out fileToSave)) {
            try {
                this.configConfigGeneratorMotor_PM.SaveConfig(fileToSave);
            } catch (Exception exc) when (
                exc is UnauthorizedAccessException
                || exc is ArgumentException
                || exc is ArgumentNullException
                || exc is FileNotFoundException
                || exc is DirectoryNotFoundException
                || exc is IOException
                || exc is InvalidOperationException
                || exc is PathTooLongException
                || exc is System.Security.SecurityException) {
                MessageBox.Show(exc.Message);
            } catch { throw; }
        }
    }

    /// <summary>
    /// Same as the PM motor save but for configConfigGeneratorMotor_AC. The message names AC so the
    /// user can tell which kind had nothing loaded.
    /// </summary>
    void ConfigGenerator_SaveMotorConfigClick_AC(object sender, EventArgs e) {
        var filter = fileDialogFilterMotorConfig;
        string fileToSave = "";
        if (this.configConfigGeneratorMotor_AC.ContentDescriptions == null) {
            MessageBox.Show("There is no AC config present to save");
            return;
        }
        if (ShowSaveDialog(filter, "", out fileToSave)) {
            try {
                this.configConfigGeneratorMotor_AC.SaveConfig(fileToSave);
            } catch (Exception exc) when (
                exc is UnauthorizedAccessException
                || exc is ArgumentException
                || exc is ArgumentNullException
                || exc is FileNotFoundException
                || exc is DirectoryNotFoundException
                || exc is IOException
                || exc is InvalidOperationException
                || exc is PathTooLongException
                || exc is System.Security.SecurityException) {
                MessageBox.Show(exc.Message);
            } catch { throw; }
        }
    }

    /// <summary>
    /// Fan counterpart of the PM motor save. It uses the fan file filter, so the dialog offers the
    /// fan extension.
    /// </summary>
    void ConfigGenerator_SaveFanConfigClick_PM(object sender, EventArgs e) {
        var filter = fileDialogFilterFanConfig;
        string fileToSave = "";
        if (this.configConfigGeneratorFan_PM.ContentDescriptions == null) {
            MessageBox.Show("There is no config present to save");
            return;
        }
        if (ShowSaveDialog(filter, "", out fileToSave)) {
            try {
                this.configConfigGeneratorFan_PM.SaveConfig(fileToSave);
            } catch (Exception exc) when (
                exc is UnauthorizedAccessException
                || exc is ArgumentException
                || exc is ArgumentNullException
                || exc is FileNotFoundException
                || exc is DirectoryNotFoundException
                || exc is IOException
                || exc is InvalidOperationException
                || exc is PathTooLongException
                || exc is System.Security.SecurityException) {
                MessageBox.Show(exc.Message);
            } catch { throw; }
        }
    }
    /// <summary>
    /// Fan save for the AC side. Apart from the field, it matches the PM fan save, including the
    /// generic message when no descriptor is loaded.
    /// </summary>
    void ConfigGenerator_SaveFanConfigClick_AC(object sender, EventArgs e) {
        var filter = fileDialogFilterFanConfig;
        string fileToSave = "";
        if (this.configConfigGeneratorFan_AC.ContentDescriptions == null) {
            MessageBox.Show("There is no config present to save");
            return;
        }
        if (ShowSaveDialog(filter, "", out fileToSave)) {
            try {
                this.configConfigGeneratorFan_AC.SaveConfig(fileToSave);
            } catch (Exception exc) when (
                exc is UnauthorizedAccessException
                || exc is ArgumentException
                || exc is ArgumentNullException
                || exc is FileNotFoundException
                || exc is DirectoryNotFoundException
                || exc is IOException
                || exc is InvalidOperationException
                || exc is PathTooLongException
                || exc is System.Security.SecurityException) {
                MessageBox.Show(exc.Message);
            } catch { throw; }
        }
    }

    /// <summary>
    /// Loads one config file, chosen by its extension compared exactly with fileDialogFilterMotor
    /// or fileDialogFilterFan. An AC motor file keeps the descriptor from the settings. A PM motor
    /// file, or a fan file of either kind, gets a descriptor that GetConfigPath chooses from the
    /// file's byte length, so files of different lengths each get a matching description. Returns
    /// true only when an extension matched and no listed exception occurred. Any other extension
    /// returns false with no message.
    /// </summary>
    bool ConfigGenerator_OpenConfig(string fileName) {
        bool retval = false;
        try {
            // The AC test comes first because the plain motor-extension branch below would
            // otherwise catch AC motor files and load them as PM. For example, a motor file opened
            // while ConfigGeneratorUsingAC is true comes here; the same file opened with it false
            // goes to the next branch.
            if (Path.GetExtension(fileName) == fileDialogFilterMotor && ConfigGeneratorUsingAC) {
                ConfigGeneratorLoadDescriptor_AC();
                this.configConfigGeneratorMotor_AC.Data = Config_t.LoadConfig(fileName);
                ConfigGeneratorSetMotorConfig_AC(this.configConfigGeneratorMotor_AC);
                retval = true;
            } else if (Path.GetExtension(fileName) == fileDialogFilterMotor) {
                var motorConfigBytes = Config_t.LoadConfig(fileName);
                var motorDescriptor = GetConfigPath(motorConfigBytes.Length, LANNERIO.DV.Common.ConfigType_t.MotorConfig);
                this.configConfigGeneratorMotor_PM = Config_t.LoadConfigDescription(motorDescriptor);
                this.configConfigGeneratorMotor_PM.Data = motorConfigBytes;
                ConfigGeneratorSetMotorConfig_PM(configConfigGeneratorMotor_PM);
                retval = true;
            } else if (Path.GetExtension(fileName) == fileDialogFilterFan) {
                var fanConfigBytes = Config_t.LoadConfig(fileName);
                var fanDescriptor = GetConfigPath(fanConfigBytes.Length, LANNERIO.DV.Common.ConfigType_t.FanConfig);
                if (ConfigGeneratorUsingAC) {
                    this.configConfigGeneratorFan_AC = Config_t.LoadConfigDescription(fanDescriptor);
                    this.configConfigGeneratorFan_AC.Data = fanConfigBytes;
                    ConfigGeneratorSetFanConfig_AC(this.configConfigGeneratorFan_AC);
                } else {
                    this.configConfigGeneratorFan_PM = Config_t.LoadConfigDescription(fanDescriptor);
                    this.configConfigGeneratorFan_PM.Data = fanConfigBytes;
                    ConfigGeneratorSetFanConfig_PM(this.configConfigGeneratorFan_PM);
                }
                retval = true;
            }
        } catch (Exception exc) when (
            exc is ArgumentException
            || exc is ArgumentNullException
            || exc is FileNotFoundException
            || exc is DirectoryNotFoundException
            || exc is IOException
            || exc is InvalidOperationException) {
            MessageBox.Show(exc.Message);
        } catch { throw; }
        return retval;
    }

    /// <summary>
    /// Starts the background worker that reads both configs from the drive. PM descriptors are not
    /// reloaded here, so ConfigGenerator_GetConfigsFromDevice_Complete_PM writes the received bytes
    /// into whatever descriptors are already in the fields.
    /// </summary>
    void ConfigGenerator_GetConfigsFromDevice_PM(object sender, EventArgs e) {
        try {
            this.ButtonStartBackgroundWorkerClick(sender, e);
        } catch (Exception exc) when (
            exc is ArgumentException
            || exc is ArgumentNullException
            || exc is FileNotFoundException
            || exc is DirectoryNotFoundException
            || exc is IOException
            || exc is InvalidOperationException) {
            MessageBox.Show(exc.Message);
        } catch { throw; }
    }
    /// <summary>
    /// Unlike the PM path, both AC descriptors are loaded fresh from the settings before the worker
    /// starts, replacing the current fields. If either load fails, the message is shown and the
    /// worker is not started.
    /// </summary>
    void ConfigGenerator_GetConfigsFromDevice_AC(object sender, EventArgs e) {
        try {
            string motorDescriptorPath = ConfigurationManager.AppSettings["ConfigPath"] + "\\";
            string fanDescriptorPath = ConfigurationManager.AppSettings["ConfigPath"] + "\\";
            motorDescriptorPath += ConfigurationManager.AppSettings["MotorConfigDescriptorFileAC"];
            fanDescriptorPath += ConfigurationManager.AppSettings["OldFanConfigDescriptorFile"];
            this.configConfigGeneratorMotor_AC = Config_t.LoadConfigDescription(motorDescriptorPath);
            this.configConfigGeneratorFan_AC = Config_t.LoadConfigDescription(fanDescriptorPath);
            this.ButtonStartBackgroundWorkerClick(sender, e);
        } catch (Exception exc) when (
            exc is ArgumentException
            || exc is ArgumentNullException
            || exc is FileNotFoundException
            || exc is DirectoryNotFoundException
            || exc is IOException
            || exc is InvalidOperationException) {
            MessageBox.Show(exc.Message);
        } catch { throw; }
    }

    /// <summary>
    /// Runs when a device read finishes. resultData must be an array of byte arrays, with the motor
    /// config at index 0 and the fan config at index 1; any other type makes the cast throw. Both
    /// Data values are set before either setter runs, and the page is then activated.
    /// </summary>
    void ConfigGenerator_GetConfigsFromDevice_Complete_PM(object resultData) {
        var configBytes = (byte[][])resultData;
        this.configConfigGeneratorMotor_PM.Data = configBytes[0];
        this.configConfigGeneratorFan_PM.Data = configBytes[1];
        ConfigGeneratorSetMotorConfig_PM(this.configConfigGeneratorMotor_PM);
        ConfigGeneratorSetFanConfig_PM(this.configConfigGeneratorFan_PM);
        ConfigGeneratorSetActive(true);
    }
    /// <summary>
    /// AC counterpart, with the same layout of resultData and the same order of steps.
    /// </summary>
    void ConfigGenerator_GetConfigsFromDevice_Complete_AC(object resultData) {
        byte[][] configBytes = (byte[][])resultData;
        this.configConfigGeneratorMotor_AC.Data = configBytes[0];
        this.configConfigGeneratorFan_AC.Data = configBytes[1];
        ConfigGeneratorSetMotorConfig_AC(this.configConfigGeneratorMotor_AC);
        ConfigGeneratorSetFanConfig_AC(this.configConfigGeneratorFan_AC);
        ConfigGeneratorSetActive(true);
    }

    /// <summary>
    /// Sends the PM configs only if the sanity check passes and both descriptors exist and are
    /// non-empty. The first check decides whether descriptors are loaded at all; the second repeats
    /// it together with the descriptor tests. Generator values are copied into both Config_t
    /// objects before the worker starts, so the current generator values are what gets sent.
    /// Otherwise, out-of-range boxes are already red and the message is shown.
    /// </summary>
    void ConfigGenerator_SendConfigsToDevice_PM(object sender, EventArgs e) {
        if (ConfigGeneratorSanityCheck_PM()) {
            ConfigGeneratorLoadDescriptor_PM();
        }
        if (ConfigGeneratorSanityCheck_PM()
                    && this.configConfigGeneratorMotor_PM.ContentDescriptions != null
                    && this.configConfigGeneratorMotor_PM.ContentDescriptions.Length > 0
                    && this.configConfigGeneratorFan_PM.ContentDescriptions != null
                    && this.configConfigGeneratorFan_PM.ContentDescriptions.Length > 0) {
            ConfigGeneratorGetMotorConfig_PM(ref this.configConfigGeneratorMotor_PM);
            ConfigGeneratorGetFanConfig_PM(ref this.configConfigGeneratorFan_PM);
            ButtonStartBackgroundWorkerClick(sender, e);
        } else { 
            MessageBox.Show("No complete PM config present"); 
        }
    }
    /// <summary>
    /// Same flow for AC, using ConfigGeneratorSanityCheck_AC and the AC descriptors from the fixed
    /// settings keys.
    /// </summary>
    void ConfigGenerator_SendConfigsToDevice_AC(object sender, EventArgs e) {
        if (ConfigGeneratorSanityCheck_AC()) {
            ConfigGeneratorLoadDescriptor_AC();
        }
        if (ConfigGeneratorSanityCheck_AC()
            && this.configConfigGeneratorMotor_AC.ContentDescriptions != null
            && this.configConfigGeneratorMotor_AC.ContentDescriptions.Length > 0
            && this.configConfigGeneratorFan_AC.ContentDescriptions != null
            && this.configConfigGeneratorFan_AC.ContentDescriptions.Length > 0) {
            ConfigGeneratorGetMotorConfig_AC(ref this.configConfigGeneratorMotor_AC);
            ConfigGeneratorGetFanConfig_AC(ref this.configConfigGeneratorFan_AC);
            ButtonStartBackgroundWorkerClick(sender, e);
        } else { 
            MessageBox.Show("No complete AC config present"); 
        }
    }
    #endregion

    #region ConfigGenerator_Control_Handeling
    /// <summary>
    /// Shared ValueChanged handler for both gain trackbars, and also for calls whose sender is a
    /// generator object. From a trackbar, the value is divided by 100 into the active generator's
    /// gain, so 150 becomes 1.5. From a generator, the gains are multiplied by 100, truncated and
    /// copied into the bars, so 0.257 becomes 25.
    /// </summary>
    void TrackBarValueChangedConfigGenerator(object sender, EventArgs e) {
        if (!this.ConfigGenerator_TrackBarDoNotHandelValueChangedEvent) {
            if (sender.Equals(this.trackBarConfigGeneratorIRegGain_d)) {
                if (ConfigGeneratorUsingAC) {
                    this.configGenerator_mfccs_AC.IReg_gain_d = this.trackBarConfigGeneratorIRegGain_d.Value / 100.0;
                } else {
                    this.configGenerator_mfccs_PM.IReg_gain_d = this.trackBarConfigGeneratorIRegGain_d.Value / 100.0;
                }
            } else if (sender.Equals(this.trackBarConfigGeneratorIRegGain_q)) {
                if (ConfigGeneratorUsingAC) {
                    this.configGenerator_mfccs_AC.IReg_gain_q = this.trackBarConfigGeneratorIRegGain_q.Value / 100.0;
                } else {
                    this.configGenerator_mfccs_PM.IReg_gain_q = this.trackBarConfigGeneratorIRegGain_q.Value / 100.0;
                }
            } else if (this.configGenerator_mfccs_PM.Equals(sender)) {
                // The flag is set while the bars are moved. The ValueChanged events raised by
                // setting Value then stop at the check above, instead of writing the truncated
                // value back into the generator. A value equal to a bar's Minimum or Maximum, or
                // outside them, is not applied, and that bar keeps its old position.
                this.ConfigGenerator_TrackBarDoNotHandelValueChangedEvent = true;
                var gainD = (int)(this.configGenerator_mfccs_PM.IReg_gain_d * 100.0);
                var gainQ = (int)(this.configGenerator_mfccs_PM.IReg_gain_q * 100.0);
                if (gainD > this.trackBarConfigGeneratorIRegGain_d.Minimum && gainD < this.trackBarConfigGeneratorIRegGain_d.Maximum) {
                    this.trackBarConfigGeneratorIRegGain_d.Value = gainD;
                }
                if (gainQ > this.trackBarConfigGeneratorIRegGain_q.Minimum && gainQ < this.trackBarConfigGeneratorIRegGain_q.Maximum) {
                    this.trackBarConfigGeneratorIRegGain_q.Value = gainQ;
                }
                this.ConfigGenerator_TrackBarDoNotHandelValueChangedEvent = false;

            } else if (this.configGenerator_mfccs_AC.Equals(sender)) {
                this.ConfigGenerator_TrackBarDoNotHandelValueChangedEvent = true;
                var gainD = (int)(this.configGenerator_mfccs_AC.IReg_gain_d * 100.0);
                var gainQ = (int)(this.configGenerator_mfccs_AC.IReg_gain_q * 100.0);
                if (gainD > this.trackBarConfigGeneratorIRegGain_d.Minimum && gainD < this.trackBarConfigGeneratorIRegGain_d.Maximum) {
                    this.trackBarConfigGeneratorIRegGain_d.Value = gainD;
                }
                if (gainQ > this.trackBarConfigGeneratorIRegGain_q.Minimum && gainQ < this.trackBarConfigGeneratorIRegGain_q.Maximum) {
                    this.trackBarConfigGeneratorIRegGain_q.Value = gainQ;
                }
                this.ConfigGenerator_TrackBarDoNotHandelValueChangedEvent = false;
            }
            // Every event handled past the flag check, whether from a bar or a generator, ends by
            // re-syncing the text boxes of the active motor kind.
            if (ConfigGeneratorUsingAC) {
                TextBoxConfigGeneratorSyncFromStruct_AC(null);
            } else {
                TextBoxConfigGeneratorSyncFromStruct_PM(null);
            }
        }
    }

    /// <summary>
    /// Validates a text box when it loses focus. Version and variant boxes must parse as UInt16 (0
    /// to 65535), so "70000" or "-1" is rejected. Other boxes must parse as a double in the current
    /// culture and must not contain the group separator. With a comma separator, "1,000" parses but
    /// is still rejected. A cancelled event keeps focus in the box, and the box stays red until
    /// valid input restores the look-and-feel background.
    /// </summary>
    void TextBoxConfigGeneratorValidating(object sender, System.ComponentModel.CancelEventArgs e) {
        var tb = (TextBox)sender;

        if (this.textBoxConfigGeneratorFanVersion.Equals(sender)
            || this.textBoxConfigGeneratorMotorVersion.Equals(sender)
            || this.textBoxConfigGeneratorFanVariant.Equals(sender)
            || this.textBoxConfigGeneratorMotorVariant.Equals(sender)) {
            UInt16 result = 0;
            if (!UInt16.TryParse(tb.Text, out result)) {
                e.Cancel = true;
            }
        } else {
            double valuestringvalid = 0;
            if (!double.TryParse(tb.Text, out valuestringvalid) || tb.Text.Contains(System.Globalization.NumberFormatInfo.CurrentInfo.NumberGroupSeparator)) {
                e.Cancel = true;
            }
        }

        if (e.Cancel) {
            tb.BackColor = System.Drawing.Color.Red;
        } else {
            // Revert the control back to its original color
            tb.BackColor = LANNERIO.Forms.ApplicationLookAndFeel.TextBoxBackGround;
        }
    }

    /// <summary>
    /// Checks PM generator values against ranges and colours each box red or normal. The lambda
    /// records any failure in notSaneDataPresent, and every box is still coloured after a failure,
    /// so all bad fields show at once. Bounds are inclusive, so 0 and the maximum both pass. Most
    /// maxima come from getAppsetting_double, while the pole pair, RPM and shaft power limits are
    /// fixed here. Returns true only if every value is in range.
    /// </summary>
    bool ConfigGeneratorSanityCheck_PM() {
        bool notSaneDataPresent = false;
        //When values are out of expected range show a simple warning color
        Func<double, double, double, Color> SanityCheckDisplayColor =
            (min, max, value) => {
                if (min <= value && value <= max) {
                    return LANNERIO.Forms.ApplicationLookAndFeel.TextBoxBackGround;
                }
                notSaneDataPresent = true;
                return LANNERIO.Forms.ApplicationLookAndFeel.Red;
            };
        //read appsettings
        double R_MAX = getAppsetting_double( @"ConfigGeneratorPM_MaxR" , 100.0);
        double L_MAX = getAppsetting_double(@"ConfigGeneratorPM_MaxL", 10.0);
        double BEMF_MAX = getAppsetting_double(@"ConfigGeneratorPM_MaxBEMF", 500.0);
        double TPA_MAX = getAppsetting_double(@"ConfigGeneratorPM_MaxTorquePerAmp", 20.0);
        double J_MAX = getAppsetting_double(@"ConfigGeneratorPM_MaxInertia", 40.0);
        double TF_MAX = getAppsetting_double(@"ConfigGeneratorPM_MaxFanNorminalLoad", 250.0);

        // Motor
        this.textBoxConfigGeneratorMotorR.BackColor = SanityCheckDisplayColor(0, R_MAX, this.configGenerator_mfccs_PM.R);
        this.textBoxConfigGeneratorMotor_L_d.BackColor = SanityCheckDisplayColor(0, L_MAX, this.configGenerator_mfccs_PM.L_d);
        this.textBoxConfigGeneratorMotor_L_q.BackColor = SanityCheckDisplayColor(0, L_MAX, this.configGenerator_mfccs_PM.L_q);
        this.textBoxConfigGeneratorMotorPolePair.BackColor = SanityCheckDisplayColor(0, 400, this.configGenerator_mfccs_PM.pp);
        this.textBoxConfigGeneratorMotorBackEMFConstantVrms1000Rpm.BackColor = SanityCheckDisplayColor(0, BEMF_MAX, this.configGenerator_mfccs_PM.BEMFConstantVrms1000Rpm);
        this.textBoxConfigGeneratorMotorTorqueConstant.BackColor = SanityCheckDisplayColor(0, TPA_MAX, this.configGenerator_mfccs_PM.K_T);
        this.textBoxConfigGeneratorMotorInertia.BackColor = SanityCheckDisplayColor(0, J_MAX, this.configGenerator_mfccs_PM.J_motor);
        this.textBoxConfigGeneratorMotorRPMMax.BackColor = SanityCheckDisplayColor(0, 5000, this.configGenerator_mfccs_PM.RPM_MaxMotor);
        this.textBoxConfigGeneratorMotorMaxShaftPower.BackColor = SanityCheckDisplayColor(0, 40000, this.configGenerator_mfccs_PM.Motor_MaxPower);

        //Fan
        this.textBoxConfigGeneratorFanInertia.BackColor = SanityCheckDisplayColor(0, J_MAX, this.configGenerator_mfccs_PM.J_fan);
        this.textBoxConfigGeneratorFanNorminalRPM.BackColor = SanityCheckDisplayColor(0, 5000, this.configGenerator_mfccs_PM.RPM_MaxFan);
        this.textBoxConfigGeneratorFanNorminalLoad.BackColor = SanityCheckDisplayColor(0, TF_MAX, this.configGenerator_mfccs_PM.T_fan_nominal);
        return !notSaneDataPresent;
    }
    /// <summary>
    /// AC version with strict bounds, so 0 and each maximum fail: for example, an R_s of exactly 10
    /// is rejected. All limits are fixed in the code. MergingPercentage uses 101 as its bound, so
    /// 100 passes and 101 fails.
    /// </summary>
    bool ConfigGeneratorSanityCheck_AC() {
        bool notSaneDataPresent = false;
        Func<double, double, double, Color> SanityCheckDisplayColor =
            (min, max, value) => {
                if (min < value && value < max) {
                    return LANNERIO.Forms.ApplicationLookAndFeel.TextBoxBackGround;
                }
                notSaneDataPresent = true;
                return LANNERIO.Forms.ApplicationLookAndFeel.Red;
            };
        //Motor
        this.textBoxConfigGeneratorMotor_R_s.BackColor = SanityCheckDisplayColor(0, 10, this.configGenerator_mfccs_AC.R_s);
        this.textBoxConfigGeneratorMotor_R_r.BackColor = SanityCheckDisplayColor(0, 10, this.configGenerator_mfccs_AC.R_r);
        this.textBoxConfigGeneratorMotor_L_s.BackColor = SanityCheckDisplayColor(0, 1, this.configGenerator_mfccs_AC.L_s);
        this.textBoxConfigGeneratorMotor_L_r.BackColor = SanityCheckDisplayColor(0, 1, this.configGenerator_mfccs_AC.L_r);
        this.textBoxConfigGeneratorMotor_L_m.BackColor = SanityCheckDisplayColor(0, 1, this.configGenerator_mfccs_AC.L_m);
        this.textBoxConfigGeneratorMotorPolePair.BackColor = SanityCheckDisplayColor(0, 100, this.configGenerator_mfccs_AC.pp);
        this.textBoxConfigGeneratorMotorInertia.BackColor = SanityCheckDisplayColor(0, 20, this.configGenerator_mfccs_AC.J_motor);
        this.textBoxConfigGeneratorMotorRPMMax.BackColor = SanityCheckDisplayColor(0, 5000, this.configGenerator_mfccs_AC.RPM_MaxMotor);
        this.textBoxConfigGeneratorMotorMaxShaftPower.BackColor = SanityCheckDisplayColor(0, 25000, this.configGenerator_mfccs_AC.Motor_MaxPower);

        //Fan
        this.textBoxConfigGeneratorFanInertia.BackColor = SanityCheckDisplayColor(0, 20, this.configGenerator_mfccs_AC.J_fan);
        this.textBoxConfigGeneratorFanNorminalRPM.BackColor = SanityCheckDisplayColor(0, 5000, this.configGenerator_mfccs_AC.RPM_MaxFan);
        this.textBoxConfigGeneratorFanNorminalLoad.BackColor = SanityCheckDisplayColor(0, 250, this.configGenerator_mfccs_AC.T_fan_nominal);
        this.textBoxConfigGeneratorMotorMergingPercentage.BackColor = SanityCheckDisplayColor(0, 101, this.configGenerator_mfccs_AC.MergingPercentage);
        return !notSaneDataPresent;
    }
    /// <summary>
    /// Enter moves focus on. From the fan variant box, focus jumps to textBoxConfigGeneratorMotorR;
    /// from any other box, a Tab keystroke is sent so focus goes to the next control. Escape
    /// re-syncs from the active generator with this box as the sender, unlike the null passed
    /// elsewhere. Marking both keys handled stops the text box from processing them further.
    /// </summary>
    void TextBoxConfigGeneratorKeyPress(object sender, KeyPressEventArgs e) {
        if (e.KeyChar == '\r') {
            //return key
            if (sender.Equals(this.textBoxConfigGeneratorFanVariant)) {
                this.textBoxConfigGeneratorMotorR.Focus();
            } else {
                SendKeys.Send("{tab}");
                
            }
            e.Handled = true;
        } else if (e.KeyChar == (char)Keys.Escape) {
            if (ConfigGeneratorUsingAC) {
                TextBoxConfigGeneratorSyncFromStruct_AC(sender);
            } else {
                TextBoxConfigGeneratorSyncFromStruct_PM(sender);
            }
            e.Handled = true;
        }
    }
    #endregion
}
