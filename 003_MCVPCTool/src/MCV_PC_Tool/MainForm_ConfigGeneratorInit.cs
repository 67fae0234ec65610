/*
 * Backs the motor/fan configuration grid and the config generator tab of the main form. One method
 * re-lays out a single grid row whenever its data type changes: it chooses which cells are
 * editable, gray or pre-filled, and writes the parsed type back into ControllerMotorFanUserConfig.
 * The generator init creates the PM and AC calculation objects, fills the motor type combo and
 * placeholder charts, subscribes to gain-change events and builds the power-size chooser from
 * matching motor and fan files on disk. The two chart methods read the current PM or AC
 * calculation object and redraw the current-controller step response. AccessLevel decides both
 * cell editability and whether the generator tab is kept.
 */
namespace MCV_PC_Tool
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.IO;
	using System.Windows.Forms;
	using System.Windows.Forms.DataVisualization.Charting;
	using LANNERIO.DV.Common;
	using LANNERIO.MCV;
	using System.Configuration;

	public partial class MainForm : Form
	{
		#region ConfigVariants Editor

		/// <summary>
		/// Rebuilds the cells of grid row index to match its ColumnDataType value, and stores the
		/// resolved type in ControllerMotorFanUserConfig.ContentDescriptions at the same index, so
		/// grid row and description list must stay index-aligned. Editable cells are white and
		/// locked cells gray. Most editable cells are writable only at the OJINTERN access level,
		/// while ColumnValue stays writable for the value types.
		/// </summary>
		private void DataGridViewMotorFanConfig_CellDataTypeChangedUpdate(int index, bool update = true)
		{
			// Locked look: the transparent foreground hides any text left in the cell, and
			// NullValue null makes an empty cell show nothing rather than a type-specific
			// placeholder.
			var Gray = new DataGridViewCellStyle()
			{
				ForeColor = Color.Transparent,
				BackColor = Color.Gray,

				NullValue = null // this solves it!
			};
			var White = new DataGridViewCellStyle()
			{
				ForeColor = Color.Black,
				BackColor = Color.White,

				NullValue = null // this solves it!
			};
			Config_t.DataType type;
			// Calls ToString on the cell value directly, so the row must already have a non-null
			// ColumnDataType value. Enum.TryParse accepts a member name such as "U16" or a numeric
			// string.
			if (Enum.TryParse(this.dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDataType"].Value.ToString(), out type))
			{
				this.ControllerMotorFanUserConfig.ContentDescriptions[index].DataType = type;
			}
			else
			{
				// An unparsable type falls back to S8, and the fallback is also written into the
				// description so the model and the grid agree.
				type = LANNERIO.MCV.Config_t.DataType.S8;
				this.ControllerMotorFanUserConfig.ContentDescriptions[index].DataType = type;
			}

			// Raised before any cell is touched and cleared after the switch, so code that checks
			// this flag can tell these programmatic cell writes apart from user edits.
			this.ConfigEdit_DoNotHandleValueChange = true;

			switch (type)
			{
				// A bit entry has a fixed false..true range: Max and Min are locked and show true
				// and false. ColumnBit is editable instead, and ColumnValue and
				// ColumnDefault_Value become checkboxes.
				case Config_t.DataType.Bit:
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].ReadOnly = true;
					// The cell is cleared to null before the boolean is written, following the
					// load order the grid comment asks for.
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Value = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Value = false;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = null;
					// Assigning a new cell object replaces the old cell, so styles set on the
					// previous cell do not carry over. The checkbox stores the strings "True" and
					// "False" as its true and false values, and it starts at "False".
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"] = new DataGridViewCheckBoxCell()
					{
						FalseValue = false.ToString(),
						TrueValue = true.ToString(),
						Value = false.ToString(),
						Style = { Alignment = DataGridViewContentAlignment.MiddleCenter },
					};
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].ReadOnly = false;

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"] = new DataGridViewCheckBoxCell()
					{
						FalseValue = false.ToString(),
						TrueValue = true.ToString(),
						Value = false.ToString(),
						Style = { Alignment = DataGridViewContentAlignment.MiddleCenter },
					};
					// After the checkbox is in place, the default cell is set to the boolean false
					// rather than the string used in the initializer.
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = false;
					break;
				// Plain numeric types use Max, Min, Resolution and Unit and have no bit column.
				// Max and Min are not reset here, so they keep whatever values the row already
				// held.
				case Config_t.DataType.Frac16:
				case Config_t.DataType.SFrac16:
				case Config_t.DataType.S8:
				case Config_t.DataType.S16:
				case Config_t.DataType.S32:
				case Config_t.DataType.U8:
				case Config_t.DataType.U16:
				case Config_t.DataType.U32:
				case Config_t.DataType.U24:
				case Config_t.DataType.U4:
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = null;
					// ColumnValue becomes a text cell that starts empty and can always be edited,
					// whatever the access level.
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = "";
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].ReadOnly = false;

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = "";
					break;
				// A Variant row takes its range from ControllerConfigVariant.MaxValue and MinValue
				// and locks it. Only Unit stays open for editing at OJINTERN level.
				case Config_t.DataType.Variant:
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Value = ControllerConfigVariant.MaxValue;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Value = ControllerConfigVariant.MinValue;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = "";

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = "";
					break;
				// Same layout as the Variant case, with the fixed range taken from
				// MotorFanConfigVariant instead.
				case Config_t.DataType.MotorFanConfigVariant:
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Value = MotorFanConfigVariant.MaxValue;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Value = MotorFanConfigVariant.MinValue;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = "";

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = "";
					break;
				// Same layout again, with the fixed range taken from UserConfigVariant.
				case Config_t.DataType.UserConfigVariant:
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Value = UserConfigVariant.MaxValue;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Value = UserConfigVariant.MinValue;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = "";

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = "";
					break;
				// An info text row opens every descriptive column, Bit through Unit, to OJINTERN
				// editing, and its value cell is a writable text cell.
				case Config_t.DataType.InfoText:
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Style = White;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].ReadOnly = !(this.AccessLevel == MainForm.AccessLevel_t.OJINTERN);

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = "";
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].ReadOnly = false;

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = "";
					break;
				// An Unknown type locks and grays every column, including both value cells.
				case Config_t.DataType.Unknown:
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].ReadOnly = true;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].ReadOnly = true;

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"] = new DataGridViewTextBoxCell();
					// The style is set on the new cell object after the replacement, because the
					// old cell's style was discarded with it.
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = "";
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].ReadOnly = true;

					// issue in datagrid - values have to be loaded in this order
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = null;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"] = new DataGridViewTextBoxCell();
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Style = Gray;
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = "";
					dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].ReadOnly = true;
					break;
				// Reached only for a DataType member that no case handles. The exception leaves
				// the method before the do-not-handle flag is cleared.
				default:
					throw new ArgumentException();
			}
			this.ConfigEdit_DoNotHandleValueChange = false;

			// With update false, the row is changed but not repainted, and the caller is left to
			// refresh the grid.
			if (update)
			{
				dataGridViewMotorFanConfig.Refresh();
			}
		}

		#endregion

		#region Generator Config
		/// <summary>
		/// The numeric values go into the motor type combo as ushort and are compared back as
		/// ushort, so the member values themselves carry meaning.
		/// </summary>
		private enum MotorType // values specified in PWR CTRL Board Manual
		{
			PM = 1,
			AC = 2,
			LinMot = 3,
		}

		/// <summary>
		/// True = AC / False = PM
		/// </summary>
		private bool ConfigGeneratorUsingAC
		{
			get
			{
				// Unboxes SelectedItem as ushort, so the combo must have a selection holding a
				// ushort. Both PM and LinMot give false.
				return ((ushort)comboBoxConfigGeneratorMotorType.SelectedItem == (ushort)MotorType.AC);
			}
		}

		/// <summary>
		/// Removes the generator tab from tabControlMain unless AccessLevel is OJINTERN,
		/// Engineer_Plus or Engineer. Once the tab is removed, this method does not add it back.
		/// </summary>
		private void ConfigGeneratorApplyAccessLevel()
		{
			if (AccessLevel != MainForm.AccessLevel_t.OJINTERN)
			{
				if (AccessLevel != MainForm.AccessLevel_t.Engineer_Plus)
				{
					if (AccessLevel != MainForm.AccessLevel_t.Engineer)
					{
						tabControlMain.TabPages.Remove(tabPageConfigGenerator);
					}
				}
			}
		}

		/// <summary>
		/// Sets up the generator tab in a fixed order. The PM and AC calculation objects are
		/// created first, because the sanity checks, event subscriptions and text box syncs below
		/// all use them.
		/// </summary>
		private void tabPageComputeConfigGeneratorInit()
		{
			// Init mfccs
			configGenerator_mfccs_PM = new ConfigCalc_PM();
			configGenerator_mfccs_AC = new ConfigCalc_AC();

			// Init Motor Type Combobox
			comboBoxConfigGeneratorMotorType.DataSource = ConfigGeneratorMotorTypeList;
			// The list is bound to the combo before it is filled. The order of the adds sets the
			// combo order, so index 0 selects PM.
			ConfigGeneratorMotorTypeList.Add((ushort)MotorType.PM);
			ConfigGeneratorMotorTypeList.Add((ushort)MotorType.AC);
			ConfigGeneratorMotorTypeList.Add((ushort)MotorType.LinMot);
			comboBoxConfigGeneratorMotorType.SelectedIndex = 0;

			// Init IReg Graf
			chartConfigGeneratorIRegResponse.Series.Clear();
			chartConfigGeneratorIRegResponse.Series.Add(new Series()
			{
				Name = "Current Controller Iq Stepresponse",
				Color = Color.Blue,
				IsXValueIndexed = false,
				ChartType = SeriesChartType.Line,
			});
			chartConfigGeneratorIRegResponse.Series.Add(new Series()
			{
				Name = "Current Controller Id Stepresponse",
				Color = Color.Green,
				IsXValueIndexed = false,
				ChartType = SeriesChartType.Line
			});

			// Placeholder curve: 120 points 0.1 ms apart, with x running from 0 to 0.0119 s, drawn
			// as a flat line at 1.2 until real parameters are plotted.
			int points = 120;
			for (int t_index = 0; t_index < points; t_index++)
			{
				double t = (double)t_index * 0.0001;
				if (!Double.IsInfinity(t) && !Double.IsNaN(t))
				{
					chartConfigGeneratorIRegResponse.Series["Current Controller Iq Stepresponse"].Points.AddXY(t, 1.2);
				}
			}

			// Init Sreg Graf
			chartConfigGeneratorSpeedRegulatorResponse.Series.Clear();
			chartConfigGeneratorSpeedRegulatorResponse.Series.Add(new Series()
			{
				Name = "Speed Reg. Step Response",
				Color = Color.Blue,
				IsXValueIndexed = false,
				ChartType = SeriesChartType.Line
			});

			// Speed regulator placeholder: 140 points at 0.1 steps, with x running from 0 to 13.9,
			// drawn as a flat line at 1.4.
			points = 140;
			for (int omega_index = 0; omega_index < points; omega_index++)
			{
				double omega = (double)omega_index * 0.1;
				if (!Double.IsInfinity(omega) && !Double.IsNaN(omega))
				{
					chartConfigGeneratorSpeedRegulatorResponse.Series["Speed Reg. Step Response"].Points.AddXY(omega, 1.4);
				}
			}

			ConfigGeneratorSanityCheck_PM();
			ConfigGeneratorSanityCheck_AC();

			// All four current-gain change events of both calculation objects route to the same
			// handler, TrackBarValueChangedConfigGenerator. These subscriptions are made only
			// after the sanity checks have run.
			configGenerator_mfccs_PM.IReg_gain_dChangedEventHandler += TrackBarValueChangedConfigGenerator;
			configGenerator_mfccs_PM.IReg_gain_qChangedEventHandler += TrackBarValueChangedConfigGenerator;
			configGenerator_mfccs_AC.IReg_gain_dChangedEventHandler += TrackBarValueChangedConfigGenerator;
			configGenerator_mfccs_AC.IReg_gain_qChangedEventHandler += TrackBarValueChangedConfigGenerator;

			// Init Motor and Fan Config Textboxes
			TextBoxConfigGeneratorSyncFromStruct_PM(null);
			// Init Default Config List for connected default power sizes
			InitDefaultConfigList_PM();

			// The AC text boxes and default list are set up after the PM ones. Both default-list
			// methods assign the same powerSizeChooser field.
			TextBoxConfigGeneratorSyncFromStruct_AC(null);
			// Init Default Config List for connected default power sizes
			InitDefaultConfigList_AC();

			// Deactivate Generator Gui
			ConfigGeneratorSetActive(false);
		}

		/// <summary>
		/// Init list of standard drives
		/// </summary>
		private void InitDefaultConfigList_PM()
		{
			// Builds the power-size chooser entries from pairs of motor (.mcf) and fan (.fcf)
			// files found under the Motor and Fan subfolders of the ConfigGeneratorDefaultPath app
			// setting. The chooser is created only when both folders could be listed.
			List<ConfigGeneratorPowersizeChooser.PowerSizeStruct> liste = new List<ConfigGeneratorPowersizeChooser.PowerSizeStruct>();

			// search for available .mcf and .fcf files
			bool file_found = false;
			string[] all_mcf_file_names = new string[0];
			string[] all_fcf_file_names = new string[0];

			try
			{
				// If the setting is missing, AppSettings returns null and Path.Combine throws; a
				// missing folder also throws. Either case is caught below, and no chooser is
				// built.
				all_mcf_file_names = Directory.GetFiles (Path.Combine(ConfigurationManager.AppSettings
					["ConfigGeneratorDefaultPath"], "Motor"), "*_???.mcf");
				all_fcf_file_names = Directory.GetFiles (Path.Combine(ConfigurationManager.AppSettings
					["ConfigGeneratorDefaultPath"], "Fan"), "*_???.fcf");

				file_found = true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}

			if (file_found)
			{
				// Sorting both name arrays lines up files that share a base name, because the
				// pairing below is by position and not by lookup.
				Array.Sort(all_mcf_file_names);
				Array.Sort(all_fcf_file_names);

				// Runs up to the shorter of the two file lists. Unpaired files at the end of the
				// longer list are ignored.
				for (int i = 0; i < all_mcf_file_names.Length && i < all_fcf_file_names.Length; i++)
				{
					string mcf_file_noPath = Path.GetFileName(all_mcf_file_names[i]);
					string fcf_file_noPath = Path.GetFileName(all_fcf_file_names[i]);
	
					// Reloads the PM descriptor on every pass, then copies
					// configConfigGeneratorMotor_PM's content descriptions into config, so the
					// motor file data can be read by field name.
					ConfigGeneratorLoadDescriptor_PM();
					Config_t config = default(Config_t);
					config.ContentDescriptions = configConfigGeneratorMotor_PM.ContentDescriptions;

					// Strips the last eight characters, the "_NNN.ext" part of the file pattern,
					// from both file names and compares what is left. For example, Drive12_001.mcf
					// and Drive12_007.fcf both become Drive12 and are paired.
					if (mcf_file_noPath.Substring(0, mcf_file_noPath.Length - 8) == fcf_file_noPath.Substring(0, fcf_file_noPath.Length - 8))	//mixing defaults by filename
					{
						// The flag is reused here for a new purpose: it now tracks whether this
						// pair's motor file loaded. A file that fails to load shows a message and
						// is skipped instead of aborting the list.
						file_found = false;

						ConfigGeneratorPowersizeChooser.PowerSizeStruct ps = new ConfigGeneratorPowersizeChooser.PowerSizeStruct();
						ps.FanConfigFilename = all_fcf_file_names[i];
						ps.MotorConfigFilename = all_mcf_file_names[i];

						try
						{
							config.Data = LANNERIO.MCV.Config_t.LoadConfig(all_mcf_file_names[i]);
							file_found = true;
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message);
						}

						if (file_found)
						{
							// The entry's display name is the ushort field read from the motor
							// file, formatted with "0 W", so a value of 750 shows as "750 W".
							ps.Name = config.GetData<ushort>("pwr _max", 1).ToString("0 W");
							liste.Add(ps);
						}
					}
				}

				powerSizeChooser = new ConfigGeneratorPowersizeChooser(liste);
			}
		}

		/// <summary>
		/// Init list of standard drives
		/// </summary>
		private void InitDefaultConfigList_AC()
		{
			// Same file pairing and naming as InitDefaultConfigList_PM, except that each pass
			// loads the AC descriptor and takes its content descriptions from
			// configConfigGeneratorMotor_AC.
			List<ConfigGeneratorPowersizeChooser.PowerSizeStruct> liste = new List<ConfigGeneratorPowersizeChooser.PowerSizeStruct>();

			// search for available .mcf and .fcf files
			bool file_found = false;
			string[] all_mcf_file_names = new string[0];
			string[] all_fcf_file_names = new string[0];

			try
			{
				all_mcf_file_names = Directory.GetFiles (Path.Combine(ConfigurationManager.AppSettings
					["ConfigGeneratorDefaultPath"], "Motor"), "*_???.mcf");
				all_fcf_file_names = Directory.GetFiles (Path.Combine(ConfigurationManager.AppSettings
					["ConfigGeneratorDefaultPath"], "Fan"), "*_???.fcf");

				file_found = true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}

			if (file_found)
			{
				Array.Sort(all_mcf_file_names);
				Array.Sort(all_fcf_file_names);

				for (int i = 0; i < all_mcf_file_names.Length && i < all_fcf_file_names.Length; i++)
				{
					string mcf_file_noPath = Path.GetFileName(all_mcf_file_names[i]);
					string fcf_file_noPath = Path.GetFileName(all_fcf_file_names[i]);
	
					// Reloads the AC descriptor on every pass, before
					// configConfigGeneratorMotor_AC's descriptions are copied into config.
					ConfigGeneratorLoadDescriptor_AC();
					Config_t config = default(Config_t);
					config.ContentDescriptions = configConfigGeneratorMotor_AC.ContentDescriptions;

					if (mcf_file_noPath.Substring(0, mcf_file_noPath.Length - 8) == fcf_file_noPath.Substring(0, fcf_file_noPath.Length - 8))
					{
						file_found = false; 

						ConfigGeneratorPowersizeChooser.PowerSizeStruct ps = new ConfigGeneratorPowersizeChooser.PowerSizeStruct();
						ps.FanConfigFilename = all_fcf_file_names[i];
						ps.MotorConfigFilename = all_mcf_file_names[i];

						try
						{
							config.Data = LANNERIO.MCV.Config_t.LoadConfig(all_mcf_file_names[i]);
							file_found = true;
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message);
						}

						if (file_found)
						{
							ps.Name = config.GetData<ushort>("pwr _max", 1).ToString("0 W");
							liste.Add(ps);
						}
					}
				}

				powerSizeChooser = new ConfigGeneratorPowersizeChooser(liste);
			}
		}
		#endregion

		#region Generator Chart
		/// <summary>
		/// Redraws both current step responses on the shared current-response chart using the AC
		/// model. The inductance passed is L_s times Sigma, and the time axis covers 120 samples
		/// 0.1 ms apart, up to 11.9 ms.
		/// </summary>
		private void DrawIRegResponseGraf_AC()
		{
			var ch = this.chartConfigGeneratorIRegResponse;

			bool drawId = false;
			bool drawIq = false;

			// A curve is drawn only when both L_s and R_s are nonzero; otherwise its series is
			// left empty.
			if ((this.configGenerator_mfccs_AC.L_s != 0) && (this.configGenerator_mfccs_AC.R_s != 0))
			{
				drawId = true;
			}

			if ((this.configGenerator_mfccs_AC.L_s != 0) && (this.configGenerator_mfccs_AC.R_s != 0))
			{
				drawIq = true;
			}

			ch.Series.Clear();
			ch.Series.Add(new Series()
			{
				Name = "Current Controller Id Stepresponse",
				Color = Color.Blue,
				IsXValueIndexed = false,
				ChartType = SeriesChartType.Line
			});
			ch.Series.Add(new Series()
			{
				Name = "Current Controller Iq Stepresponse",
				Color = Color.Green,
				IsXValueIndexed = false,
				ChartType = SeriesChartType.Line
			});

			int points = 120;
			for (int t_index = 0; t_index < points; t_index++)
			{
				double t = (double)t_index / 10000;
				// The inductance is L_s scaled by Sigma. For example, L_s of 0.01 with Sigma of
				// 0.1 gives 0.001.
				double L_sigma = this.configGenerator_mfccs_AC.L_s * this.configGenerator_mfccs_AC.Sigma;
				double stepResponseValueId = ConfigCalc_AC.IRegStepresponseFunction(this.configGenerator_mfccs_AC.IReg_Kp_d, 
																					this.configGenerator_mfccs_AC.IReg_Ki_d,
					this.configGenerator_mfccs_AC.R_s, L_sigma, t);
				double stepResponseValueIq = ConfigCalc_AC.IRegStepresponseFunction(this.configGenerator_mfccs_AC.IReg_Kp_q, 
																					this.configGenerator_mfccs_AC.IReg_Ki_q, 
					this.configGenerator_mfccs_AC.R_s, L_sigma, t);
				// Points that come out infinite or NaN are dropped rather than added, so a curve
				// can have gaps but the chart never receives a value it cannot plot.
				if (!Double.IsInfinity(t) && !Double.IsNaN(t))
				{
					if (drawId && !Double.IsInfinity(stepResponseValueId) && !Double.IsNaN(stepResponseValueId))
					{
						ch.Series["Current Controller Id Stepresponse"].Points.AddXY(t, stepResponseValueId);
					}

					if (drawIq && !Double.IsInfinity(stepResponseValueIq) && !Double.IsNaN(stepResponseValueIq))
					{
						ch.Series["Current Controller Iq Stepresponse"].Points.AddXY(t, stepResponseValueIq);
					}
				}
			}
		}

		/// <summary>
		/// Redraws both current step responses for the PM model, using L_d for the d axis and L_q
		/// for the q axis with the shared resistance R, over a time window chosen from L_max/R.
		/// </summary>
		private void DrawIRegResponseGraf_PM()
		{
			var ch = this.chartConfigGeneratorIRegResponse;

			bool drawId = false;
			bool drawIq = false;

			// The d curve needs L_d and R nonzero, and the q curve needs L_q and R nonzero. Each
			// flag is decided on its own.
			if ((this.configGenerator_mfccs_PM.L_d != 0) && (this.configGenerator_mfccs_PM.R != 0))
			{
				drawId = true;
			}

			if ((this.configGenerator_mfccs_PM.L_q != 0) && (this.configGenerator_mfccs_PM.R != 0))
			{
				drawIq = true;
			}

			ch.Series.Clear();
			ch.Series.Add(new Series()
			{
				Name = "Current Controller Id Stepresponse",
				Color = Color.Blue,
				IsXValueIndexed = false,
				ChartType = SeriesChartType.Line
			});
			ch.Series.Add(new Series()
			{
				Name = "Current Controller Iq Stepresponse",
				Color = Color.Green,
				IsXValueIndexed = false,
				ChartType = SeriesChartType.Line
			});

			// The default window is 12 ms. A time constant L_max/R below 1 ms narrows it to 1.2
			// ms. For example, L_max 0.0005 with R 1 gives 0.0005, so the short window is used.
			// With R zero and L_max positive, the ratio is infinity and the 12 ms window stays.
			double upperLimit = 0.012;
			if((configGenerator_mfccs_PM.L_max / configGenerator_mfccs_PM.R) < 0.001)
			{
				upperLimit = 0.0012;
				// Both window choices pair with a tick interval one tenth of a millisecond or one
				// millisecond, giving twelve axis intervals either way.
				ch.ChartAreas["ChartArea1"].AxisX.Interval = 0.0001;	//seems to be a scaling issue
			}
			else
			ch.ChartAreas["ChartArea1"].AxisX.Interval = 0.001;	//seems to be a scaling issue
			// The step is upperLimit/360, about 3.33e-5 s for the 12 ms window. Because t is
			// summed in floating point, the sample count can come out at 360 or 361.
			for (double t_index = 0; t_index < upperLimit; t_index  += upperLimit/360)
			{
				double t = t_index;
				double stepResponseValueId = ConfigCalc_PM.IRegStepresponseFunction(
					configGenerator_mfccs_PM.IReg_Kp_d,
					configGenerator_mfccs_PM.IReg_Ki_d,
					configGenerator_mfccs_PM.R,
					this.configGenerator_mfccs_PM.L_d,
					t);
				double stepResponseValueIq = ConfigCalc_PM.IRegStepresponseFunction(
					configGenerator_mfccs_PM.IReg_Kp_q,
					configGenerator_mfccs_PM.IReg_Ki_q,
					configGenerator_mfccs_PM.R,
					this.configGenerator_mfccs_PM.L_q,
					t);
				if (!Double.IsInfinity(t) && !Double.IsNaN(t))
				{
					if (drawId && !Double.IsInfinity(stepResponseValueId) && !Double.IsNaN(stepResponseValueId))
					{
						ch.Series["Current Controller Id Stepresponse"].Points.AddXY(t, stepResponseValueId);
					}

					if (drawIq && !Double.IsInfinity(stepResponseValueIq) && !Double.IsNaN(stepResponseValueIq))
					{
						ch.Series["Current Controller Iq Stepresponse"].Points.AddXY(t, stepResponseValueIq);
					}
				}
			}

			// Marks the chart for repaint so the rebuilt series become visible.
			ch.Invalidate();
		}
		#endregion
	}
}
