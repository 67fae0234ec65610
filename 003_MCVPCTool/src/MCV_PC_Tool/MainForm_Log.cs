/*
 * Shows and exports the device logs held in logData, logDataEvent, logDataVibration and
 * logDataExtAlarm, which are filled elsewhere. The save handlers write each log's raw byte buffer
 * to a binary file, and the controller log can also be exported as CSV or text. The update methods
 * fill the log grids and text boxes from the parsed objects. For extended alarms, the header
 * update fills a selector with indexes, and each selection shows that alarm's values and redraws
 * four waveform plots scaled from fixed-point samples.
 */
using LANNERIO.DV.Common;
using LANNERIO.DataTypes;
using LANNERIO.MCV;
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;

namespace MCV_PC_Tool
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Serves both the Save and the Export buttons, picking the file type from the sender. An
		/// unknown sender throws before any dialog opens.
		/// </summary>
		private void ButtonLogSaveClick(object sender, EventArgs e)
		{
			System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			saveFileDialog.OverwritePrompt = true;
			saveFileDialog.RestoreDirectory = true;
			if (this.buttonLogSave.Equals(sender))
			{
				saveFileDialog.Filter = "Controller Log File *.clf|*.clf";
			}
			else
			{
				if (!this.buttonLogExport.Equals(sender))
				{
					throw new ArgumentException();
				}
				saveFileDialog.Filter = "Comma separated values *.csv|*.csv|Text file *.txt|*.txt";
			}
			if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				try
				{
					if (this.buttonLogSave.Equals(sender))
					{
						using (System.IO.FileStream fileStream = new System.IO.FileStream(saveFileDialog.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
						{
							if (this.logData != null)
							{
								// Writes the raw log bytes unchanged. The file is created or
								// truncated even when logData is null, and then stays empty.
								fileStream.Write(this.logData.data, 0, this.logData.data.Length);
							}
							fileStream.Close();
						}
					}
					else if (this.buttonLogExport.Equals(sender))
					{
						using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(saveFileDialog.FileName, false, System.Text.Encoding.UTF8))
						{
							if (this.logData != null)
							{
								// FilterIndex counts from 1 and follows the filter order above: 1
								// is CSV and 2 is text.
								if (saveFileDialog.FilterIndex == 1)
								{
									streamWriter.Write(this.logData.GetCSV());
								}
								else if (saveFileDialog.FilterIndex == 2)
								{
									streamWriter.Write(this.logData.GetText());
								}
							}
						}
					}
					else
					{
						throw new ArgumentException("Unknown 'sender'");
					}
				}
				catch (Exception ex)
				{
					// File and argument errors are shown as a message, and the app keeps running.
					// Other exception types are rethrown.
					if (!(ex is ArgumentException) && !(ex is ArgumentNullException) && !(ex is ArgumentOutOfRangeException) && !(ex is System.Security.SecurityException) && !(ex is System.UnauthorizedAccessException) && !(ex is System.IO.FileNotFoundException) && !(ex is System.IO.DirectoryNotFoundException) && !(ex is System.IO.IOException) && !(ex is System.NotSupportedException) && !(ex is System.IO.PathTooLongException))
					{
						throw;
					}
					System.Windows.Forms.MessageBox.Show(ex.Message);
				}
			}
		}

		private void ButtonEventLogSaveClick(object sender, EventArgs e)
		{
			System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			saveFileDialog.OverwritePrompt = true;
			saveFileDialog.RestoreDirectory = true;
			if (this.buttonEventLogSave.Equals(sender))
			{
				saveFileDialog.Filter = "Event & Vibration Log File *.vlf|*.vlf";
			}
			else
			{
				if (!this.buttonEventLogSave.Equals(sender))
				{
					throw new ArgumentException();
				}
			}
			if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				try
				{
					if (this.buttonEventLogSave.Equals(sender))
					{
						using (System.IO.FileStream fileStream = new System.IO.FileStream(saveFileDialog.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
						{
							// The event bytes are written first and the vibration bytes directly
							// after them, so a .vlf file is the two buffers back to back. If
							// either log object is null, the file is left empty.
							if (this.logDataEvent != null && this.logDataVibration != null)
							{
								fileStream.Write(this.logDataEvent.data, 0, this.logDataEvent.data.Length);
								fileStream.Write(this.logDataVibration.data, 0, this.logDataVibration.data.Length);
							}
							fileStream.Close();
						}
					}
					else
					{
						throw new ArgumentException("Unknown 'sender'");
					}
				}
				catch (Exception ex)
				{
					if (!(ex is ArgumentException) && !(ex is ArgumentNullException) && !(ex is ArgumentOutOfRangeException) && !(ex is System.Security.SecurityException) && !(ex is System.UnauthorizedAccessException) && !(ex is System.IO.FileNotFoundException) && !(ex is System.IO.DirectoryNotFoundException) && !(ex is System.IO.IOException) && !(ex is System.NotSupportedException) && !(ex is System.IO.PathTooLongException))
					{
						throw;
					}
					System.Windows.Forms.MessageBox.Show(ex.Message);
				}
			}
		}

		private void buttonExtendedAlarmLogExport_Click(object sender, EventArgs e)
		{
			System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			saveFileDialog.OverwritePrompt = true;
			saveFileDialog.RestoreDirectory = true;
			if (this.buttonExtAlarmSave.Equals(sender))
			{
				saveFileDialog.Filter = "Extended alarm Log File *.xlf|*.xlf";
			}
			else
			{
				if (!this.buttonExtAlarmSave.Equals(sender))
				{
					throw new ArgumentException();
				}
			}
			if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				try
				{
					// The scaling factors are copied first, so the write below has an array even
					// when logDataExtAlarm is null.
					List<byte> scalingFacs = new List<byte>();
					if (this.logDataExtAlarm != null)
					{
						scalingFacs.AddRange(this.logDataExtAlarm.scalingFactors);
					}
					byte[] scalingfactors = scalingFacs.ToArray();
					if (this.buttonExtAlarmSave.Equals(sender))
					{
						using (System.IO.FileStream fileStream = new System.IO.FileStream(saveFileDialog.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
						{
							if (this.logDataExtAlarm != null)
							{
								fileStream.Write(this.logDataExtAlarm.data, 0, this.logDataExtAlarm.data.Length);
								// The scaling factor bytes are appended after the alarm data only
								// when the data is shorter than 7116 bytes; otherwise the file
								// holds the data alone.
								if (this.logDataExtAlarm.data.Length < 7116)
								{
									fileStream.Write(scalingfactors, 0, scalingfactors.Length);
								}
							}
							fileStream.Close();
						}
					}
					else
					{
						throw new ArgumentException("Unknown 'sender'");
					}
				}
				catch (Exception ex)
				{
					if (!(ex is ArgumentException) && !(ex is ArgumentNullException) && !(ex is ArgumentOutOfRangeException) && !(ex is System.Security.SecurityException) && !(ex is System.UnauthorizedAccessException) && !(ex is System.IO.FileNotFoundException) && !(ex is System.IO.DirectoryNotFoundException) && !(ex is System.IO.IOException) && !(ex is System.NotSupportedException) && !(ex is System.IO.PathTooLongException))
					{
						throw;
					}
					System.Windows.Forms.MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Rebuilds the Log tab from logData: one grid row per alarm, five fixed rows of maximum
		/// values, and the counters and stress figures.
		/// </summary>
		private void tabPageLogUpdate()
		{
			this.dataGridViewLogAlarm.Rows.Clear();
			foreach (LogDataType2 alarmEntry in this.logData.AlarmLog)
			{
				this.dataGridViewLogAlarm.Rows.Add(new object[]
				{
					alarmEntry.Time,
					alarmEntry.Duration.ToString("s"),
					alarmEntry.Type
				});
			}
			this.dataGridViewLogMaxData.Rows.Clear();
			this.dataGridViewLogMaxData.Rows.Add(new object[]
			{
				"Temp Max",
				this.logData.TempMax.Time,
				this.logData.TempMax.Value,
				this.logData.TempMax.Unit
			});
			this.dataGridViewLogMaxData.Rows.Add(new object[]
			{
				"Max Input Voltage",
				this.logData.Max_Input_Voltage.Time,
				this.logData.Max_Input_Voltage.Value,
				this.logData.Max_Input_Voltage.Unit
			});
			this.dataGridViewLogMaxData.Rows.Add(new object[]
			{
				"Idc Max",
				this.logData.IdcMax.Time,
				this.logData.IdcMax.Value,
				this.logData.IdcMax.Unit
			});
			this.dataGridViewLogMaxData.Rows.Add(new object[]
			{
				"U Ripple Max",
				this.logData.U_RippleMax.Time,
				this.logData.U_RippleMax.Value,
				this.logData.U_RippleMax.Unit
			});
			this.dataGridViewLogMaxData.Rows.Add(new object[]
			{
				"I DC Bus Max",
				this.logData.I_DC_BUSMax.Time,
				this.logData.I_DC_BUSMax.Value,
				this.logData.I_DC_BUSMax.Unit
			});
			this.textBoxLogOperationTime.Text = this.logData.TotalOperationTime.ToString();
			// DeviceStressPrc is read at indexes 1 to 9 only, so the array needs at least ten
			// entries and entry 0 is not shown. Each value is shown with two decimals, for example
			// 12.345 becomes "12.35%".
			this.textBoxLogDeviceStress1.Text = string.Format("{0:0.00}%", this.logData.DeviceStressPrc[1]);
			this.textBoxLogDeviceStress2.Text = string.Format("{0:0.00}%", this.logData.DeviceStressPrc[2]);
			this.textBoxLogDeviceStress3.Text = string.Format("{0:0.00}%", this.logData.DeviceStressPrc[3]);
			this.textBoxLogDeviceStress4.Text = string.Format("{0:0.00}%", this.logData.DeviceStressPrc[4]);
			this.textBoxLogDeviceStress5.Text = string.Format("{0:0.00}%", this.logData.DeviceStressPrc[5]);
			this.textBoxLogDeviceStress6.Text = string.Format("{0:0.00}%", this.logData.DeviceStressPrc[6]);
			this.textBoxLogDeviceStress7.Text = string.Format("{0:0.00}%", this.logData.DeviceStressPrc[7]);
			this.textBoxLogDeviceStress8.Text = string.Format("{0:0.00}%", this.logData.DeviceStressPrc[8]);
			this.textBoxLogDeviceStress9.Text = string.Format("{0:0.00}%", this.logData.DeviceStressPrc[9]);
			this.textBoxLogRippleCount.Text = this.logData.RippleCount.ToString();
			this.textBoxLogFireModeCount.Text = this.logData.FiremodeCount.ToString();
			// Total power consumption exists only from log version ver207. For older logs the box
			// and its clear button are disabled and show the log version. A value of 12.3456 is
			// shown as "12.346kWh".
			if (this.logData.Version >= Version_t.ver207)
			{
				this.textBoxLogTotalPowerConsumption.Enabled = true;
				this.buttonLogClearTotalPowerConsumption.Enabled = true;
				this.textBoxLogTotalPowerConsumption.Text = this.logData.TotalPowerConsumption.ToString("0.000kWh");
			}
			else
			{
				this.textBoxLogTotalPowerConsumption.Enabled = false;
				this.buttonLogClearTotalPowerConsumption.Enabled = false;
				this.textBoxLogTotalPowerConsumption.Text = "Not supp. in " + this.logData.Version.ToString();
			}
			// The extended logs are enabled only when both boot versions are at least 400. This
			// method never disables them itself.
			if ((ushort)this.inputRegister.AOC_BootVersion >= 400 && (ushort)this.inputRegister.MOC_BootVersion >= 400)
			{
				this.DisableExtendedLogs(false);
			}
		}

		/// <summary>
		/// One grid row per event, with its time and the two software fields, followed by the log's
		/// current and next update indexes.
		/// </summary>
		private void tabPageEventLogUpdate()
		{
			this.dataGridEventLog.Rows.Clear();
			foreach (EventLog eL in this.logDataEvent.events)
			{
				this.dataGridEventLog.Rows.Add(new object[]
				{
					eL.Time.humanTime.ToString(),
					eL.AOCSW,
					eL.MOCSW
				});
			}
			this.textBoxCurrentUpdateIndex.Text = this.logDataEvent.CurrentUpdateIndex.ToString();
			this.textBoxNextUpdateIndex.Text = this.logDataEvent.NextUpdateIndex.ToString();
		}

		private void tabPageVibrationLogUpdate()
		{
			this.dataGridVibrationLog.Rows.Clear();
			foreach (VibrationLog vibrationLog in this.logDataVibration.levels)
			{
				this.dataGridVibrationLog.Rows.Add(new object[]
				{
					vibrationLog.Level,
					vibrationLog.Duration
				});
			}
		}

		/// <summary>
		/// Fills the extended alarm header fields. The selector gets the indexes 0 to SavedLogs-1,
		/// so a selected index equals the position in ExtendedAlarmLogs that the selection handler
		/// reads.
		/// </summary>
		private void tabPageExtAlarmUpdate()
		{
			this.textBoxTimeStampExtAlarmHeader.Text = this.logDataExtAlarm.header.timeStamp.humanTime.ToString();
			this.textBoxCcfVarExtAlarmHeader.Text = this.logDataExtAlarm.header.ccfVariant;
			this.textBoxCcfVerExtAlarmHeader.Text = this.logDataExtAlarm.header.ccfVersion.ToString();
			this.textBoxMcfVarExtAlarmHeader.Text = this.logDataExtAlarm.header.mcfVariant.ToString();
			this.textBoxMcfVerExtAlarmHeader.Text = this.logDataExtAlarm.header.mcfVersion.ToString();
			this.textBoxFcfVarExtAlarmHeader.Text = this.logDataExtAlarm.header.fcfVariant.ToString();
			this.textBoxFcfVerExtAlarmHeader.Text = this.logDataExtAlarm.header.fcfVersion.ToString();
			this.textBoxSwVerExtAlarmHeader.Text = this.logDataExtAlarm.header.swVersion.ToString();
			this.textBoxLastIndexExtAlarmHeader.Text = this.logDataExtAlarm.SavedLogs.ToString();
			this.labelAlarmSelect.Font = new Font(this.labelAlarmSelect.Font, FontStyle.Bold);
			this.comboBoxAlarmNumber.Items.Clear();
			for (int i = 0; i < this.logDataExtAlarm.SavedLogs; i++)
			{
				this.comboBoxAlarmNumber.Items.Add(i);
			}
			this.dataGridViewLogAlarm.Rows.Clear();
		}

		/// <summary>
		/// Shows one extended alarm. The selector's SelectedIndex is used directly as the index
		/// into ExtendedAlarmLogs.
		/// </summary>
		private void comboBoxAlarmNumber_SelectedIndexChanged(object sender, EventArgs e)
		{
			LANNERIO.MCV.ExtAlarmLogDataBlock extAlarmLogDataBlock = this.logDataExtAlarm.ExtendedAlarmLogs[this.comboBoxAlarmNumber.SelectedIndex];
			this.textBoxAlarmTime.Text = extAlarmLogDataBlock.timeStamp.humanTime.ToString();
			// The back color is reset first, so the highlight from a relative-time alarm does not
			// stay on the next alarm shown.
			this.textBoxAlarmTime.ResetBackColor();
			if (extAlarmLogDataBlock.timeStamp.isRelativeTime)
			{
				this.textBoxAlarmTime.BackColor = Color.LightGoldenrodYellow;
			}
			this.textBoxAlarmId.Text = extAlarmLogDataBlock.alarmID.ToString();
			this.textBoxAlarmMocState.Text = extAlarmLogDataBlock.mocState.ToString();
			// igbtTemp is stored in hundredths, so 4523 is shown as 45.23.
			this.textBoxAlarmIgbtTemp.Text = ((float)extAlarmLogDataBlock.igbtTemp / 100f).ToString();
			this.textBoxAlarmRpm.Text = extAlarmLogDataBlock.rpm.ToString();
			// Each plot gets its own full-scale factor: i_max for phases A, B and C, u_input_max
			// for L1 to L3, and idc_sat and u_dcb_max for the DC-link current and voltage.
			this.tabPageExtAlarmPlotPhaseABC(this.comboBoxAlarmNumber.SelectedIndex, this.logDataExtAlarm.i_max);
			this.tabPageExtAlarmPlotPhaseL123(this.comboBoxAlarmNumber.SelectedIndex, this.logDataExtAlarm.u_input_max);
			this.tabPageExtAlarmPlotDCLinkIU(this.comboBoxAlarmNumber.SelectedIndex, this.logDataExtAlarm.idc_sat, this.logDataExtAlarm.u_dcb_max);
		}

		/// <summary>
		/// Plots the three input phases of one alarm in physical units. Each sample is multiplied
		/// by scaleFactor/32767, so full scale 32767 maps to the factor itself. For example, if the
		/// factor converts to 400, a sample of 16384 becomes about 200. A factor of 1 marks the
		/// title as not scaled.
		/// </summary>
		private void tabPageExtAlarmPlotPhaseL123(int index, SFrac16 scaleFactor)
		{
			this.plotSurfacePhaseL123.Clear();
			NPlot.Grid grid = new NPlot.Grid();
			this.plotSurfacePhaseL123.Add(grid, NPlot.PlotSurface2D.XAxisPosition.Bottom, NPlot.PlotSurface2D.YAxisPosition.Left);
			if (scaleFactor == (SFrac16)(short)1)
			{
				this.plotSurfacePhaseL123.Title += " Not scaled";
			}
			NPlot.LinePlot plotL1 = new NPlot.LinePlot();
			NPlot.LinePlot plotL2 = new NPlot.LinePlot();
			NPlot.LinePlot plotL3 = new NPlot.LinePlot();
			LANNERIO.MCV.ExtAlarmLogDataBlock[] extendedAlarmLogs = this.logDataExtAlarm.ExtendedAlarmLogs;
			double[] valuesL1 = new double[extendedAlarmLogs[index].phaseL1.Length];
			double[] valuesL2 = new double[extendedAlarmLogs[index].phaseL2.Length];
			double[] valuesL3 = new double[extendedAlarmLogs[index].phaseL3.Length];
			// The loop length comes from phaseL1, so phaseL2 and phaseL3 must be at least as long.
			for (int i = 0; i < extendedAlarmLogs[index].phaseL1.Length; i++)
			{
				valuesL1[i] = extendedAlarmLogs[index].phaseL1[i] * ((float)scaleFactor / 32767f);
				valuesL2[i] = extendedAlarmLogs[index].phaseL2[i] * ((float)scaleFactor / 32767f);
				valuesL3[i] = extendedAlarmLogs[index].phaseL3[i] * ((float)scaleFactor / 32767f);
			}
			plotL1.OrdinateData = valuesL1;
			plotL2.OrdinateData = valuesL2;
			plotL3.OrdinateData = valuesL3;
			// A fixed black vertical line is drawn at sample 20.
			NPlot.VerticalLine verticalLine = new NPlot.VerticalLine(20.0);
			verticalLine.Pen = new Pen(Color.Black, 2f);
			this.plotSurfacePhaseL123.Add(verticalLine);
			this.plotSurfacePhaseL123.Add(plotL1);
			this.plotSurfacePhaseL123.Add(plotL2);
			this.plotSurfacePhaseL123.Add(plotL3);
			plotL1.Pen = new Pen(Color.Red, 1f);
			plotL2.Pen = new Pen(Color.Blue, 1f);
			plotL3.Pen = new Pen(Color.Green, 1f);
			double max;
			double min;
			this.finMaxMinFromMultipleArrays(out max, out min, new double[][]
			{
				valuesL1,
				valuesL2,
				valuesL3
			});
			// The Y range is padded by 10% of the span on both ends. For example, min -100 and max
			// 300 give a margin of 40 and an axis from -140 to 340. Equal samples give a zero span
			// and so no padding.
			double margin = 0.1 * (max - min);
			this.plotSurfacePhaseL123.YAxis1.WorldMin = min - margin;
			this.plotSurfacePhaseL123.YAxis1.WorldMax = max + margin;
			this.plotSurfacePhaseL123.Refresh();
		}

		/// <summary>
		/// Same scaling, marker and axis padding as the L1 to L3 plot, applied to the A, B and C
		/// samples; the loop length comes from phaseA.
		/// </summary>
		private void tabPageExtAlarmPlotPhaseABC(int index, SFrac16 scaleFactor)
		{
			this.plotSurfacePhaseABC.Clear();
			NPlot.Grid grid = new NPlot.Grid();
			this.plotSurfacePhaseABC.Add(grid, NPlot.PlotSurface2D.XAxisPosition.Bottom, NPlot.PlotSurface2D.YAxisPosition.Left);
			if (scaleFactor == (SFrac16)(short)1)
			{
				this.plotSurfacePhaseABC.Title += " Not scaled";
			}
			NPlot.LinePlot plotA = new NPlot.LinePlot();
			NPlot.LinePlot plotB = new NPlot.LinePlot();
			NPlot.LinePlot plotC = new NPlot.LinePlot();
			LANNERIO.MCV.ExtAlarmLogDataBlock[] extendedAlarmLogs = this.logDataExtAlarm.ExtendedAlarmLogs;
			double[] valuesA = new double[extendedAlarmLogs[index].phaseA.Length];
			double[] valuesB = new double[extendedAlarmLogs[index].phaseB.Length];
			double[] valuesC = new double[extendedAlarmLogs[index].phaseC.Length];
			for (int i = 0; i < extendedAlarmLogs[index].phaseA.Length; i++)
			{
				valuesA[i] = extendedAlarmLogs[index].phaseA[i] * ((float)scaleFactor / 32767f);
				valuesB[i] = extendedAlarmLogs[index].phaseB[i] * ((float)scaleFactor / 32767f);
				valuesC[i] = extendedAlarmLogs[index].phaseC[i] * ((float)scaleFactor / 32767f);
			}
			plotA.OrdinateData = valuesA;
			plotB.OrdinateData = valuesB;
			plotC.OrdinateData = valuesC;
			plotA.Pen = new Pen(Color.Red, 1f);
			plotB.Pen = new Pen(Color.Blue, 1f);
			plotC.Pen = new Pen(Color.Green, 1f);
			this.plotSurfacePhaseABC.Add(plotA);
			this.plotSurfacePhaseABC.Add(plotB);
			this.plotSurfacePhaseABC.Add(plotC);
			NPlot.VerticalLine verticalLine = new NPlot.VerticalLine(20.0);
			verticalLine.Pen = new Pen(Color.Black, 2f);
			this.plotSurfacePhaseABC.Add(verticalLine);
			double max;
			double min;
			this.finMaxMinFromMultipleArrays(out max, out min, new double[][]
			{
				valuesA,
				valuesB,
				valuesC
			});
			double margin = 0.1 * (max - min);
			this.plotSurfacePhaseABC.YAxis1.WorldMin = min - margin;
			this.plotSurfacePhaseABC.YAxis1.WorldMax = max + margin;
			this.plotSurfacePhaseABC.Refresh();
		}

		/// <summary>
		/// The current and voltage share one grid object and one marker line, but each gets its own
		/// scale factor and its own padded Y range. The loop length comes from dCLinkI, so dCLinkU
		/// must be at least as long.
		/// </summary>
		private void tabPageExtAlarmPlotDCLinkIU(int index, SFrac16 IScaleFactor, SFrac16 UScaleFactor)
		{
			this.plotSurfaceDCLinkI.Clear();
			this.plotSurfaceDCLinkU.Clear();
			NPlot.Grid grid = new NPlot.Grid();
			this.plotSurfaceDCLinkI.Add(grid, NPlot.PlotSurface2D.XAxisPosition.Bottom, NPlot.PlotSurface2D.YAxisPosition.Left);
			this.plotSurfaceDCLinkU.Add(grid, NPlot.PlotSurface2D.XAxisPosition.Bottom, NPlot.PlotSurface2D.YAxisPosition.Left);
			if (IScaleFactor == (SFrac16)(short)1)
			{
				this.plotSurfaceDCLinkI.Title += " Not scaled";
			}
			if (UScaleFactor == (SFrac16)(short)1)
			{
				this.plotSurfaceDCLinkU.Title += " Not scaled";
			}
			NPlot.LinePlot plotI = new NPlot.LinePlot();
			NPlot.LinePlot plotU = new NPlot.LinePlot();
			LANNERIO.MCV.ExtAlarmLogDataBlock[] extendedAlarmLogs = this.logDataExtAlarm.ExtendedAlarmLogs;
			double[] valuesI = new double[extendedAlarmLogs[index].dCLinkI.Length];
			double[] valuesU = new double[extendedAlarmLogs[index].dCLinkU.Length];
			for (int i = 0; i < extendedAlarmLogs[index].dCLinkI.Length; i++)
			{
				valuesI[i] = extendedAlarmLogs[index].dCLinkI[i] * ((float)IScaleFactor / 32767f);
				valuesU[i] = extendedAlarmLogs[index].dCLinkU[i] * ((float)UScaleFactor / 32767f);
			}
			plotI.OrdinateData = valuesI;
			plotU.OrdinateData = valuesU;
			this.plotSurfaceDCLinkI.Add(plotI);
			this.plotSurfaceDCLinkU.Add(plotU);
			plotI.Pen = new Pen(Color.Red, 1f);
			plotU.Pen = new Pen(Color.Blue, 1f);
			NPlot.VerticalLine verticalLine = new NPlot.VerticalLine(20.0);
			verticalLine.Pen = new Pen(Color.Black, 2f);
			this.plotSurfaceDCLinkU.Add(verticalLine);
			this.plotSurfaceDCLinkI.Add(verticalLine);
			double max;
			double min;
			this.finMaxMinFromMultipleArrays(out max, out min, new double[][]
			{
				valuesI
			});
			double margin = 0.1 * (max - min);
			this.plotSurfaceDCLinkI.YAxis1.WorldMin = min - margin;
			this.plotSurfaceDCLinkI.YAxis1.WorldMax = max + margin;
			this.finMaxMinFromMultipleArrays(out max, out min, new double[][]
			{
				valuesU
			});
			margin = 0.1 * (max - min);
			this.plotSurfaceDCLinkU.YAxis1.WorldMin = min - margin;
			this.plotSurfaceDCLinkU.YAxis1.WorldMax = max + margin;
			this.plotSurfaceDCLinkI.Refresh();
			this.plotSurfaceDCLinkU.Refresh();
		}

		/// <summary>
		/// The overall maximum and minimum across all the given arrays. LINQ's Max and Min throw on
		/// an empty array, so every array needs at least one sample.
		/// </summary>
		private void finMaxMinFromMultipleArrays(out double max, out double min, params double[][] arrays)
		{
			max = arrays.Max((double[] a) => a.Max<double>());
			min = arrays.Min((double[] a) => a.Min<double>());
		}

		private void tabPageConfigureInit()
		{
			// The Configure tab is first populated for version value 200. The drive type handler
			// is then run with a null sender so the dependent widgets match.
			this.tabPageConfigurePopultate((Version_t)(ushort)200);
			this.NumericUpDownConfigureDriveTypeValueChanged(null, null);
		}
	}
}
