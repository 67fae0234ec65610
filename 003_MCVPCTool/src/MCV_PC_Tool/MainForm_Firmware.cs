/*
 * Covers the file picking and firmware programming helpers of the main form. One shared click
 * handler chooses a file filter based on which button was clicked, shows an open dialog through
 * OpenOpenDialog, and stores the chosen paths in text boxes; for production buttons it also stores
 * them in productionConfig. The Valid* methods parse a firmware or config file and accept it only
 * for the expected MCU and product; above the internal access level the hardware check is skipped.
 * Version reads start on a background worker once the other workers are idle. The firmware lock
 * helpers may clear the lock before an MCU is programmed and restore it afterwards.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using LANNERIO.MCV;
using LANNERIO.DV.Common;
using log4net;

namespace MCV_PC_Tool
{
    public partial class MainForm:Form
	{
        #region Dialog box helper functions
        /// <summary>
        /// Bit flags for the ShowOpenDialog overload; FileMustExist adds a File.Exists check on the
        /// returned name after the dialog closes.
        /// </summary>
        [Flags]
        private enum FileDialogSettings
        {
            None = 0,
            FileMustExist = 1,
        }

        /// <summary>
        /// Controller version thresholds; Controller_2_19 is compared with inputRegister.Version in
        /// AllowFirmwareUpdateEvenIfFirmwareIsLocked to decide whether the lock may be read and
        /// cleared.
        /// </summary>
        private static class ControllerVersion
        {
            public static readonly Version_t Controller_2_19 = 219;
        }

        /// <summary>
        /// Check if "filter" is correct, otherwise files with any file type will be loaded.
        /// </summary>
        /// <param name="filter">E.g.:"All files (*.*)|*.*|S-Record File *.s;*.srec|*.s;*.srec"</param>
        /// <param name="preSelectedFile">E.g.:"C:\\config.bin"</param>
        /// <param name="filenames">Array with path to the file</param>
        private bool OpenOpenDialog(string filter, string preSelectedFile, out string[] filenames, int preSelectedFilterIndex = 0)
        {
            // Multi-select wrapper: passes multiSelect = true, so filenames may hold several
            // paths.
            return OpenOpenDialog(filter, preSelectedFile, true, out filenames, preSelectedFilterIndex);
        }

        /// <summary>
        /// Single-file wrapper: on cancel, filename stays "" and the method returns false.
        /// </summary>
        private bool ShowOpenDialog(string filter, string preSelectedFile, out string filename, int preSelectedFilterIndex = 0)
        {
            filename = "";
            string[] filenames;
            var ret = OpenOpenDialog(filter, preSelectedFile, false, out filenames, preSelectedFilterIndex);
            if (ret)
            {
                // After OK, FileNames holds at least one path, so index 0 is the selected file.
                filename = filenames[0];
            }
            return ret;
        }

        private bool ShowOpenDialog(string filter, string preSelectedFile, out string filename, FileDialogSettings settings)
        {
            // Short-circuits: if the dialog is cancelled, it returns false without touching the
            // file system; otherwise the File.Exists check runs only when FileMustExist is set.
            // The filter index is not forwarded, so the default 0 is used.
            return ShowOpenDialog(filter, preSelectedFile, out filename) && (!settings.HasFlag(FileDialogSettings.FileMustExist) || File.Exists(filename));
        }

        /// <summary>
        /// Builds, configures and shows a modal OpenFileDialog; it returns true only when the user
        /// confirms with OK.
        /// </summary>
        private bool OpenOpenDialog(string filter, string preSelectedFile, bool multiSelect, out string[] filename, int preSelectedFilterIndex = 0)
        {
            bool returnValue = false;

            OpenFileDialog openFileDialog = new OpenFileDialog();

            // The one-element placeholder keeps the out array assigned on cancel, so callers that
            // read filename[0] get "" instead of an index error.
            filename = new string[] { "" };

            // With these settings the dialog itself refuses names of files or folders that do not
            // exist.
            openFileDialog.CheckFileExists = true;
            openFileDialog.CheckPathExists = true;
            // RestoreDirectory puts the process's current directory back after the dialog closes,
            // so relative paths elsewhere are not affected by browsing.
            openFileDialog.RestoreDirectory = true;
            openFileDialog.Multiselect = multiSelect;
            openFileDialog.Filter = filter;
            openFileDialog.FilterIndex = preSelectedFilterIndex;

            try
            {
                // preSelectedFile is read in three ways. An existing file sets both folder and
                // name, e.g. an existing "C:\\config.bin" gives InitialDirectory "C:\\" and
                // FileName "config.bin". An existing directory only sets the start folder.
                // Anything else pre-fills just the name part. The callers in this file pass "",
                // which ends in the last branch with an empty name.
                if (File.Exists(preSelectedFile))
                {
                    openFileDialog.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(preSelectedFile));
                    openFileDialog.FileName = Path.GetFileName(preSelectedFile);
                }
                else if (Directory.Exists(preSelectedFile))
                {
                    openFileDialog.InitialDirectory = Path.GetFullPath(preSelectedFile);
                }
                else
                {
                    openFileDialog.FileName = Path.GetFileName(preSelectedFile);
                }
            }
            catch (Exception ex)
            {
                // Path errors (bad characters, unsupported format, too long, no permission) only
                // clear the start folder, so the dialog still opens; any other exception is
                // rethrown.
                if ((ex is ArgumentException) ||
                    (ex is System.Security.SecurityException) ||
                    (ex is ArgumentNullException) ||
                    (ex is NotSupportedException) ||
                    (ex is PathTooLongException))
                {
                    openFileDialog.InitialDirectory = "";
                }
                else
                {
                    throw;
                }
            }

            // Only OK replaces the placeholder; Cancel or closing the dialog leaves returnValue
            // false.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                returnValue = true;
                filename = openFileDialog.FileNames;
            }

            return returnValue;
        }
        #endregion

        #region Programming helper functions
        /// <summary>
        /// Accepts an AOC image when SoftwareStruct.TryParse succeeds and either the internal
        /// access bypass applies or the product is EVO, GRID_GHREEN or GRID_FUJI and
        /// IsValidSoftware accepts it for the AOC boot version read from the attached hardware.
        /// </summary>
        private bool ValidAOCFirmware(string fileName, MCV mcv)
        {
            bool returnValue = false;

            if (SoftwareStruct.TryParse(fileName, out SoftwareStruct softwareStruct))
            {
                // The bypass is checked before the product list, so at internal level any product
                // number passes as long as the MCU is AOC.
                if ((AccessLevel >= MainForm.AccessLevel_t.OJINTERN) && (softwareStruct.MCU == MCU.AOC))
                {
                    /// In case of the Internal access level firmware can be programmed without HW check
                    return true;
                }

                if (softwareStruct.MCU == MCU.AOC)
                {
                    if ((softwareStruct.ProductNumber == ProductNumbers.EVO) ||
                        (softwareStruct.ProductNumber == ProductNumbers.GRID_GHREEN) ||
                        (softwareStruct.ProductNumber == ProductNumbers.GRID_FUJI))
                    {
                        /// We check that attached HW is the same as the one that the new firmware is build for
                        /// in case of AOC, Grid HW is one and more routines are compatible
                        if (SoftwareStruct.IsValidSoftware(softwareStruct.ProductNumber, softwareStruct.MCU,
                                inputRegister.AOC_BootVersion, softwareStruct.Variant))
                        {
                            return true;
                        }
                    }
                }
            }

            // returnValue is never set to true, so this covers parse failure, wrong MCU, unlisted
            // product and a rejected boot version.
            return returnValue;
        }

        /// <summary>
        /// Same rules as ValidAOCFirmware but for the MOC, checked against
        /// inputRegister.MOC_BootVersion; the bypass is also written to the log.
        /// </summary>
        private bool ValidMOCFirmware(string fileName)
        {
            bool returnValue = false;

            if (SoftwareStruct.TryParse(fileName, out SoftwareStruct softwareStruct))
            {
                if ((AccessLevel >= MainForm.AccessLevel_t.OJINTERN) && (softwareStruct.MCU == MCU.MOC))
                {
                    /// In case of the Internal access level firmware can be programmed without HW check
                    log.Info("ValidMOCFirmware: Internal access detected, so hardware check will not be done!!");
                    return true;
                }

                if (softwareStruct.MCU == MCU.MOC)
                {
                    if ((softwareStruct.ProductNumber == ProductNumbers.EVO) ||
                        (softwareStruct.ProductNumber == ProductNumbers.GRID_GHREEN) ||
                        (softwareStruct.ProductNumber == ProductNumbers.GRID_FUJI))
                    {
                        /// We check that attached HW is the same as the one that the new firmware is build for
                        /// in case of MOC, Grid HW is one and more routines are compatible
                        if (SoftwareStruct.IsValidSoftware(softwareStruct.ProductNumber, softwareStruct.MCU,
                            inputRegister.MOC_BootVersion, softwareStruct.Variant))
                        {
                            return true;
                        }
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// GOC firmware validation: the file has to be a valid firmware file for the GOC of a Grid product.
        /// </summary>
        /// <remarks> 
        /// With Internal access level the product check is skipped.
        /// </remarks>
        private bool ValidGOCFirmware(string fileName)
        {
            bool returnValue = false;

            //Check if soft can be parsed
            if (SoftwareStruct.TryParse(fileName, out SoftwareStruct softwareStruct))
            {
                //Special treatment in case of the access level internal
                if ((AccessLevel >= MainForm.AccessLevel_t.OJINTERN) && (softwareStruct.MCU == MCU.GOC))
                {
                    // In case of the Internal access level firmware can be programmed without HW check
                    log.Info("ValidGOCFirmware: Internal access detected, so hardware check will not be done!!");
                    return true;
                }

                //Only Grid can be updated since HW has no capability 
                if ((softwareStruct.ProductNumber == ProductNumbers.GRID_FUJI) && (softwareStruct.MCU == MCU.GOC))
                {
                    // No boot version check here: an image for the GOC of GRID_FUJI is enough.
                    returnValue = true;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Only the product number is checked: the MCU is not compared and there is no access level
        /// bypass, so any parsable EVO_HMI image is accepted.
        /// </summary>
        private bool ValidHMIFirmware(string fileName)
        {
            bool returnValue = false;

            if (SoftwareStruct.TryParse(fileName, out SoftwareStruct softwareStruct))
            {
                /// As of now we do not do any processing checks, if it is valid file
                /// we program it to HMI
                if (softwareStruct.ProductNumber == ProductNumbers.EVO_HMI)
                {
                    return true;
                }
            }

            return returnValue; // In all other cases invalid
        }

        /// <summary>
        /// Production/Development, validate if this can be done before downloading it to product 
        /// </summary>
        private bool ValidConfig(string fileName, ConfigType_t type)
        {
            // All three conditions must hold; a file that does not parse, or whose ConfigType
            // differs from the requested type, is rejected.
            if (ConfigStruct.TryParse(fileName, out ConfigStruct configStruct))
            {
                /// Config type, variant and version have to match.
                if ((configStruct.ConfigType == type) && (configStruct.VariantMatchesData()) && (configStruct.VersionMatchesData()))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion Programming helper functions

        #region button and menu event handler
        /// <summary>
        /// Shared handler for every select button of the Production and Firmware pages; sender
        /// decides both the filter and where the result is stored.
        /// </summary>
        private void buttonOpenSelectClick(object sender, EventArgs e)
		{
            String filter = "";
			string[] fileNames = new string[] { "" };
            // Only the production motor and fan buttons allow several files. The firmware motor,
            // fan and grid buttons also format their result with StringArrayToString, but they get
            // a single file.
            bool multiSelect = (buttonProductionWriteMotorConfigSelect.Equals(sender) || buttonProductionWriteFanConfigSelect.Equals(sender));

            if (buttonProductionWriteAOC_SW_Select.Equals(sender) ||
                buttonProductionWriteMOC_SW_Select.Equals(sender) ||
                buttonProductionWriteGOC_SW_Select.Equals(sender) ||
                buttonFirmwareAOCSelectFile.Equals(sender) ||
                buttonFirmwareMOCSelectFile.Equals(sender) ||
                buttonFirmwareGOCSelectFile.Equals(sender) ||
                buttonFirmwareHMISelectFile.Equals(sender))
            {
                // If sender matches no branch, filter stays "" and the dialog shows no filter.
                filter = fileDialogFilterSRecord;
            }
            else if (buttonProductionWriteControllerConfigSelect.Equals(sender) ||
                     buttonFirmwareControllerSelectFile.Equals(sender))
            {
                // Filter strings are pairs of description|pattern; here the second entry accepts
                // legacy .bin files.
                filter = "Controller Config file *.ccf|*.ccf|Legacy Controller Config File *.bin|*.bin";
            }
            else if (buttonProductionWriteMotorConfigSelect.Equals(sender) ||
                     buttonFirmwareMotorSelectFile.Equals(sender))
            {
                filter = fileDialogFilterMotorConfig;
            }
            else if (buttonProductionWriteFanConfigSelect.Equals(sender) ||
                     buttonFirmwareFanSelectFile.Equals(sender))
            {
                filter = fileDialogFilterFanConfig;
            }
            else if (buttonProductionWriteGridConfigSelect.Equals(sender) ||
                     buttonFirmwareGridSelectFile.Equals(sender)) 
            {
                filter = fileDialogFilterGridConfig;
            }
            else if (buttonProductionWriteUserConfigSelect.Equals(sender) ||
                     buttonFirmwareUserSelectFile.Equals(sender))
            {
                filter = "User Data File *.udf|*.udf|Legacy User Data File *.bin|*.bin";
            }
            
            // An empty preselection opens the dialog without a preset folder or name.
            if (OpenOpenDialog(filter, "", multiSelect, out fileNames))
            {
                // Production buttons write both the text box and productionConfig; firmware
                // buttons below write only the text box, which the programming code reads later.
                if (buttonProductionWriteAOC_SW_Select.Equals(sender))
				{
					textBoxProductionAOC_SW_File.Text = fileNames[0];
					productionConfig.AOC_ProgrammFile = fileNames[0];
				}
				else if (buttonProductionWriteMOC_SW_Select.Equals(sender))
				{
					textBoxProductionMOC_SW_File.Text = fileNames[0];
					productionConfig.MOC_ProgrammFile = fileNames[0];
				}
				else if (buttonProductionWriteGOC_SW_Select.Equals(sender))
				{
					textBoxProductionGOC_SW_File.Text = fileNames[0];
					productionConfig.GOC_ProgrammFile = fileNames[0];
				}
				else if (buttonProductionWriteControllerConfigSelect.Equals(sender))
				{
					textBoxProductionControllerConfigFile.Text = fileNames[0];
					productionConfig.ControllerConfigFile = fileNames[0];
				}
				else if (buttonProductionWriteMotorConfigSelect.Equals(sender))
				{
					// The whole array is kept in productionConfig, while the text box gets the
					// joined display text.
					textBoxProductionMotorConfigFiles.Text = StringArrayToString(fileNames);
					productionConfig.MotorConfigFiles = fileNames;
				}
				else if (buttonProductionWriteFanConfigSelect.Equals(sender))
				{
					textBoxProductionFanConfigFiles.Text = StringArrayToString(fileNames);
					productionConfig.FanConfigFiles = fileNames;
				}
				else if (buttonProductionWriteGridConfigSelect.Equals(sender))
				{
					textBoxProductionGridConfigFiles.Text = fileNames[0];
					productionConfig.GridConfigFile = fileNames[0];
				}
                else if (buttonProductionWriteUserConfigSelect.Equals(sender))
                {
                    textBoxProductionUserConfigFile.Text = fileNames[0];
                    productionConfig.UserConfigFile = fileNames[0];
                }
				else if (buttonFirmwareAOCSelectFile.Equals(sender))
				{
					textBoxFirmwareAOCFile.Text = fileNames[0];
					// Setting SelectionStart near the end scrolls the box to the tail of a long
					// path; after OK the text is non-empty, so Length - 1 is at least 0.
					textBoxFirmwareAOCFile.SelectionStart = textBoxFirmwareAOCFile.Text.Length - 1;;
				}
				else if (buttonFirmwareMOCSelectFile.Equals(sender))
				{
					textBoxFirmwareMOCFile.Text = fileNames[0];
					textBoxFirmwareMOCFile.SelectionStart = textBoxFirmwareMOCFile.Text.Length - 1;
				}
                else if (buttonFirmwareGOCSelectFile.Equals(sender))
                {
                    textBoxFirmwareGOCFile.Text = fileNames[0];
                    textBoxFirmwareGOCFile.SelectionStart = textBoxFirmwareGOCFile.Text.Length - 1;
                }
                else if (buttonFirmwareHMISelectFile.Equals(sender))
                {
                    textBoxFirmwareHMIFile.Text = fileNames[0];
                    textBoxFirmwareHMIFile.SelectionStart = textBoxFirmwareHMIFile.Text.Length - 1;
                }
				else if (buttonFirmwareControllerSelectFile.Equals(sender))
				{
					textBoxFirmwareControllerFile.Text = fileNames[0];
					textBoxFirmwareControllerFile.SelectionStart = textBoxFirmwareControllerFile.Text.Length - 1;
				}
				else if (buttonFirmwareMotorSelectFile.Equals(sender))
				{
					textBoxFirmwareMotorFile.Text = StringArrayToString(fileNames);
					textBoxFirmwareMotorFile.SelectionStart = textBoxFirmwareMotorFile.Text.Length - 1;
				}
				else if (buttonFirmwareFanSelectFile.Equals(sender))
				{
					textBoxFirmwareFanFile.Text = StringArrayToString(fileNames);
					textBoxFirmwareFanFile.SelectionStart = textBoxFirmwareFanFile.Text.Length - 1;
				}
				else if (buttonFirmwareGridSelectFile.Equals(sender))
				{
					textBoxFirmwareGridFile.Text = StringArrayToString(fileNames);
					textBoxFirmwareGridFile.SelectionStart = textBoxFirmwareGridFile.Text.Length - 1;
				}
				else if (buttonFirmwareUserSelectFile.Equals(sender))
				{
					textBoxFirmwareUserFile.Text = fileNames[0];
					textBoxFirmwareUserFile.SelectionStart = textBoxFirmwareUserFile.Text.Length - 1;
				}
			}
		}
        
		/// <summary>
		/// Waits up to 1.5 s for all three workers to go idle, checking every 250 ms (about six
		/// rounds). It then starts the version read with sender as the worker argument. If a worker
		/// is still busy after the timeout, the request is dropped without notice.
		/// </summary>
		void ButtonStartBackgroundWorkerClick(object sender, EventArgs e)
        {
            DateTime timeout = DateTime.UtcNow.AddMilliseconds(1500);
            while ((backgroundWorkerGetVersion.IsBusy || backgroundWorkerOperate.IsBusy || backgroundWorkerProgram.IsBusy) &&
                (timeout.CompareTo(DateTime.UtcNow) > 0))
            {
                // BackgroundWorker completion is posted to the UI thread, so without pumping
                // messages here a finishing worker could not complete during the wait and IsBusy
                // would stay set.
                Application.DoEvents();
                Thread.Sleep(250);
            }
            if(!backgroundWorkerGetVersion.IsBusy && !backgroundWorkerOperate.IsBusy && !backgroundWorkerProgram.IsBusy)
            {
                backgroundWorkerGetVersion.RunWorkerAsync(sender);
            }
        }
		
		// Info, Configure, Firmware & Config: read when the tab is selected (Mono raises Enter again whenever a combo box list closes,
		// which would read over the user's edits, and when a button of the page is pressed, which swallows that button's click);
		// coming from Operate, when the operate worker has ended (it outlasts the 1.5 s the read waits for it)
		void ReadSelectedTab(object sender, EventArgs e)
		{
			var page = tabControlMain.SelectedTab;
			if (!backgroundWorkerOperate.IsBusy && (tabPageInfo.Equals(page) || tabPageConfigure.Equals(page) || tabPageFirmware_Config.Equals(page)))
			{
				// The tab page, not the original sender, becomes the worker argument, so the read
				// can tell which page to fill.
				ButtonStartBackgroundWorkerClick(page, e);
			}
		}

		void ButtonCancelClick(object sender, EventArgs e)
		{
			// Only the version-read worker is asked to stop; the operate and program workers are
			// not affected, and the request takes effect only where that worker checks
			// CancellationPending.
			backgroundWorkerGetVersion.CancelAsync();
		}
        #endregion button event handlers

        /// <summary>
        /// Returns the bool result of the lock read, not the lock state; the message box appears
        /// only when that result is true and the lock flag is set.
        /// </summary>
        private bool CheckFirmwareLockAndGiveErrorMessageBoxWhenItIsSet(MCV mcv)
        {
            bool firmwareLocked = false;

            bool err = mcv.ReadFirmwareLock_OpenClose(out firmwareLocked);
            if (err && firmwareLocked)
            {
                MessageBox.Show("Firmware is locked");
            }
            return err;
        }

        /// <summary>
        /// At internal access level on a controller at or above Controller_2_19, it reads and
        /// clears the lock, remembering whether it was set. It then programs the given MCU from the
        /// path in the Firmware page text box. If the lock was set before, it locks the firmware
        /// again.
        /// </summary>
        private bool AllowFirmwareUpdateEvenIfFirmwareIsLocked(MCV mcv, MCU mcu)
        {
            bool fwLocked = false;
            bool err = false;

            // Read and clear the firmware lock before the update.
            if ((AccessLevel >= MainForm.AccessLevel_t.OJINTERN) && (inputRegister.Version >= ControllerVersion.Controller_2_19))
            {
                err = mcv.ReadAndClearFirmwareLocked_OpenClose(out fwLocked);
            }

            switch (mcu)
            {
                case MCU.AOC:
                    // The read-and-clear result in err is overwritten here, so only programming
                    // and relocking decide the returned value.
                    err = mcv.ProgramAOC_OpenClose(textBoxFirmwareAOCFile.Text, -1);
                    break;
                case MCU.MOC:
                    err = mcv.ProgramMOC_OpenClose(textBoxFirmwareMOCFile.Text);
                    break;
                case MCU.GOC:
                    err = mcv.ProgramGOC_OpenClose(textBoxFirmwareGOCFile.Text);
                    break;
                // For any other MCU nothing is programmed and err keeps its earlier value: false,
                // or the read-and-clear result.
                default:
                    // This should never happen due to previous firmware validation routines
                    log.Debug("Got unhandled MCU type: " + mcu.ToString());
                    break;
            }

            // Lock the Firmware again when it was locked before firmware update.
            if (fwLocked)
            {
                // fwLocked stays false when the read-and-clear step was skipped, so relocking
                // happens only when this method cleared the lock; &= makes a failed relock turn
                // the result false.
                err &= mcv.LockTheFirmware_OpenClose();
            }
            return err;
        }


        // when Moc is in bootloader don't start with goc firmware update and gives a warning
        private bool CheckMOCInBootloaderAndGiveErrorMessageBoxIfTrue(MCV mcv)
        {
            // Returns the bootloader flag itself, not whether the check call succeeded. The
            // warning is shown only when the call returns true and reports the MOC in its
            // bootloader, and a true return should stop the GOC update.
            bool mocInBootloader = false;

            if (mcv.CheckIfMOCInBootloader_OpenClose(out mocInBootloader) && mocInBootloader)
            {
                MessageBox.Show("MOC is in Bootloader!\nFirst reprogram MOC, then GOC firmware.");
            }
            return mocInBootloader;
        }
	}
}
