/*
 * Runs the tool's main window. The constructor builds every tab page, works out the access level
 * from app settings or the registry, loads the serial-port settings into the Setup widgets, and
 * only then hides or locks widgets for that level. The Production tab copies its checkboxes, file
 * boxes and numbers into productionConfig, and a BackgroundWorker runs the production sequence
 * from that object over its own device connection. Progress comes back through ReportProgress, and
 * the result comes back through RunWorkerCompleted. On closing, the form cancels the background
 * jobs and waits for them to end, then saves the tool config and the window placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;
using LANNERIO.MCV;
using LANNERIO.DV.Common;
using LANNERIO.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Configuration;
using Microsoft.Win32;

namespace MCV_PC_Tool
	{
	public partial class MainForm : Form
		{
		#region "Variables"

		/// <summary>
		/// Local copies of the device's coils, state bits and holding and input registers, shared
		/// across the form's partial files; tabPageLogUpdate reads the boot versions from
		/// inputRegister.
		/// </summary>
		private Coils_t coilsBits = new Coils_t();
		private StateBits_t stateBits = new StateBits_t();
		private HoldingRegister_t holdingRegister = new HoldingRegister_t();
		private InputRegister_t inputRegister = new InputRegister_t();


		BindingList<string> ComportList = new BindingList<string>();
		BindingSource ComportListSource = new BindingSource();

		/// <summary>
		/// These start as empty arrays rather than null, so code that loops over the variants works
		/// before any have been loaded.
		/// </summary>
		private VariantConfigInfo_t[] motorVarianter = new VariantConfigInfo_t[0];
		private VariantConfigInfo_t[] fanVarianter = new VariantConfigInfo_t[0];

		private readonly AutoResetEvent operateData_Start = new AutoResetEvent(false);
		private readonly AutoResetEvent operateData_Finish = new AutoResetEvent(false);
		private OperateData_t operateData = new OperateData_t(default(Version_t));

		/// <summary>
		/// Defaults: one minute of operate data kept in memory, one minute shown on the graph, and
		/// a log-to-file interval of one second.
		/// </summary>
		private TimeSpan Operate_LoggingTimeSpanInRam = TimeSpan.FromMinutes(1);
		private TimeSpan Operate_LoggingTimeSpanOnGraph = TimeSpan.FromMinutes(1);
		private TimeSpan Operate_LoggingTimeSpanLogToFileInterval = TimeSpan.FromSeconds(1);

		/// <summary>
		/// The log buffers are created empty, so the Log tab's save and update handlers always find
		/// an object, even before anything has been read from a device.
		/// </summary>
		private LogData logData = new LogData();				// Logged data
		private LogDataEvent logDataEvent = new LogDataEvent();
		private LogDataVibration logDataVibration = new LogDataVibration();
		private LogDataExtAlarm logDataExtAlarm = new LogDataExtAlarm();

		BindingList<ushort> ConfigGeneratorMotorTypeList = new BindingList<ushort>();

		#endregion

		#region "Main program"

		/// <summary>
		/// Constructor
		/// </summary>
		public MainForm()
			{
			Product.CheckIntegretyOfProductMatrix();
			
			// Disable automatic scaling at this time, to keep all widgets on the same place when transferring from a system with 100% to a system with 125% scaling (both on the same screen).  (the scaling of the actual screen region is recalculated every time, effectively zooming out to 100%)
			AutoScale = false;
			this.AutoScaleMode = AutoScaleMode.None;
			
			this.DoubleBuffered = true;
			InitializeComponent();
			// Resolved once here. ApplyAccessLevel at the end of the constructor uses it after
			// every tab has been initialised, so a tab page is removed only after its init has
			// run.
			this.AccessLevel = GetAccessLevel();

			ApplicationLookAndFeel.UseTheme(this);

			// Each tab sets up its own widgets. ProductionInit then runs the production checkbox
			// handler with a null sender, so all of that tab's enable states match their
			// checkboxes.
			tabPageSetupInit();
			tabPageOperateInit();
			tabPageConfigureInit();
			tabPageLogInit();
			tabPageMotor_FanConfigInit();
			tabPageAboutInit();
			tabPageInfoInit();
			tabPageComputeConfigGeneratorInit();
			ProductionInit();

			// Fills the serial setup widgets from the stored tool config. This comes after the tab
			// inits so the setup widgets are already prepared.
			LoadConfig();

			ApplyAccessLevel();
			}

		/// <summary>
		/// Builds the full path of the tool config file. When ToolConfigFileUseUserAppData is "yes"
		/// (any case), the folder is the user's ApplicationData plus AppsettingsPath and ConfigPath
		/// is ignored; otherwise ConfigPath is used, or "" when it is missing. The parts are joined
		/// as plain strings, so ConfigPath must end with its own separator: for example "C:\cfg\"
		/// plus "tool.xml" gives "C:\cfg\tool.xml".
		/// </summary>
		private string GetToolConfigPathFile()
			{
			string path = ConfigurationManager.AppSettings["ConfigPath"];
			string file = ConfigurationManager.AppSettings["ToolConfigFile"];
			string storeInAppData = ConfigurationManager.AppSettings["ToolConfigFileUseUserAppData"];
			if (file == null || file == "")
				file = Default_ToolConfigFileName;
			
			if (storeInAppData != null && storeInAppData.ToLower() == "yes")
				path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + AppsettingsPath;
			else if (path == null)
				path = "";
			
			return path + file;
			}



		/// <summary>
		/// Get AccessLevel
		/// </summary>
		/// <returns>AccessLevel</returns>
		AccessLevel_t GetAccessLevel()
			{
			string strAccessLevel = ConfigurationManager.AppSettings["AccessLevel"];
			string useRegistry = ConfigurationManager.AppSettings["AccessLevelUseRegistry"];
			string registryAccessLevel = "";
			byte[] loginHash;
			
			if (useRegistry != null && useRegistry.ToLower() == "yes") {
				// Read from windows registry
				try {
					// Registry.GetValue returns null when the key itself does not exist, and
					// returns the "" default when the key exists but the value does not. A read
					// that fails with one of the three caught exceptions also leaves the value at
					// "".
					registryAccessLevel = (string)Registry.GetValue(registryPath, "AccessLevel", "");
				} catch (Exception ex) {
					if (
						ex is System.Security.SecurityException ||
						ex is System.IO.IOException ||
						ex is ArgumentException
					) {
						// Failed to read registry
					} else {
						throw;
					}
				}

				// Any non-null registry value, even "", takes the place of the app setting. Null
				// means the key is missing, so the key is created with an empty value for later
				// editing.
				if (registryAccessLevel != null) {
					strAccessLevel = registryAccessLevel;
				} else {
					// Create registry key
					try {
						Registry.SetValue(registryPath, "AccessLevel", "", RegistryValueKind.String);
					} catch (Exception ex) {
						if (
							ex is ArgumentNullException ||
							ex is ArgumentException ||
							ex is System.UnauthorizedAccessException ||
							ex is System.Security.SecurityException
						) {
							// Failed to set registry key
						} else {
							throw;
						}
					}
				}
			}
			

			if (strAccessLevel == null || strAccessLevel == "") {
				// Empty value in Appsettings config, use default password
				loginHash = AccessLevel_User;
			} else {
				// Get md5 hash of access level
				System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
				loginHash = md5.ComputeHash(Encoding.UTF8.GetBytes(strAccessLevel));
			}

			// Test if password match
			if (loginHash.SequenceEqual(AccessLevel_OJINTERN)) {
				return AccessLevel_t.OJINTERN;
			} else if (loginHash.SequenceEqual(AccessLevel_Engineer_Plus)) {
				return AccessLevel_t.Engineer_Plus;
			} else if (loginHash.SequenceEqual(AccessLevel_Engineer)) {
				return AccessLevel_t.Engineer;
			} else if (loginHash.SequenceEqual(AccessLevel_Service)) {
				return AccessLevel_t.Service;
			} else if (loginHash.SequenceEqual(AccessLevel_Installer)) {
				return AccessLevel_t.Installer;
			} else if (loginHash.SequenceEqual(AccessLevel_Production)) {
				return AccessLevel_t.Production;
			}

			return AccessLevel_t.User;
			}

		/// <summary>
		/// Apply Access Level for User interface widgets
		/// </summary>
		private void ApplyAccessLevel()
			{
			ProductionApplyAccessLevel();
			InfoApplyAccessLevel();
			SetupApplyAccessLevel();
			ConfigureApplyAccessLevel();
			LogApplyAccessLevel();
			FirmwareConfigApplyAccessLevel();
			OperateApplyAccessLevel();
			Motor_FanConfigApplyAccessLevel();
			ConfigGeneratorApplyAccessLevel();
			}

		/// <summary>
		/// Turns the level into its display name. An enum value outside the seven listed cases, for
		/// example an integer cast to the enum, throws.
		/// </summary>
		private string GetAccessLevelName(AccessLevel_t accessLevel)
			{
			switch (accessLevel) {
				case AccessLevel_t.Production:
					return "Production";
				case AccessLevel_t.User:
					return "User";
				case AccessLevel_t.Installer:
					return "Installer";
				case AccessLevel_t.Service:
					return "Service";
				case AccessLevel_t.Engineer:
					return "Engineer";
				case AccessLevel_t.Engineer_Plus:
					return "Engineer plus";
				case AccessLevel_t.OJINTERN:
					return "LANNERIO internal";
				default:
					throw new Exception("Invalid value for AccessLevel_t");
			}
			}

		#region Event handlers

		/// <summary>
		/// FormClosing event handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void MainFormFormClosing(object sender, FormClosingEventArgs e)
			{
			// Stopping the timer first means no new operate cycle starts while the workers are
			// shutting down.
			if (timerOperate != null) {
				timerOperate.Stop();
			}

			// CancelAsync only sets CancellationPending; each DoWork handler has to notice it and
			// return by itself.
			if (backgroundWorkerGetVersion != null) {
				backgroundWorkerGetVersion.CancelAsync();
			}
			if (backgroundWorkerProgram != null) {
				backgroundWorkerProgram.CancelAsync();
			}
			if (backgroundWorkerOperate != null) {
				backgroundWorkerOperate.CancelAsync();
			}

			// IsBusy turns false only when the worker's completion has run on the UI thread.
			// Application.DoEvents lets those queued completions and progress reports run; a plain
			// blocking wait here would never end. The loop checks every 100 ms.
			while ((
				(backgroundWorkerGetVersion != null && backgroundWorkerGetVersion.IsBusy) ||
				(backgroundWorkerProgram != null && backgroundWorkerProgram.IsBusy) ||
				(backgroundWorkerOperate != null && backgroundWorkerOperate.IsBusy)
			)) {
				toolStripStatusLabelStatus.Text = "Waiting on a exit of background worker";
				Application.DoEvents();
				System.Threading.Thread.Sleep(100);
			}

			// The config and window state are saved only after all workers have stopped, so they
			// no longer use config or the port settings.
			SaveConfig();
			SaveWindowsState();
			}

		void MainFormLoad(object sender, EventArgs e)
			{
			RestoreWindowsState();
			}

		/// <summary>
		/// Registry.SetValue stores a value that is not a string or number through its ToString
		/// text. Location becomes "{X=10,Y=20}" and Size becomes "{Width=800, Height=600}", which
		/// are the exact formats TryParsePoint and TryParseSize read back.
		/// </summary>
		void SaveWindowsState()
			{
			try {
				Registry.SetValue(registryPath, "WindowState", WindowState);
				Registry.SetValue(registryPath, "WindowLocation", Location);
				Registry.SetValue(registryPath, "WindowSize", Size);
			} catch (Exception ex) {
				if (
					ex is System.Security.SecurityException ||
					ex is System.IO.IOException ||
					ex is ArgumentException
				) {
					// Ignore errors
				} else {
					throw;
				}
			}
			}

		/// <summary>
		/// Does something only when the RestoreWindowPosition setting parses as a bool through
		/// bool.TryParse, so "true" or "True" work and "yes" does not, unlike the other switches in
		/// this file. Each of the three values is applied only if it parses. A missing value comes
		/// back as the default text or null, and then the current state is kept.
		/// </summary>
		void RestoreWindowsState()
			{
			string strRestoreWindowPosition = ConfigurationManager.AppSettings["RestoreWindowPosition"];
			bool RestoreWindowPosition = false;

			if (!string.IsNullOrEmpty(strRestoreWindowPosition))
				bool.TryParse(strRestoreWindowPosition, out RestoreWindowPosition);

			if (RestoreWindowPosition) {
				// READ ONLY MainUI configuration:
				FormWindowState windowState;
				Point location = new System.Drawing.Point(0, 0);
				Size size = Size;
				Rectangle workingArea = Screen.GetWorkingArea(this);
				try {
					string strWindowState = (string)Registry.GetValue(registryPath, "WindowState", FormWindowState.Normal.ToString());
					if (Enum.TryParse<FormWindowState>(strWindowState, out windowState)) {
						WindowState = windowState;
					}
					string strLocation = (string)Registry.GetValue(registryPath, "WindowLocation", location.ToString());
					if (TryParsePoint(strLocation, out location)) {
						// The saved position is used only when it lies left of and above the far
						// edges of the current working area. For example, with a 1920x1040 area,
						// {X=2500,Y=100} falls back to the Windows default placement.
						if (workingArea != Rectangle.Empty && workingArea.Width > location.X && workingArea.Height > location.Y) {
							this.StartPosition = FormStartPosition.Manual;
							this.Location = location;
						} else {
							// New location Out of bounds, use default windows locatioin instrad
							this.StartPosition = FormStartPosition.WindowsDefaultLocation;
						}
					}
					string strSize = (string)Registry.GetValue(registryPath, "WindowSize", size.ToString());
					if (TryParseSize(strSize, out size)) {
						Size = size;
					}
				} catch (Exception ex) {
					if (
						ex is System.Security.SecurityException ||
						ex is System.IO.IOException ||
						ex is ArgumentException
					) {
						// Failed to read registry
					} else {
						throw;
					}
				}
			}
			}

		/// <summary>
		/// Parses the text of Point.ToString, which is "{X=12,Y=-5}", giving X=12 and Y=-5. The
		/// three markers are found ignoring case and must appear in the order "{X=", ",Y=", "}".
		/// The number text between each pair of markers is then parsed with int.TryParse. When it
		/// returns false, X may already be set, so callers must ignore p in that case.
		/// </summary>
		public static bool TryParsePoint(string s, out Point p)
			{
			p = new Point();
			if (s == null)
				return false;
			string xPrefix = "{X=";
			string yPrefix = ",Y=";
			string postfix = "}";

			int xPrefixPos = s.IndexOf(xPrefix, StringComparison.OrdinalIgnoreCase);
			int yPrefixPos = s.IndexOf(yPrefix, StringComparison.OrdinalIgnoreCase);
			int postfixPos = s.IndexOf(postfix, StringComparison.OrdinalIgnoreCase);
			if (xPrefixPos < 0 || xPrefixPos >= yPrefixPos || yPrefixPos >= postfixPos)
				return false;

			xPrefix = s.Substring(xPrefixPos + xPrefix.Length, yPrefixPos - xPrefixPos - xPrefix.Length);
			yPrefix = s.Substring(yPrefixPos + yPrefix.Length, postfixPos - yPrefixPos - yPrefix.Length);

			int tmpNum = 0;
			if (!int.TryParse(xPrefix, out tmpNum))
				return false;
			p.X = tmpNum;

			if (!int.TryParse(yPrefix, out tmpNum))
				return false;
			p.Y = tmpNum;

			return true;
			}

		/// <summary>
		/// Same as TryParsePoint but for Size.ToString text. Note the space inside ", Height=":
		/// "{Width=800, Height=600}" gives 800x600, while "{Width=800,Height=600}" fails.
		/// </summary>
		public static bool TryParseSize(string s, out Size size)
			{
			size = new Size();
			if (s == null)
				return false;
			string xPrefix = "{Width=";
			string yPrefix = ", Height=";
			string postfix = "}";

			int xPrefixPos = s.IndexOf(xPrefix, StringComparison.OrdinalIgnoreCase);
			int yPrefixPos = s.IndexOf(yPrefix, StringComparison.OrdinalIgnoreCase);
			int postfixPos = s.IndexOf(postfix, StringComparison.OrdinalIgnoreCase);
			if (xPrefixPos < 0 || xPrefixPos >= yPrefixPos || yPrefixPos >= postfixPos)
				return false;

			xPrefix = s.Substring(xPrefixPos + xPrefix.Length, yPrefixPos - xPrefixPos - xPrefix.Length);
			yPrefix = s.Substring(yPrefixPos + yPrefix.Length, postfixPos - yPrefixPos - yPrefix.Length);

			int tmpNum = 0;
			if (!int.TryParse(xPrefix, out tmpNum))
				return false;
			size.Width = tmpNum;

			if (!int.TryParse(yPrefix, out tmpNum))
				return false;
			size.Height = tmpNum;

			return true;
			}
		
		
		/// <summary>
		/// A missing, unreadable or non-deserialisable file falls back to the default config, so
		/// the Setup widgets always get values. Any other exception type still ends construction.
		/// </summary>
		void LoadConfig()
			{
			try {
				// config is kept for the whole session and is handed to each MCV instance the
				// background workers create.
				config = MCV_Tool_Config_t.LoadConfig(GetToolConfigPathFile());
			} catch (Exception ex) {
				if (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is ArgumentException) {
					config = MCV_Tool_Config_t.GetDefault();
				} else {
					throw;
				}
			}

			comboBoxSetupSerialComPort.Text = config.Port.ComPort;
			comboBoxSetupSerialBaudRate.SelectedItem = config.Port.BaudRate;
			comboBoxSetupSerialParity.SelectedItem = config.Port.parity;
			comboBoxSetupSerialStopBits.SelectedItem = config.Port.stopBits;
			SetNumericUpDownWithAutoLimit(numericUpDownSetupSerialPortModBusId, config.Port.ModBusID);
			}

		void SaveConfig()
			{
			// Moves the widget values into config before writing, so the file shows what is on
			// screen.
			string tcPathFile = GetToolConfigPathFile();
			config.Port.ComPort = comboBoxSetupSerialComPort.Text;
			// Runs the setup handler for each of the three combos, as if each had just changed, so
			// their current selections are handled before saving.
			SetupEventHandler(comboBoxSetupSerialParity, null);
			SetupEventHandler(comboBoxSetupSerialStopBits, null);
			SetupEventHandler(comboBoxSetupSerialBaudRate, null);
			// Modbus slave addresses run from 1 to 247, so the check below replaces 0, or any
			// value above 247, before the file is written.
			config.Port.ModBusID = (byte)numericUpDownSetupSerialPortModBusId.Value;

			// Workaround, Should be removed after tool config file is updated
			if (config.Port.ModBusID < 1 || config.Port.ModBusID > 247)
				config.Port.ModBusID = (byte)LANNERIO.ModBus.ModBusAddress.DEFAULD_MCV;

			try {
				FileInfo toolConfigFile = new FileInfo(tcPathFile);
				// Creates the missing folder chain, for example the AppData subfolder on first
				// use; it does nothing if the folder exists.
				toolConfigFile.Directory.Create();
				MCV_Tool_Config_t.SaveConfig(tcPathFile, config);
			} catch (Exception ex) {
				if (ex is ArgumentException || ex is ArgumentNullException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: ArgumentException: " + tcPathFile;
					MessageBox.Show(ex.Message);

				} else if (ex is PathTooLongException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: Volume/Path/Filename too long: " + tcPathFile;
					MessageBox.Show(ex.Message);

				} else if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: Permission denied: " + tcPathFile;
					MessageBox.Show(ex.Message);

				} else if (ex is DirectoryNotFoundException || ex is IOException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: Wrong Volume/Path/Filename: " + tcPathFile;
					MessageBox.Show(ex.Message);

				} else if (ex is InvalidOperationException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: Serialization error: " + tcPathFile;
					MessageBox.Show(ex.Message);

				} else {
					throw;
				}
			}
			}
		#endregion
		#endregion

		#region "Tbl_Production"
		/// <summary>
		/// Only the OJINTERN and Production levels keep the Production tab; for every other level
		/// the whole tab page is taken out of the tab control.
		/// </summary>
		private void ProductionApplyAccessLevel()
			{
			if (this.AccessLevel != AccessLevel_t.OJINTERN && this.AccessLevel != AccessLevel_t.Production) {
				tabControlMain.TabPages.Remove(tabPageProduction);
			}
			}

		private void ProductionInit()
			{
			// Run event to sync event
			CheckBoxProductionCheckedChanged(null, null);
			}

		/// <summary>
		/// Starts only when none of the three background workers is busy, so at most one background
		/// job runs at a time. A click during a job does nothing.
		/// </summary>
		private void ButtonProductionProgramClick(object sender, EventArgs e)
			{
			if (!(
				backgroundWorkerGetVersion.IsBusy ||
				backgroundWorkerOperate.IsBusy ||
				backgroundWorkerProgram.IsBusy
			)) {
				buttonProductionProgramStart.Enabled = false;
				buttonProductionProgramCancel.Enabled = true;
				// Make sure textboxes and checkboxes are synced to class,
				// before class is used in BackgroundWorker
				SyncProductionConfig();
				backgroundWorkerProgram.RunWorkerAsync();
			}
			}

		private void ButtonProductionProgramCancelClick(object sender, EventArgs e)
			{
			backgroundWorkerProgram.CancelAsync();
			}

		/// <summary>
		/// Runs the production sequence off the UI thread. The MCV object's status events are
		/// turned into ReportProgress calls, which the BackgroundWorker delivers on the UI thread
		/// with the event's percentage. result.successful stays false unless
		/// RunProductionConfigFile returns true.
		/// </summary>
		private void BackgroundWorkerProductionDoWork(object sender, DoWorkEventArgs e)
			{
			BackgroundWorkerResult result = new BackgroundWorkerResult();
			BackgroundWorker worker = sender as BackgroundWorker;
			MCV mcv = new MCV(config, worker);
			mcv.StatusUpdate += (s, ei) => {
				worker.ReportProgress(ei.Prc, ei);
			};

			try {
				// The 5000 is passed as RunProductionConfigFile's second argument.
				result.successful = mcv.RunProductionConfigFile(productionConfig, 5000);
			} catch (Exception ex) {
				if (
					ex is ArgumentException ||
					ex is ArgumentNullException ||
					ex is PathTooLongException ||
					ex is DirectoryNotFoundException ||
					ex is FileNotFoundException ||
					ex is UnauthorizedAccessException ||
					ex is NotSupportedException ||
					ex is System.Security.SecurityException ||
					ex is System.IO.IOException ||
					ex is System.IO.InvalidDataException
				) {
					// File and access problems are shown and also reported as an error progress
					// message; the worker then ends normally with an unsuccessful result.
					MessageBox.Show(ex.Message);
					worker.ReportProgress(0, new BackgroundWorkerProgress("Can not find/open/access File", true));
				} else {
					// Any other exception is shown in full, logged and rethrown, so it reaches
					// RunWorkerCompleted through e.Error.
					MessageBox.Show(ex.ToString());
					log.Debug(ex);
					throw;
				}
			} finally {
				/* Close COM-port */
				mcv.Dispose();
			}
			e.Result = result;
			}

		private void BackgroundWorkerProductionRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
			{
			// The buttons are reset first, so the tab can be used again even when no result object
			// arrives.
			buttonProductionProgramStart.Enabled = true;
			buttonProductionProgramCancel.Enabled = false;
			BackgroundWorkerResult result = e.Result as BackgroundWorkerResult;
			if (result != null) {
				toolStripStatusLabelStatus.Text = "Production successful : " + result.successful;
				toolStripStatusLabelStatus.ForeColor = result.successful ? ApplicationLookAndFeel.FontWhite : ApplicationLookAndFeel.FontRed;
			}
			}

		/// <summary>
		/// Keeps each checkbox, its file selector and textbox, and the matching productionConfig
		/// flag in step. A null sender updates every group at once, as ProductionInit and
		/// SyncProductionConfig need. A control that matches no group is reported as an unknown
		/// sender.
		/// </summary>
		private void CheckBoxProductionCheckedChanged(object sender, EventArgs e)
			{
			bool senderFound = false;
			if (sender == null || checkBoxProductionWriteAOC_SW.Equals(sender)) {
				buttonProductionWriteAOC_SW_Select.Enabled = checkBoxProductionWriteAOC_SW.Checked;
				textBoxProductionAOC_SW_File.Enabled = checkBoxProductionWriteAOC_SW.Checked;
				productionConfig.AOC_ProgrammWrite = checkBoxProductionWriteAOC_SW.Checked;
				senderFound = true;
			}
			if (sender == null || checkBoxProductionWriteMOC_SW.Equals(sender)) {
				buttonProductionWriteMOC_SW_Select.Enabled = checkBoxProductionWriteMOC_SW.Checked;
				textBoxProductionMOC_SW_File.Enabled = checkBoxProductionWriteMOC_SW.Checked;
				productionConfig.MOC_ProgrammWrite = checkBoxProductionWriteMOC_SW.Checked;
				senderFound = true;
			}
			if (sender == null || checkBoxProductionWriteGOC_SW.Equals(sender)) {
				buttonProductionWriteGOC_SW_Select.Enabled = checkBoxProductionWriteGOC_SW.Checked;
				textBoxProductionGOC_SW_File.Enabled = checkBoxProductionWriteGOC_SW.Checked;
				productionConfig.GOC_ProgrammWrite = checkBoxProductionWriteGOC_SW.Checked;
				senderFound = true;
			}

			if (sender == null || checkBoxProductionWriteControllerConfig.Equals(sender)) {
				buttonProductionWriteControllerConfigSelect.Enabled = checkBoxProductionWriteControllerConfig.Checked;
				textBoxProductionControllerConfigFile.Enabled = checkBoxProductionWriteControllerConfig.Checked;
				productionConfig.ControllerConfigWrite = checkBoxProductionWriteControllerConfig.Checked;
				senderFound = true;
			}

			if (sender == null || checkBoxProductionWriteMotorConfig.Equals(sender)) {
				buttonProductionWriteMotorConfigSelect.Enabled = checkBoxProductionWriteMotorConfig.Checked;
				textBoxProductionMotorConfigFiles.Enabled = checkBoxProductionWriteMotorConfig.Checked;
				productionConfig.MotorConfigWrite = checkBoxProductionWriteMotorConfig.Checked;
				senderFound = true;
			}
			
			if (sender == null || checkBoxProductionWriteFanConfig.Equals(sender)) {
				buttonProductionWriteFanConfigSelect.Enabled = checkBoxProductionWriteFanConfig.Checked;
				textBoxProductionFanConfigFiles.Enabled = checkBoxProductionWriteFanConfig.Checked;
				productionConfig.FanConfigWrite = checkBoxProductionWriteFanConfig.Checked;
				senderFound = true;
			}
			
			if (sender == null || checkBoxProductionWriteGridConfig.Equals(sender)) {
				buttonProductionWriteGridConfigSelect.Enabled = checkBoxProductionWriteGridConfig.Checked;
				textBoxProductionGridConfigFiles.Enabled = checkBoxProductionWriteGridConfig.Checked;
				productionConfig.GridConfigWrite = checkBoxProductionWriteGridConfig.Checked;
				senderFound = true;
			}

			if (sender == null || checkBoxProductionWriteUserConfig.Equals(sender)) {
				buttonProductionWriteUserConfigSelect.Enabled = checkBoxProductionWriteUserConfig.Checked;
				textBoxProductionUserConfigFile.Enabled = checkBoxProductionWriteUserConfig.Checked;
				productionConfig.UserConfigWrite = checkBoxProductionWriteUserConfig.Checked;
				senderFound = true;
			}

			if (sender == null || checkBoxProductionSetDefaultMotorVariant.Equals(sender)) {
				productionConfig.SetDefaultMotorVariant = checkBoxProductionSetDefaultMotorVariant.Checked;
				numericUpDownProductionMotorVariant.Enabled = checkBoxProductionSetDefaultMotorVariant.Checked;
				senderFound = true;
			}

			if (sender == null || checkBoxProductionSetDefaultFanVariant.Equals(sender)) {
				productionConfig.SetDefaultFanVariant = checkBoxProductionSetDefaultFanVariant.Checked;
				numericUpDownProductionFanVariant.Enabled = checkBoxProductionSetDefaultFanVariant.Checked;
				senderFound = true;
			}
			
			if (sender == null || checkBoxProductionModbusAfterProgramming.Equals(sender)) {
				productionConfig.ChangeModbusIdAfterProgramming = checkBoxProductionModbusAfterProgramming.Checked;
				numericUpDownProductionModbusAfterProgramming.Enabled = checkBoxProductionModbusAfterProgramming.Checked;
				senderFound = true;
			}
			
			if (sender != null && senderFound == false)
				ReportUnknownSenderError(sender);
			}
		
		/// <summary>
		/// Copies the variant and Modbus numbers into productionConfig, following the same
		/// null-sender pattern as the checkbox handler. Decimal values are narrowed to ushort or
		/// byte.
		/// </summary>
		private void NumericUpDownProductionValueChanged(object sender, EventArgs e)
			{
			bool senderFound = false;
			if (sender == null || sender.Equals(numericUpDownProductionMotorVariant)) {
				productionConfig.MotorVariant = (ushort)numericUpDownProductionMotorVariant.Value;
				senderFound = true;
			}
			if (sender == null || sender.Equals(numericUpDownProductionFanVariant)) {
				productionConfig.FanVariant = (ushort)numericUpDownProductionFanVariant.Value;
				senderFound = true;
			}
			if (sender == null || sender.Equals(numericUpDownProductionModbusAfterProgramming)) {
				productionConfig.ModbusIdAfterProgramming = (byte)numericUpDownProductionModbusAfterProgramming.Value;
				senderFound = true;
			}
			if (sender != null && senderFound == false)
				ReportUnknownSenderError(sender);
			}
		
		private void ButtonProductionOpenClick(object sender, EventArgs e)
			{
			string filename = "";
			if (ShowOpenDialog(fileDialogFilterXML, "", out filename, FileDialogSettings.FileMustExist)) {
				LoadProductionConfig(filename);
			}
			}
		
		private void ButtonProductionSaveClick(object sender, EventArgs e)
			{
			string filename = "";
			if (ShowSaveDialog(fileDialogFilterXML, "", out filename)) {
				SaveProductionConfig(filename);
			}
			}

		/// <summary>
		/// Loads a production config and shows it on the tab. On a handled error the defaults are
		/// loaded and shown instead. Other exception types propagate before any widget is changed.
		/// </summary>
		private void LoadProductionConfig(string filename)
			{
			try {
				productionConfig = MCV_Production_Config_t.LoadConfig(filename);
			} catch (Exception ex) {
				if (ex is ArgumentException || ex is ArgumentNullException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: ArgumentException";
					MessageBox.Show(ex.Message);

				} else if (
					ex is FileNotFoundException ||
					ex is DirectoryNotFoundException ||
					ex is IOException
				) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: Wrong Volume/Path/Filename";
					MessageBox.Show(ex.Message);

				} else if (ex is InvalidOperationException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: under Deserialize off config file";
					MessageBox.Show(ex.Message);

				} else {
					throw;
				}

				productionConfig = MCV_Production_Config_t.GetDefault();
			}
			
			checkBoxProductionWriteAOC_SW.Checked = productionConfig.AOC_ProgrammWrite;
			textBoxProductionAOC_SW_File.Text = productionConfig.AOC_ProgrammFile;
			checkBoxProductionWriteMOC_SW.Checked = productionConfig.MOC_ProgrammWrite;
			textBoxProductionMOC_SW_File.Text = productionConfig.MOC_ProgrammFile;
			checkBoxProductionWriteGOC_SW.Checked = productionConfig.GOC_ProgrammWrite;
			textBoxProductionGOC_SW_File.Text = productionConfig.GOC_ProgrammFile;
			checkBoxProductionWriteControllerConfig.Checked = productionConfig.ControllerConfigWrite;
			textBoxProductionControllerConfigFile.Text = productionConfig.ControllerConfigFile;
			checkBoxProductionWriteMotorConfig.Checked = productionConfig.MotorConfigWrite;
			// The Motor and Fan entries hold several file names, which are joined into one string
			// with StringArrayToString. SyncProductionConfig splits them again with
			// StringToStringArray.
			textBoxProductionMotorConfigFiles.Text = StringArrayToString(productionConfig.MotorConfigFiles);
			checkBoxProductionWriteFanConfig.Checked = productionConfig.FanConfigWrite;
			textBoxProductionFanConfigFiles.Text = StringArrayToString(productionConfig.FanConfigFiles);
			checkBoxProductionWriteGridConfig.Checked = productionConfig.GridConfigWrite;
			textBoxProductionGridConfigFiles.Text = productionConfig.GridConfigFile;
			textBoxProductionUserConfigFile.Text = productionConfig.UserConfigFile;
			checkBoxProductionWriteUserConfig.Checked = productionConfig.UserConfigWrite;

			checkBoxProductionSetDefaultMotorVariant.Checked = productionConfig.SetDefaultMotorVariant;
			checkBoxProductionSetDefaultFanVariant.Checked = productionConfig.SetDefaultFanVariant;
			SetNumericUpDownWithAutoLimit(numericUpDownProductionMotorVariant, productionConfig.MotorVariant);
			SetNumericUpDownWithAutoLimit(numericUpDownProductionFanVariant, productionConfig.FanVariant);
			
			checkBoxProductionModbusAfterProgramming.Checked = productionConfig.ChangeModbusIdAfterProgramming;
			// A Modbus address outside the valid 1 to 247 range is replaced by 0x4F before it
			// reaches the numeric control.
			if (productionConfig.ModbusIdAfterProgramming < 1 || productionConfig.ModbusIdAfterProgramming > 247)
				productionConfig.ModbusIdAfterProgramming = 0x4F;
			SetNumericUpDownWithAutoLimit(numericUpDownProductionModbusAfterProgramming, productionConfig.ModbusIdAfterProgramming);
			}

		/// <summary>
		/// Copies every file name and flag from the widgets into productionConfig. The two handler
		/// calls with a null sender then add the numeric values and refresh the enable states. Both
		/// save and program call this first, so the file or the job matches the screen.
		/// </summary>
		private void SyncProductionConfig()
			{
			productionConfig.AOC_ProgrammWrite = checkBoxProductionWriteAOC_SW.Checked;
			productionConfig.AOC_ProgrammFile = textBoxProductionAOC_SW_File.Text;
			productionConfig.MOC_ProgrammWrite = checkBoxProductionWriteMOC_SW.Checked;
			productionConfig.MOC_ProgrammFile = textBoxProductionMOC_SW_File.Text;
			productionConfig.GOC_ProgrammWrite = checkBoxProductionWriteGOC_SW.Checked;
			productionConfig.GOC_ProgrammFile = textBoxProductionGOC_SW_File.Text;
			productionConfig.ControllerConfigWrite = checkBoxProductionWriteControllerConfig.Checked;
			productionConfig.ControllerConfigFile = textBoxProductionControllerConfigFile.Text;
			productionConfig.MotorConfigWrite = checkBoxProductionWriteMotorConfig.Checked;
			productionConfig.MotorConfigFiles = StringToStringArray(textBoxProductionMotorConfigFiles.Text);
			productionConfig.FanConfigWrite = checkBoxProductionWriteFanConfig.Checked;
			productionConfig.FanConfigFiles = StringToStringArray(textBoxProductionFanConfigFiles.Text);
			productionConfig.GridConfigWrite = checkBoxProductionWriteGridConfig.Checked;
			productionConfig.GridConfigFile = textBoxProductionGridConfigFiles.Text;
			productionConfig.UserConfigWrite = checkBoxProductionWriteUserConfig.Checked;
			productionConfig.UserConfigFile = textBoxProductionUserConfigFile.Text;
			
			NumericUpDownProductionValueChanged(null, null);
			CheckBoxProductionCheckedChanged(null, null);
			}

		private void SaveProductionConfig(string filename)
			{
			// Synchronising first means the saved file holds the current screen values and not the
			// last loaded ones.
			SyncProductionConfig();
			
			try {
				MCV_Production_Config_t.SaveConfig(filename, productionConfig);
			} catch (Exception ex) {
				if (ex is ArgumentException || ex is ArgumentNullException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: ArgumentException";
					MessageBox.Show(ex.Message);
				} else if (ex is PathTooLongException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: Volume/Path/Filename to long";
					MessageBox.Show(ex.Message);
				} else if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: Permission denied";
					MessageBox.Show(ex.Message);
				} else if (ex is DirectoryNotFoundException || ex is IOException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: Wrong Volume/Path/Filename";
					MessageBox.Show(ex.Message);
				} else if (ex is InvalidOperationException) {
					toolStripStatusLabelStatus.ForeColor = Color.Red;
					toolStripStatusLabelStatus.Text = "Error: Serialization error";
					MessageBox.Show(ex.Message);
				} else {
					throw;
				}
			}
			}
		#endregion
		#region "Other functions"
		/// <summary>
		/// Show "save as" dialog, to request a new filename.
		/// </summary>
		/// <param name="filter"></param>
		/// <param name="preSelectedFile"></param>
		/// <param name="filename"></param>
		/// <returns></returns>
		private bool ShowSaveDialog(string filter, string preSelectedFile, out string filename)
			{
			SaveFileDialog saveDialog = new SaveFileDialog();
			bool result = false;
			filename = "";

			saveDialog.OverwritePrompt = true;
			saveDialog.RestoreDirectory = true;
			saveDialog.FileName = preSelectedFile;
			saveDialog.Filter = filter;
			try {
				// If Path.GetFullPath rejects preSelectedFile, the dialog opens with no initial
				// directory; other exception types still propagate.
				saveDialog.InitialDirectory = Path.GetFullPath(preSelectedFile);
			} catch (Exception ex) {
				if (
					ex is ArgumentException ||
					ex is System.Security.SecurityException ||
					ex is ArgumentNullException ||
					ex is NotSupportedException ||
					ex is PathTooLongException
				) {
						saveDialog.InitialDirectory = "";
					} else {
						throw;
					}
			}

			if (saveDialog.ShowDialog() == DialogResult.OK) {
				result  = true;
				filename = saveDialog.FileName;
				}
			// Disposed after ShowDialog returns, whether or not a file was chosen.
			saveDialog.Dispose();

			return result;
			}

		#endregion
		}
	}
