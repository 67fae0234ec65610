/*
 * Handles what the main form does when background work finishes or reports progress, and holds the
 * firmware, log and app-setting helpers the form uses.
 * BackgroundWorkerGetVersionRunWorkerCompleted takes a LANNERIO.DV.Common.BackgroundWorkerResult
 * and matches its sender against the control that started the job. Depending on the match it
 * refreshes a tab, stores fetched data, or raises another button's Click so that a read follows a
 * write or a clear. BackgroundWorkerProgressChanged turns the worker's UserState into status-bar
 * text and color. The firmware tab refresh compares versions parsed from the file text boxes with
 * the versions held in inputRegister. The log open handlers load binary or hex-text files into
 * logData, logDataEvent, logDataVibration and logDataExtAlarm, then enable and redraw the extended
 * log views through DisableExtendedLogs.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Configuration;
using LANNERIO.Forms;
#pragma warning disable CA1416 //Must be used since we do now pure Windows UI and is not cross platform
namespace MCV_PC_Tool
{
    public partial class MainForm : Form
    {
        #region BackgroundWorker Callback
        /// <summary>
        /// This is the backgroundWorker complete callback function
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void BackgroundWorkerGetVersionRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result is cast with as, so a null result or a result of another type leaves r null
            // and the handler does nothing.
            LANNERIO.DV.Common.BackgroundWorkerResult r = e.Result as LANNERIO.DV.Common.BackgroundWorkerResult;
            if (r != null)
            {
                // Successful results are routed by r.sender, the control that started the job.
                // Each branch returns, so the first matching control wins, and a sender listed in
                // two branches only reaches the earlier one.
                if (r.successful)
                {
                    //Update Info Tap
                    if (buttonInfoUpdate.Equals(r.sender) || //Get version button
                        tabPageInfo.Equals(r.sender))
                    {   //The target can also be the tabPage and the buttonInfoUpdate will be sent as an argument
                        // Version reads started from the button and from the tab both end in the
                        // same Info tab refresh.
                        tabPageInfoUpdate();
                        return;
                    }
                    //Set Product ID button
                    if (buttonInfoProductIdSet.Equals(r.sender))
                    {
                        // After a product ID write, the Get version button's Click is raised, so
                        // the Info tab is filled by a fresh version read rather than left as it
                        // was before the write.
                        buttonInfoUpdate.PerformClick();
                        return;
                    }
                    //Setup Get ModBus Id
                    if (buttonSetupSearchModbusId.Equals(r.sender))
                    {
                        // For the search, r.data holds the found ModBus address as a boxed byte;
                        // unboxing with this cast throws InvalidCastException if the box holds any
                        // other type.
                        byte id = (byte)r.data;
                        // A device found at the bootloader address is still written into the ID
                        // box below; the message box only adds a warning.
                        if (id == (byte)LANNERIO.ModBus.ModBusAddress.BOOTLOADER)
                        {
                            MessageBox.Show("Found a device in bootloader. Please try to reprogram it");
                        }
                        // The found address goes into the ModBus ID box through its Text property,
                        // as a decimal number.
                        numericUpDownSetupSerialPortModBusId.Text = id.ToString();
                        return;
                    }
                    //Setup get and set buttons
                    if (buttonSetupDeviceComGet.Equals(r.sender) ||
                        buttonSetupDeviceComSet.Equals(r.sender))
                    {
                        // The device COM get and set results call SetupEventHandler with the
                        // original button as sender, so the handling for that button runs again
                        // now that the worker has finished.
                        SetupEventHandler(r.sender, new EventArgs()); //simulate that the event was set
                        return;
                    }
                    //Get log button
                    if (buttonLogGet.Equals(r.sender))
                    {
                        //Update logdata tabpage
                        tabPageLogUpdate();
                        return;
                    }

                    //Get event log button
                    if (buttonGetEventLog.Equals(r.sender))
                    {
                        //Update logeventdata tabpage
                        tabPageEventLogUpdate();
                        // Event and vibration logs arrive with one completion, so both tab pages
                        // are refreshed together.
                        tabPageVibrationLogUpdate();
                        return;
                    }

                    if (buttonGetExtAlarm.Equals(r.sender))
                    {
                        tabPageExtAlarmUpdate();
                        return;
                    }

                    //Clear log button
                    if (buttonLogClearTotalPowerConsumption.Equals(r.sender)
                        || buttonLogClear.Equals(r.sender))
                    {
                        // Either clear is followed by a raised Get click, so the log tab shows the
                        // result of a new read after the clear instead of the old values.
                        buttonLogGet.PerformClick();
                        return;
                    }

                    if (buttonEveVibClearLog.Equals(r.sender))
                    {
                        // The event and vibration clear follows the same pattern and raises
                        // buttonGetEventLog's Click to read the log again.
                        buttonGetEventLog.PerformClick();
                        return;
                    }

                    if (buttonExtAlarmClearLog.Equals(r.sender))
                    {
                        // The extended alarm clear likewise raises buttonGetExtAlarm's Click.
                        buttonGetExtAlarm.PerformClick();
                        return;
                    }

                    //MotorFan Config tap
                    if (buttonMotorFanConfigGetControllerConfig.Equals(r.sender) ||
                        buttonMotorFanConfigGetMotorConfig.Equals(r.sender) ||
                        buttonMotorFanConfigGetFanConfig.Equals(r.sender) ||
                        buttonMotorFanConfigGetGridConfig.Equals(r.sender) ||
                        buttonMotorFanConfigGetUserConfig.Equals(r.sender))
                    {
                        // r.data must be a byte[]; it replaces the data of the shared
                        // ControllerMotorFanUserConfig before the checks below inspect that
                        // object, and the description that fits the data is picked next.
                        ControllerMotorFanUserConfig.Data = (byte[])r.data;
                        //Make sure that we use the correct config description version
                        //The version is read from the drive and is not nesseccary the version in the Controller
                        //Example: The controller AOC v0.12 and the config stored in the drive is version 2
                        //         The controller config in the PC will then get updated to version 5, but the data read from drive is version 2

                        if (ControllerMotorFanUserConfig.ConfigType == LANNERIO.DV.Common.ConfigType_t.UserConfig)
                        {
                            // The structure version is resolved first from the AOC version
                            // reported with the result. Example: if that gives 3, the Version
                            // field is not read and the version-3 descriptor is loaded; if it
                            // gives 0 or 5, the Version field stored in the data decides instead.
                            ushort usesUDFStructureVersion = 0;
                            usesUDFStructureVersion = LANNERIO.MCV.MCV.GetUsesUDFStructureVersionFromAOCVersion(r.AOCVersion);
                            if (usesUDFStructureVersion == 0 || usesUDFStructureVersion == 5) //0= failed to resolve or must double check in UDF's structure version instead
                            {
                                // A null from GetData keeps the value from the AOC lookup, and a
                                // kept 0 matches none of the branches below, so the current
                                // ContentDescriptions stay. The cast to ushort unboxes, so the
                                // field must come back as a boxed ushort.
                                object ConfigStructureVersion = ControllerMotorFanUserConfig.GetData("Version", 1);
                                if (ConfigStructureVersion != null)
                                {
                                    usesUDFStructureVersion = LANNERIO.MCV.MCV.GetUsesUDFStructureVersionFromUDFVersion((ushort)ConfigStructureVersion);
                                }
                            }

                            // Each branch loads a descriptor file from the folder in the
                            // ConfigPath app setting, joined with a backslash to the file named by
                            // the matching setting, and copies only its ContentDescriptions and
                            // ConfigVersion. The bytes just read stay unchanged, so they are read
                            // with the layout the drive stored. Values other than 2 to 5 load
                            // nothing.
                            if (usesUDFStructureVersion == 2)//AOC v0.8
                            {
                                //Load the old user config description (version 2)
                                LANNERIO.MCV.Config_t ConfigLoaded = LANNERIO.MCV.Config_t.LoadConfigDescription(ConfigurationManager.AppSettings["ConfigPath"] + @"\" + ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion2"]);
                                ControllerMotorFanUserConfig.ContentDescriptions = ConfigLoaded.ContentDescriptions;
                                ControllerMotorFanUserConfig.ConfigVersion = ConfigLoaded.ConfigVersion;
                            }
                            else if (usesUDFStructureVersion == 3)//AOC v1.185
                            {
                                //Load the old user config description (version 3)
                                LANNERIO.MCV.Config_t ConfigLoaded = LANNERIO.MCV.Config_t.LoadConfigDescription(ConfigurationManager.AppSettings["ConfigPath"] + @"\" + ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion3"]);
                                ControllerMotorFanUserConfig.ContentDescriptions = ConfigLoaded.ContentDescriptions;
                                ControllerMotorFanUserConfig.ConfigVersion = ConfigLoaded.ConfigVersion;
                            }
                            else if (usesUDFStructureVersion == 4)//AOC v1.252
                            {
                                //Load the old user config description (version 4)
                                LANNERIO.MCV.Config_t ConfigLoaded = LANNERIO.MCV.Config_t.LoadConfigDescription(ConfigurationManager.AppSettings["ConfigPath"] + @"\" + ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion4"]);
                                ControllerMotorFanUserConfig.ContentDescriptions = ConfigLoaded.ContentDescriptions;
                                ControllerMotorFanUserConfig.ConfigVersion = ConfigLoaded.ConfigVersion;
                            }
                            else if (usesUDFStructureVersion == 5)
                            {
                                //Load the new user config description (version 5)
                                LANNERIO.MCV.Config_t ConfigLoaded = LANNERIO.MCV.Config_t.LoadConfigDescription(ConfigurationManager.AppSettings["ConfigPath"] + @"\" + ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion5"]);
                                ControllerMotorFanUserConfig.ContentDescriptions = ConfigLoaded.ContentDescriptions;
                                ControllerMotorFanUserConfig.ConfigVersion = ConfigLoaded.ConfigVersion;
                            }
                        }
                        //Handle AC motor config description
                        else if (ControllerMotorFanUserConfig.ConfigType == LANNERIO.DV.Common.ConfigType_t.MotorConfig &&
                            ControllerMotorFanUserConfig.GetData<byte>("MotorType", 1) == (byte)MotorType.AC)
                        {
                            //Load AC motor config description
                            LANNERIO.MCV.Config_t ConfigLoaded = LANNERIO.MCV.Config_t.LoadConfigDescription(ConfigurationManager.AppSettings["ConfigPath"] + @"\" + ConfigurationManager.AppSettings["MotorConfigDescriptorFileAC"]);
                            // Only AC motor configs swap descriptions here; motor configs of any
                            // other type, and controller, fan and grid configs, keep the
                            // description that is currently set.
                            ControllerMotorFanUserConfig.ContentDescriptions = ConfigLoaded.ContentDescriptions;
                            ControllerMotorFanUserConfig.ConfigVersion = ConfigLoaded.ConfigVersion;
                        }

                        // The grid view is rebuilt from whichever description is now set, in every
                        // successful config case.
                        MotorFanConfig_CopyConfigDescriptionToGridView();
                        return;
                    }
                    //Firmware Download file buttons
                    if (buttonFirmwareAOCDownload.Equals(r.sender) ||
                        buttonFirmwareMOCDownload.Equals(r.sender) ||
                        buttonFirmwareGOCDownload.Equals(r.sender) ||
                        buttonFirmwareHMIDownload.Equals(r.sender) ||
                        buttonFirmwareControllerDownload.Equals(r.sender) ||
                        buttonFirmwareMotorDownload.Equals(r.sender) ||
                        buttonFirmwareFanDownload.Equals(r.sender) ||
                        buttonFirmwareGridDownload.Equals(r.sender) ||
                        buttonFirmwareUserDownload.Equals(r.sender))
                    {
                        // A finished download of any file kind raises buttonFirmwareUpdate's
                        // Click. A result whose sender is buttonFirmwareUpdate is handled by the
                        // next branch.
                        buttonFirmwareUpdate.PerformClick();
                        return;
                    }
                    //Firmware and Config button
                    if (tabPageFirmware_Config.Equals(r.sender) ||
                        buttonFirmwareUpdate.Equals(r.sender))
                    {
                        // The firmware tab is refreshed with the result's sender passed through;
                        // tabPageFirmwareUpdate does not use its arguments.
                        tabPageFirmwareUpdate(r.sender, new EventArgs());
                        return;
                    }
                    //Configure TapPage
                    if (tabPageConfigure.Equals(r.sender) ||
                        buttonConfigureGet.Equals(r.sender))
                    {
                        tabPageConfigureUpdate(sender);
                        return;
                    }
                    //Configure Motor and Fan Variant
                    if (buttonConfigureMotorVariantSave.Equals(r.sender))
                    {
                        string filename;
                        // r.data is written as raw bytes to the chosen file only when
                        // ShowSaveDialog returns true; a cancelled dialog drops the data.
                        if (ShowSaveDialog(fileDialogFilterMotorConfig, "", out filename))
                        {
                            File.WriteAllBytes(filename, (byte[])r.data);
                        }
                        return;
                    }
                    else if (buttonConfigureFanVariantSave.Equals(r.sender))
                    {
                        string filename;
                        // The fan variant is saved the same way, using the fan config filter.
                        if (ShowSaveDialog(fileDialogFilterFanConfig, "", out filename))
                        {
                            File.WriteAllBytes(filename, (byte[])r.data);
                        }
                        return;
                    }
                    if (buttonConfigureSet.Equals(r.sender) ||
                        buttonConfigureMotorVariantDelete.Equals(r.sender) ||
                        buttonConfigureFanVariantDelete.Equals(r.sender) ||
                        buttonConfigureMotorVariantDeleteAll.Equals(r.sender) ||
                        buttonConfigureFanVariantDeleteAll.Equals(r.sender) ||
                        buttonConfigureSetDriveType.Equals(r.sender))
                    {
                        // Any configure write or delete is followed by ConfigureGetDataFromDrive,
                        // so the configure tab reflects the drive after the change.
                        ConfigureGetDataFromDrive();
                        return;
                    }
                    //Configure Generator button
                    if (buttonConfigGeneratorGetConfigFromDrive_PM.Equals(r.sender) ||
                        buttonConfigGeneratorGetConfigFromDrive_AC.Equals(r.sender))
                    {
                        //This section is a bit tricky as it will call different functions depending on PM or AC setting
                        //First we really need the motortype to decide the right motor type later on
                        LANNERIO.MCV.Config_t ConfigLoaded = LANNERIO.MCV.Config_t.LoadConfigDescription(ConfigurationManager.AppSettings["ConfigPath"] + @"\" + ConfigurationManager.AppSettings["MotorConfigDescriptorFileAC"]);
                        // r.data is an array of byte arrays. Only its first element is loaded into
                        // a temporary config built from the AC motor descriptor, just to read
                        // MotorType; the whole array is then handed to the AC or PM completion.
                        ConfigLoaded.Data = ((byte[][])r.data)[0];
                        if (ConfigLoaded.GetData<byte>("MotorType", 1) == (byte)MotorType.AC)
                        {
                            ConfigGenerator_GetConfigsFromDevice_Complete_AC(r.data);
                        }
                        else //PM or AOC v0.9 and below
                        {
                            ConfigGenerator_GetConfigsFromDevice_Complete_PM(r.data);
                        }
                        return;
                    }
                }
                else //unsuccessful
                {
                    //Motor and Fan config tap error
                    if (buttonMotorFanConfigGetControllerConfig.Equals(r.sender) ||
                        buttonMotorFanConfigGetMotorConfig.Equals(r.sender) ||
                        buttonMotorFanConfigGetFanConfig.Equals(r.sender) ||
                        buttonMotorFanConfigGetGridConfig.Equals(r.sender) ||
                        buttonMotorFanConfigGetUserConfig.Equals(r.sender))
                    {
                        //Clear config data
                        ControllerMotorFanUserConfig.RemoveAll();
                        // On a failed config read, the shared config is emptied and the grid
                        // redrawn, so values from an earlier read are not left on screen. Other
                        // failed jobs change nothing here.
                        MotorFanConfig_CopyConfigDescriptionToGridView();
                    }
                }
            }
        }
        #endregion

        #region BackgroundWorker Progress Changed
        /// <summary>
        /// This is the backgroundWorker progress changed callback function
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The eventarguments</param>
        private void BackgroundWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // UserState is matched by type. Each known type sets the status text, and the
                // first two also color it red when they flag an error and white otherwise.
                if (e.UserState is LANNERIO.DV.Common.BackgroundWorkerProgress)
                {
                    LANNERIO.DV.Common.BackgroundWorkerProgress BackgroundWorkerProgress = e.UserState as LANNERIO.DV.Common.BackgroundWorkerProgress;
                    toolStripStatusLabelStatus.Text = BackgroundWorkerProgress.text;
                    toolStripStatusLabelStatus.ForeColor = BackgroundWorkerProgress.error ? ApplicationLookAndFeel.FontRed : ApplicationLookAndFeel.FontWhite;
                }
                else if (e.UserState is LANNERIO.MCV.MCV.StatusUpdateEventArgs)
                {
                    LANNERIO.MCV.MCV.StatusUpdateEventArgs statusupdate = e.UserState as LANNERIO.MCV.MCV.StatusUpdateEventArgs;
                    toolStripStatusLabelStatus.Text = statusupdate.Text;
                    toolStripStatusLabelStatus.ForeColor = statusupdate.Error ? ApplicationLookAndFeel.FontRed : ApplicationLookAndFeel.FontWhite;
                }
                else if (e.UserState is string)
                {
                    // Plain strings are always shown as non-error white text.
                    toolStripStatusLabelStatus.Text = (string)e.UserState;
                    toolStripStatusLabelStatus.ForeColor = ApplicationLookAndFeel.FontWhite;
                }
                else if (e.UserState is LANNERIO.ModBus.ModBusPortConfig)
                {
                    LANNERIO.ModBus.ModBusPortConfig modbusPortConfig = (LANNERIO.ModBus.ModBusPortConfig)e.UserState;
                    // A ModBus port setting is shown as baud rate, parity, stop bits and slave
                    // address joined by commas; the text color is left as it was.
                    toolStripStatusLabelStatus.Text = String.Format("{0},{1},{2},{3}", modbusPortConfig.BaudRate, modbusPortConfig.Parity, modbusPortConfig.StopBits, modbusPortConfig.ModBusSlaveAddress);
                }
                else
                {
                    // An unknown UserState type throws ArgumentException before the progress bar
                    // is set. The catch below only swallows NullReferenceException, so this
                    // exception leaves the handler.
                    throw new ArgumentException();
                }
                // ProgressPercentage is applied after the text, for every known UserState type.
                toolStripProgressBarStatus.Value = e.ProgressPercentage;
            }
            catch (NullReferenceException)
            {
            }
        }
        #endregion

        #region AppSettings
        /// <summary>
        /// Reads an integer app setting and returns def when the key is missing, empty or not an
        /// integer. Example: "42" gives 42, while "abc" gives def.
        /// </summary>
        private int getAppsetting_int(string Name, int def)
        {
            string value = ConfigurationManager.AppSettings[Name];
            int valueReturn;
            if (value == null || value == "" || !int.TryParse(value, out valueReturn))
            {
                valueReturn = def;
            }
            return valueReturn;
        }

        /// <summary>
        /// Uses the same rules for doubles. double.TryParse without a format provider follows the
        /// current culture's number format.
        /// </summary>
        private double getAppsetting_double(string Name, double def)
        {
            string value = ConfigurationManager.AppSettings[Name];
            double valueReturn;
            if (value == null || value == "" || !double.TryParse(value, out valueReturn))
            {
                valueReturn = def;
            }
            return valueReturn;
        }
        #endregion

        #region FirmwareAndConfig Tap
        /// <summary>
        /// Hides the firmware and config groups that the current access level may not use
        /// </summary>
        private void FirmwareConfigApplyAccessLevel()
        {
            // Only OJINTERN keeps the controller config group visible.
            if (AccessLevel != AccessLevel_t.OJINTERN)
            {
                groupBoxFirmwareControllerConfig.Hide();
            }
            // Levels at or below Engineer lose the fan, motor config, user, HMI and grid groups.
            // This compares enum values, so it depends on the member order of AccessLevel_t.
            if (AccessLevel <= AccessLevel_t.Engineer)
            {
                groupBoxFirmwareFan.Hide();
                groupBoxFirmwareMotorConfig.Hide();
                groupBoxFirmwareUser.Hide();
                groupBoxFirmwareHMI.Hide();
                groupBoxFirmwareGrid.Hide();
            }
        }

        /// <summary>
        /// To be called each time contens of the firmware tap changes
        /// Updates filename labels to show valid or invalid and
        /// updates drive version label
        /// </summary>
        /// <param name="sender">The sende of the function call</param>
        /// <param name="e">The events</param>
        private void tabPageFirmwareUpdate(object sender, EventArgs e)
        {
            //AOC
            LANNERIO.DV.Common.SoftwareStruct swAOC;
            // Each firmware file box is parsed with SoftwareStruct.TryParse. The version is shown
            // only if parsing succeeds, the MCU matches the row and the product number is allowed
            // for it; otherwise the box shows Invalid. AOC and MOC accept EVO, DVI, GRID_GHREEN
            // and GRID_FUJI.
            if (LANNERIO.DV.Common.SoftwareStruct.TryParse(textBoxFirmwareAOCFile.Text, out swAOC) &&
                swAOC.MCU == LANNERIO.DV.Common.MCU.AOC)
            {
                if (swAOC.ProductNumber == LANNERIO.DV.Common.ProductNumbers.EVO ||
                    swAOC.ProductNumber == LANNERIO.DV.Common.ProductNumbers.DVI ||
                    swAOC.ProductNumber == LANNERIO.DV.Common.ProductNumbers.GRID_GHREEN ||
                    swAOC.ProductNumber == LANNERIO.DV.Common.ProductNumbers.GRID_FUJI)
                {
                    textBoxFirmwareAOCFileVersion.Text = swAOC.Version.ToString();
                }
                else
                {
                    textBoxFirmwareAOCFileVersion.Text = "Invalid";
                }
            }
            else
            {
                textBoxFirmwareAOCFileVersion.Text = "Invalid";
            }
            // The drive column always comes from inputRegister, whatever the file check found, so
            // both versions appear side by side.
            textBoxFirmwareAOCDriveVersion.Text = inputRegister.AOC_SW_Version.ToString();

            //MOC
            LANNERIO.DV.Common.SoftwareStruct swMOC;
            if (LANNERIO.DV.Common.SoftwareStruct.TryParse(textBoxFirmwareMOCFile.Text, out swMOC) &&
                swMOC.MCU == LANNERIO.DV.Common.MCU.MOC)
            {
                if (swMOC.ProductNumber == LANNERIO.DV.Common.ProductNumbers.EVO ||
                    swMOC.ProductNumber == LANNERIO.DV.Common.ProductNumbers.DVI ||
                    swMOC.ProductNumber == LANNERIO.DV.Common.ProductNumbers.GRID_GHREEN ||
                    swMOC.ProductNumber == LANNERIO.DV.Common.ProductNumbers.GRID_FUJI)
                {
                    textBoxFirmwareMOCFileVersion.Text = swMOC.Version.ToString();
                }
                else
                {
                    textBoxFirmwareMOCFileVersion.Text = "Invalid";
                }
            }
            else
            {
                textBoxFirmwareMOCFileVersion.Text = "Invalid";
            }
            textBoxFirmwareMOCDriveVersion.Text = inputRegister.MOC_SW_Version.ToString();

            //GOC
            LANNERIO.DV.Common.SoftwareStruct swGOC;
            // GOC files are accepted only for GRID_FUJI.
            if (LANNERIO.DV.Common.SoftwareStruct.TryParse(textBoxFirmwareGOCFile.Text, out swGOC) &&
                swGOC.MCU == LANNERIO.DV.Common.MCU.GOC && swGOC.ProductNumber == LANNERIO.DV.Common.ProductNumbers.GRID_FUJI)
            {
                textBoxFirmwareGOCFileVersion.Text = swGOC.Version.ToString();
            }
            else
            {
                textBoxFirmwareGOCFileVersion.Text = "Invalid";
            }
            // The drive's GOC version is shown only when inputRegister.Version, cast to ushort, is
            // at least 250. Example: 249 shows Invalid, while 250 shows GOC_SW_Version.
            if ((ushort)inputRegister.Version >= 250)
            {
                textBoxFirmwareGOCDriveVersion.Text = inputRegister.GOC_SW_Version.ToString();
            }
            else
            {
                textBoxFirmwareGOCDriveVersion.Text = "Invalid";
            }

            //HMI
            LANNERIO.DV.Common.SoftwareStruct swHMI;
            // HMI files must name the HMI MCU and the EVO_HMI product.
            if (LANNERIO.DV.Common.SoftwareStruct.TryParse(textBoxFirmwareHMIFile.Text, out swHMI) &&
                swHMI.MCU == LANNERIO.DV.Common.MCU.HMI && swHMI.ProductNumber == LANNERIO.DV.Common.ProductNumbers.EVO_HMI)
            {
                textBoxFirmwareHMIFileVersion.Text = swHMI.Version.ToString();
            }
            else
            {
                textBoxFirmwareHMIFileVersion.Text = "Invalid";
            }
            textBoxFirmwareHMIDriveVersion.Text = inputRegister.HMISoftwareVersion.ToString();
            //Config
            LANNERIO.DV.Common.ConfigStruct confStructCC;
            // Config files are checked with ConfigStruct.TryParse and must carry the config type
            // of their row. The file side uses the instance ToStringVariantVersion, and the drive
            // side builds the same kind of text from inputRegister's variant RAW value and
            // version.
            if (LANNERIO.DV.Common.ConfigStruct.TryParse(textBoxFirmwareControllerFile.Text, out confStructCC) &&
                confStructCC.ConfigType == LANNERIO.DV.Common.ConfigType_t.ControllerConfig)
            {
                textBoxFirmwareCCFFileVersion.Text = confStructCC.ToStringVariantVersion();
            }
            else
            {
                textBoxFirmwareCCFFileVersion.Text = "Invalid";
            }
            textBoxFirmwareCCFDriveVersion.Text = LANNERIO.DV.Common.ConfigStruct.ToStringVariantVersion(inputRegister.ControllerConfigVariant.RAW, inputRegister.ControllerConfigVersion, LANNERIO.DV.Common.ConfigType_t.ControllerConfig);
            LANNERIO.DV.Common.ConfigStruct confStructM;

            if (LANNERIO.DV.Common.ConfigStruct.TryParse(textBoxFirmwareMotorFile.Text, out confStructM) &&
                confStructM.ConfigType == LANNERIO.DV.Common.ConfigType_t.MotorConfig)
            {
                textBoxFirmwareMCFFileVersion.Text = confStructM.ToStringVariantVersion();
            }
            else
            {
                textBoxFirmwareMCFFileVersion.Text = "Invalid";
            }
            textBoxFirmwareMCFDriveVersion.Text = LANNERIO.DV.Common.ConfigStruct.ToStringVariantVersion(inputRegister.MotorConfigVariant.RAW, inputRegister.MotorConfigVersion, LANNERIO.DV.Common.ConfigType_t.MotorConfig);

            LANNERIO.DV.Common.ConfigStruct confStructF;
            if (LANNERIO.DV.Common.ConfigStruct.TryParse(textBoxFirmwareFanFile.Text, out confStructF) &&
                confStructF.ConfigType == LANNERIO.DV.Common.ConfigType_t.FanConfig)
            {
                textBoxFirmwareFCFFileVersion.Text = confStructF.ToStringVariantVersion();
            }
            else
            {
                textBoxFirmwareFCFFileVersion.Text = "Invalid";
            }
            textBoxFirmwareFCFDriveVersion.Text = LANNERIO.DV.Common.ConfigStruct.ToStringVariantVersion(inputRegister.FanConfigVariant.RAW, inputRegister.FanConfigVersion, LANNERIO.DV.Common.ConfigType_t.FanConfig);

            LANNERIO.DV.Common.ConfigStruct confStructGrid;
            if (LANNERIO.DV.Common.ConfigStruct.TryParse(textBoxFirmwareGridFile.Text, out confStructGrid) &&
                confStructGrid.ConfigType == LANNERIO.DV.Common.ConfigType_t.GridConfig)
            {
                textBoxFirmwareGCFFileVersion.Text = confStructGrid.ToStringVariantVersion();
            }
            else
            {
                textBoxFirmwareGCFFileVersion.Text = "Invalid";
            }
            textBoxFirmwareGCFDriveVersion.Text = LANNERIO.DV.Common.ConfigStruct.ToStringVariantVersion(inputRegister.GridConfigVariant.RAW, inputRegister.GridConfigVersion, LANNERIO.DV.Common.ConfigType_t.GridConfig);

            LANNERIO.DV.Common.ConfigStruct confStructU;
            if (LANNERIO.DV.Common.ConfigStruct.TryParse(textBoxFirmwareUserFile.Text, out confStructU) &&
                confStructU.ConfigType == LANNERIO.DV.Common.ConfigType_t.UserConfig)
            {
                textBoxFirmwareUSFFileVersion.Text = confStructU.ToStringVariantVersion();
            }
            else
            {
                textBoxFirmwareUSFFileVersion.Text = "Invalid";
            }
            textBoxFirmwareUSFDriveVersion.Text = LANNERIO.DV.Common.ConfigStruct.ToStringVariantVersion(inputRegister.UserConfigVariant.RAW, inputRegister.UserConfigVersion, LANNERIO.DV.Common.ConfigType_t.UserConfig);
        }
        #endregion

        #region LogData Tap
        private void LogApplyAccessLevel()
        {
            // The log clear buttons stay visible only for OJINTERN, Engineer_Plus and Production.
            if (AccessLevel != AccessLevel_t.OJINTERN && AccessLevel != AccessLevel_t.Engineer_Plus && AccessLevel != AccessLevel_t.Production)
            {
                buttonLogClear.Hide();
                buttonEveVibClearLog.Hide();
                buttonExtAlarmClearLog.Hide();
            }
            // The total power consumption clear uses its own set of levels, so Production can
            // clear logs but not this value, and Engineer can clear this value but not the logs.
            if (AccessLevel != AccessLevel_t.OJINTERN && AccessLevel != AccessLevel_t.Engineer_Plus && AccessLevel != AccessLevel_t.Engineer)
            {
                buttonLogClearTotalPowerConsumption.Hide();
            }
        }
        #endregion

        #region Log functions
        private void tabPageLogInit()
        {
            // Extended logs start disabled, with their warning labels shown; the file open
            // handlers below enable them through DisableExtendedLogs(false).
            DisableExtendedLogs();
            //Color Phase Letters
            richTextBoxPhaseUVW.ReadOnly = true;
            richTextBoxPhaseUVW.SelectionAlignment = HorizontalAlignment.Center;
            richTextBoxPhaseUVW.SelectionIndent = 0;

            // Select picks characters by offset into the box's current text, so the offsets 21, 24
            // and 30 here, and 22, 26 and 33 below, only hit the intended characters while that
            // text stays the same. Each pick is colored and given a new bold Font built from a box
            // font.
            richTextBoxPhaseUVW.Select(21, 1);
            richTextBoxPhaseUVW.SelectionColor = Color.Red;
            richTextBoxPhaseUVW.SelectionFont = new Font(richTextBoxPhaseUVW.Font, FontStyle.Bold);

            richTextBoxPhaseUVW.Select(24, 1);
            richTextBoxPhaseUVW.SelectionColor = Color.Blue;
            richTextBoxPhaseUVW.SelectionFont = new Font(richTextBoxPhaseUVW.Font, FontStyle.Bold);

            richTextBoxPhaseUVW.Select(30, 1);
            richTextBoxPhaseUVW.SelectionColor = Color.Green;
            richTextBoxPhaseUVW.SelectionFont = new Font(richTextBoxPhaseUVW.Font, FontStyle.Bold);

            richTextBoxL1L2L3.ReadOnly = true;
            richTextBoxL1L2L3.SelectionAlignment = HorizontalAlignment.Center;
            richTextBoxL1L2L3.SelectionIndent = 0;

            // The L1L2L3 picks are two characters long and take their bold font from
            // richTextBoxPhaseUVW's font.
            richTextBoxL1L2L3.Select(22, 2);
            richTextBoxL1L2L3.SelectionColor = Color.Red;
            richTextBoxL1L2L3.SelectionFont = new Font(richTextBoxPhaseUVW.Font, FontStyle.Bold);

            richTextBoxL1L2L3.Select(26, 2);
            richTextBoxL1L2L3.SelectionColor = Color.Blue;
            richTextBoxL1L2L3.SelectionFont = new Font(richTextBoxPhaseUVW.Font, FontStyle.Bold);

            richTextBoxL1L2L3.Select(33, 2);
            richTextBoxL1L2L3.SelectionColor = Color.Green;
            richTextBoxL1L2L3.SelectionFont = new Font(richTextBoxPhaseUVW.Font, FontStyle.Bold);

            //Color DC link A
            richTextBoxDCLinkA.ReadOnly = true;
            // The DC link boxes are only made read-only and centered; none of their characters are
            // colored.
            richTextBoxDCLinkA.SelectionAlignment = HorizontalAlignment.Center;
            richTextBoxDCLinkA.SelectionIndent = 0;
            //Color DC link U
            richTextBoxDCLinkU.ReadOnly = true;
            richTextBoxDCLinkU.SelectionAlignment = HorizontalAlignment.Center;
            richTextBoxDCLinkU.SelectionIndent = 0;
        }

        /// <summary>
        /// One flag drives both states. disable=true, the default, disables the event, vibration
        /// and extended alarm controls and shows the two load warnings; false does the reverse.
        /// </summary>
        private void DisableExtendedLogs(bool disable = true)
        {
            //Event log
            tableLayoutPanelEventLog.Enabled = !disable;
            buttonEventLogSave.Enabled = !disable;
            buttonEveVibClearLog.Enabled = !disable;
            buttonGetEventLog.Enabled = !disable;
            labelEveVibLoadWarning.Visible = disable;
            //Ext alarm
            buttonExtAlarmClearLog.Enabled = !disable;
            buttonExtAlarmSave.Enabled = !disable;
            tableLayoutPanel28.Enabled = !disable;
            buttonGetExtAlarm.Enabled = !disable;
            labelExtAlarmLoadWarning.Visible = disable;
        }
        #endregion

        #region LogData Open and save Click event handlers
        /// <summary>
        /// This is the eventhandler for buttonLogOpen mouse click event
        /// It will open a file and read values into the dataset and update
        /// the datatap in the program.
        /// The file is read in binary mode (max file size is 512 byte)
        /// </summary>
        /// <param name="sender">The sender of this function</param>
        /// <param name="e">The passed arguments</param>
        private void ButtonLogOpenClick(object sender, EventArgs e)
        {
            // The buffer is always 512 bytes, so a shorter file fills only its start and leaves
            // the rest zero, and LogData receives the whole array.
            byte[] fileData = new byte[512];
            FileStream input;
            // RestoreDirectory puts the working directory back after the dialog closes.
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.RestoreDirectory = true;
            openFileDialog.Filter = fileDialogFilterControllerLog;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    using (input = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Files over 512 bytes are refused with a message, and nothing is loaded.
                        if (input.Length > 512)
                        {
                            MessageBox.Show("Max log file size is 512 byte");
                        }
                        else
                        {
                            input.Read(fileData, 0, (int)input.Length);
                            logData = new LANNERIO.MCV.LogData(fileData, 0f, 0, LANNERIO.DV.Common.Version_t.Default);
                            // The log tab is redrawn from the new logData right after it is built.
                            tabPageLogUpdate();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Expected file and argument errors become a message box.
                    // ArgumentNullException and ArgumentOutOfRangeException derive from
                    // ArgumentException, and the two not-found exceptions derive from IOException,
                    // so the test amounts to ArgumentException, NotSupportedException and
                    // IOException. Anything else, such as UnauthorizedAccessException, is rethrown
                    // with throw; so its stack trace is kept.
                    if (ex is ArgumentException || ex is ArgumentNullException || ex is ArgumentOutOfRangeException || ex is NotSupportedException ||
                        ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is IOException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        private void ButtonEventAndVibrLogOpenClick(object sender, EventArgs e)
        {
            // 277 is the largest file accepted: with the hex filter, 3 skipped bytes plus 179 text
            // bytes for the event part and 95 for the vibration part (3 + 179 + 95). 92 is the
            // smallest: the 60 event bytes plus the 32 vibration bytes of the binary format.
            byte[] fileData = new byte[277];
            FileStream input;
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.RestoreDirectory = true;
            openFileDialog.Filter = "Event & Vibration Log File *.vlf|*.vlf|HEX values *.bin|*.bin";

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    using (input = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (input.Length > 277)
                        {
                            MessageBox.Show("Max log file size is 277 byte");
                        }
                        else if (input.Length < 92)
                        {
                            MessageBox.Show("Min log file size is 92 byte");
                        }
                        else if (openFileDialog.FilterIndex == 1)
                        {
                            // FilterIndex is one-based, so 1 is the .vlf entry. The binary file is
                            // read into a fresh 92-byte buffer and split at byte 60: the first 60
                            // bytes go to LogDataEvent and the next 32 to LogDataVibration.
                            fileData = new byte[92];
                            input.Read(fileData, 0, (int)input.Length);
                            logDataEvent = new LANNERIO.MCV.LogDataEvent(fileData.Skip(0).Take(60).ToArray());
                            logDataVibration = new LANNERIO.MCV.LogDataVibration(fileData.Skip(60).Take(32).ToArray());
                            DisableExtendedLogs(false);
                            tabPageEventLogUpdate();
                            tabPageVibrationLogUpdate();
                        }
                        else if (openFileDialog.FilterIndex == 2)
                        {
                            // With the .bin entry, the file holds hex text. The event part is
                            // bytes 3 to 181 (179 bytes), which fits 60 bytes written as two
                            // digits each with single spaces between them (120 + 59).
                            input.Read(fileData, 0, (int)input.Length);
                            byte[] hexText = fileData.Skip(3).Take(179).ToArray();
                            // Spaces (0x20) are dropped, then each even-indexed character is
                            // paired with the one after it and parsed as base 16. Example: "0A 1F"
                            // becomes "0A1F", and the pairs "0A" and "1F" give 10 and 31. The
                            // Select index counts kept characters, so i*2+1 points at the second
                            // digit of the i-th pair.
                            hexText = hexText.Where(x => x != 0x20).ToArray();
                            byte[] logBytes = hexText.Where((x, i) => i % 2 == 0).Select((x, i) => Convert.ToByte(new string(new char[] { (char)x, (char)hexText[(i * 2) + 1] }), 16)).ToArray();
                            logDataEvent = new LANNERIO.MCV.LogDataEvent(logBytes);

                            // The vibration part starts at byte 182 and is 95 bytes long, which
                            // fits 32 bytes as spaced hex pairs (64 + 31).
                            hexText = fileData.Skip(182).Take(95).ToArray();
                            hexText = hexText.Where(x => x != 0x20).ToArray();
                            logBytes = hexText.Where((x, i) => i % 2 == 0).Select((x, i) => Convert.ToByte(new string(new char[] { (char)x, (char)hexText[(i * 2) + 1] }), 16)).ToArray();
                            logDataVibration = new LANNERIO.MCV.LogDataVibration(logBytes);
                            // After either format, the extended log controls are enabled and both
                            // tab pages redrawn.
                            DisableExtendedLogs(false);
                            tabPageEventLogUpdate();
                            tabPageVibrationLogUpdate();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex is ArgumentException || ex is ArgumentNullException || ex is ArgumentOutOfRangeException || ex is NotSupportedException ||
                        ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is IOException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        private void ButtonExtAlarmLogOpenClick(object sender, EventArgs e)
        {
            // 21314 is the largest file accepted: 3 skipped bytes plus 7104 bytes written as
            // spaced hex pairs (7104 * 2 + 7103 = 21311). Files below 7104 bytes are refused for
            // either filter.
            byte[] fileData = new byte[21314];
            FileStream input;
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.RestoreDirectory = true;
            openFileDialog.Filter = "Extended alarm Log File *.xlf|*.xlf|HEX values *.bin|*.bin";

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    using (input = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (input.Length > 21314)
                        {
                            MessageBox.Show("Max log file size is 21314 byte");
                        }
                        else if (input.Length < 7104)
                        {
                            MessageBox.Show("Min log file size is 7104 byte");
                        }
                        else if (openFileDialog.FilterIndex == 1)
                        {
                            // Binary files go into a 7116-byte buffer, so a file between 7104 and
                            // 7116 bytes leaves the tail zero, and LogDataExtAlarm receives the
                            // full 7116-byte array.
                            fileData = new byte[7116];
                            input.Read(fileData, 0, (int)input.Length);
                            logDataExtAlarm = new LANNERIO.MCV.LogDataExtAlarm(fileData);
                            DisableExtendedLogs(false);
                            tabPageExtAlarmUpdate();
                        }
                        else if (openFileDialog.FilterIndex == 2)
                        {
                            input.Read(fileData, 0, (int)input.Length);
                            // Unlike the event log, the hex text is first cut to the length
                            // actually in the file, then the first 3 bytes are skipped and spaces
                            // removed. The number of decoded bytes therefore follows the file
                            // size, and the text must leave an even number of hex digits for the
                            // pairing below.
                            byte[] hexText = fileData.Take((int)input.Length).Skip(3).Where(x => x != 0x20).ToArray();
                            byte[] logBytes = hexText.Where((x, i) => i % 2 == 0).Select((x, i) => Convert.ToByte(new string(new char[] { (char)x, (char)hexText[(i * 2) + 1] }), 16)).ToArray();
                            logDataExtAlarm = new LANNERIO.MCV.LogDataExtAlarm(logBytes);
                            DisableExtendedLogs(false);
                            // The extended alarm tab is redrawn from the new logDataExtAlarm once
                            // the controls are enabled.
                            tabPageExtAlarmUpdate();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex is ArgumentException || ex is ArgumentNullException || ex is ArgumentOutOfRangeException || ex is NotSupportedException ||
                        ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is IOException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
        #endregion
    }
}
#pragma warning restore CA1416 //Must be used since we do now pure Windows UI and is not cross platform
