/*
 * Runs the Operate tab, in which a UI timer and a background worker share one operateData record
 * under its SyncLock, signalled by operateData_Start and operateData_Finish. Each timer tick
 * starts the worker if no worker is busy, signals it to do one exchange, and copies any finished
 * result to the GUI and chart. The worker keeps one drive connection open and runs mcv.Operate for
 * each signal. It stores results in operateData and in a timestamped collection. The tick also
 * blinks the alarm button, trims the in-memory log, shows the pull rate and appends to the log
 * file.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Linq;
using LANNERIO;
using LANNERIO.Forms;
using LANNERIO.MCV;

namespace MCV_PC_Tool
{
	public partial class MainForm : Form
	{
		void tabPageOperateInit()
		{
			int refreshTimeMs = getAppsetting_int("OperateRefreshTimeMs", 500);
			int loggingTimeOnGraph = getAppsetting_int("OperateLogTimeOnGraph", 60);
			int loggingTimeInRam = getAppsetting_int("OperateLogTimeInRam", 60);
			int loggingToFileInterval = getAppsetting_int("OperateLogToFileIntervalMs", 1000);
			// RAM retention is raised to at least the graph span and the file interval in seconds.
			// For example, RAM 30, graph 60 and file 1000 ms give 60 s.
			loggingTimeInRam = Math.Max(loggingTimeInRam, Math.Max(loggingToFileInterval / 1000, loggingTimeOnGraph));

			timerOperate.Interval = refreshTimeMs;
			Operate_LoggingTimeSpanInRam = TimeSpan.FromSeconds(loggingTimeInRam);
			Operate_LoggingTimeSpanOnGraph = TimeSpan.FromSeconds(loggingTimeOnGraph);
			Operate_LoggingTimeSpanLogToFileInterval = TimeSpan.FromMilliseconds(loggingToFileInterval);


			labelOperateFiremodeActive.Visible = false;
			flashLedOperateFireModeActive.Visible = false;
			labelOperateHMIManualOverrideActive.Visible = false;
			flashLedOperateHMIManualOverrideActive.Visible = false;

			operateLinePlot = new OperateLinePlotStruct[OperateGraphCount];
			for (int i = 0; i < operateLinePlot.Length; i++)
			{
				operateLinePlot[i] = new OperateLinePlotStruct();
				operateLinePlot[i].axes = 0;
			}

			OperatingDataCollection = new TimeStampDataCollection<OperateData_t>();

			radioButtonOperateMotorRPM_graphYAxis_1.Checked = true;
			radioButtonOperatePowerIn_graphYAxis_2.Checked = true;

			//Add datapoints to all graphs
			OperateUpdateDataChart();
		}


		/// <summary>
		/// The constant D current group is hidden unless the access level is OJINTERN or
		/// Engineer_Plus. For those levels the column auto-sizes and the minimum form width grows
		/// by 150 pixels.
		/// </summary>
		void OperateApplyAccessLevel()
		{

			if (AccessLevel != AccessLevel_t.OJINTERN && AccessLevel != AccessLevel_t.Engineer_Plus)
			{
				groupBoxOperateConstantDCurrent.Hide();
			}
			else
			{
				tableLayoutPanelOperateTop.ColumnStyles[1].SizeType = SizeType.AutoSize;

				var sz = MinimumSize;
				sz.Width += 150;
				MinimumSize = sz;
			}
		}

		void TabPageOperateEnter(object sender, EventArgs e)
		{
			RPMValueChanged(null, null);
			buttonOperateResetAlarm.BackColor = System.Drawing.Color.Olive;
			// Flags are cleared under the lock before the timer starts, so the first exchange does
			// not carry a stale alarm reset or a partly marked dataset.
			lock (operateData.SyncLock)
			{
				operateData.ResetAlarm = false;
				operateData.ResetDataSetFlag();//Make sure Data is not partially marked dataset
				operateAlarmActive = false;
				operateAlarmBlinkState = false;
				operateData.ResetDataSetFlag();
				operateData.ResetUserHasChangedDataFlag();
			}
			timerOperate.Start();
		}

		void TabPageOperateLeave(object sender, EventArgs e)
		{
			lock (operateData.SyncLock)
			{
				// On leaving, the motor is switched off when speed comes from the protocol, or
				// from analog after the user changed control data. The tick below then signals the
				// worker once more with that state before the timer stops.
				if (operateData.SpeedControlSource == Coils_t.SpeedControlSource_t.Protocol || (operateData.SpeedControlSource == Coils_t.SpeedControlSource_t.Analog && operateData.UserHasChangedControlData))
					operateData.On_Off = false;
			}

			TimerOperateTick(sender, e);
			timerOperate.Stop();

			toolStripStatusLabelPullRate.Text = "";
		}


		void TimerOperateTick(object sender, EventArgs e)
		{
			// The worker is started only when none of the three background workers is busy.
			if (!backgroundWorkerGetVersion.IsBusy && !backgroundWorkerOperate.IsBusy && !backgroundWorkerProgram.IsBusy)
				backgroundWorkerOperate.RunWorkerAsync();

			operateData_Start.Set();


			//Update Operate Setpoints (so users see when fireman/analog sets one/more of these control coils
			if (operateData_Finish.WaitOne(0))
			{
				OperateCopyOperateDataToGui();
				OperateUpdateDataChart();
			}


			if (operateAlarmActive)
			{
				// While an alarm is active, the reset button switches between yellow and gray once
				// per second.
				if (operateAlarmBlinkStateNextShift < DateTime.UtcNow)
				{
					operateAlarmBlinkStateNextShift = DateTime.UtcNow.AddSeconds(1);
					operateAlarmBlinkState = !operateAlarmBlinkState;
					buttonOperateResetAlarm.BackColor = operateAlarmBlinkState ? ApplicationLookAndFeel.Yellow : ApplicationLookAndFeel.ButtonGray;
				}
			}
			else
			{
				buttonOperateResetAlarm.BackColor = ApplicationLookAndFeel.ButtonGray;
				operateAlarmBlinkState = false;
			}


			OperatingDataCollection.RemoveBefore(Operate_LoggingTimeSpanInRam);

			if (OperatingDataCollection.Count > 2 && AccessLevel == AccessLevel_t.OJINTERN)
			{
				double pullRateCalcPeriod = 3;
				var dates = OperatingDataCollection.GetLastSpan(TimeSpan.FromSeconds(pullRateCalcPeriod)).Select(opd => opd.Key).ToList();
				DateTime first = dates.First();
				DateTime last = dates.Last();
				// Rate is samples per elapsed time over the last 3 s. For example, 6 samples
				// spanning 2.5 s give 1 / (2.5 / 6) = 2.4 Hz.
				double pullRate = 1 / ((last - first).TotalSeconds / dates.Count);
				toolStripStatusLabelPullRate.Text = pullRate.ToString("Pull rate 0.00 Hz");
			}

			// Only the newest sample is written, at most once per interval. Any failure unticks
			// logging and reports the error.
			if (Operate_LogToFileEnabled && operateLogLastSaveToFile + Operate_LoggingTimeSpanLogToFileInterval < DateTime.UtcNow)
			{
				if (OperatingDataCollection.Count > 0)
				{
					if (OperatingDataCollection.Count > 0)
					{
						var last = OperatingDataCollection.Last();
						try { SaveOperateToFile(last.Key, last.Value, textBoxOperateLogFilename.Text); }
						catch (Exception ex)
						{
							checkBoxOperateLogToFile.Checked = false;
							MessageBox.Show(ex.Message + Environment.NewLine + "Logging is stopped!");
						}
					}
				}
			}
		}

		void BackgroundWorkerOperateDoWork(object sender, DoWorkEventArgs e)
		{
			var worker = sender as BackgroundWorker;

			using (LANNERIO.MCV.MCV mcv = new LANNERIO.MCV.MCV(config, worker))
			{
				mcv.StatusUpdate += (object s, LANNERIO.MCV.MCV.StatusUpdateEventArgs ei) =>
				{
					worker.ReportProgress(ei.Prc, ei);
				};

				if (mcv.SerialPortOpen() && mcv.GetMCV_Version())
				{
					OperateData_t localOperateData;
					DateTime lastUpdate = DateTime.UtcNow;
					bool firstLoop = false;
					// The loop ends on cancellation or when no start signal arrives within 2 s.
					while (!worker.CancellationPending && operateData_Start.WaitOne(2000))
					{

						// A snapshot is taken under the lock and the dataset flag is cleared, so
						// the exchange runs without holding the lock; results are written back
						// under it.
						lock (operateData.SyncLock)
						{
							localOperateData = operateData;
							operateData.ResetDataSetFlag();
						}

						if (firstLoop)
						{
							if (mcv.GetMCV_Version())
							{
								firstLoop = false;
								updatePRCSet = true;
							}
						}

						if (mcv.Operate(ref localOperateData))
						{
							lastUpdate = DateTime.UtcNow;
							lock (operateData.SyncLock)
							{
								operateData.SetData(localOperateData);
							}

							OperatingDataCollection.Add(localOperateData);
							operateData_Finish.Set();
						}
						else if (lastUpdate.AddSeconds(1) < DateTime.UtcNow)
						{
							firstLoop = true;
						}
					}
				}

				mcv.SerialPortClose(true);
			}
		}
	}
}
