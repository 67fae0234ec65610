/*
 * Keeps the Motor/Fan configuration grid in step with the ControllerMotorFanUserConfig object,
 * whose ContentDescriptions hold one entry per grid row at the same index. Button handlers load a
 * descriptor file chosen by which button was pressed and hand the transfer to the shared
 * background-worker start handler. Grid events copy edited cells into the matching description and
 * render the row back, so parsed or defaulted values show in the grid. Every write from the config
 * into the grid runs with ConfigEdit_LoadingConfigDiscriptor set, and value-only refreshes also
 * set ConfigEdit_DoNotHandleValueChange, so CellValueChanged does not copy those writes back.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using LANNERIO.MCV;
using LANNERIO.DV.Common;
using log4net;
using System.Configuration;
using LANNERIO.Forms;
using System.Drawing;
using System.Resources;
using System.Media;

namespace MCV_PC_Tool
{
    public partial class MainForm : Form
    {
        #region Motor/Fan Config
        /// <summary>
        /// Shared click handler for the three "get config" buttons. The sender picks which
        /// descriptor setting is appended to the ConfigPath folder, and the loaded description
        /// replaces ControllerMotorFanUserConfig before the background worker is started with the
        /// same sender. If the sender matches none of the three buttons, no descriptor is loaded
        /// but the worker is still started.
        /// </summary>
        private void ButtonMotorFanConfig_GetConfigFromMCVClick(object sender, EventArgs e)
        {
            // The file name box is cleared first because the config now comes from the device
            // rather than from a file.
            textBoxMotorFanConfigFileName.Text = "";
            try
            {
                // The folder and the file name both come from the application's appSettings,
                // joined with a backslash separator.
                string descriptorPath = ConfigurationManager.AppSettings["ConfigPath"] + "\\";

                if (buttonMotorFanConfigGetControllerConfig.Equals(sender))
                {//Fan/Motor controller
                    descriptorPath += ConfigurationManager.AppSettings["ControllerConfigDescriptorFile"];
                    ControllerMotorFanUserConfig = Config_t.LoadConfigDescription(descriptorPath);
                }
                else if (buttonMotorFanConfigGetGridConfig.Equals(sender))
                {//Grid configuration
                    descriptorPath += ConfigurationManager.AppSettings["GridConfigDescriptorFile"];
                    ControllerMotorFanUserConfig = Config_t.LoadConfigDescription(descriptorPath);
                }
                else if (buttonMotorFanConfigGetUserConfig.Equals(sender))
                {//User configuration
                    descriptorPath += ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion1"];
                    ControllerMotorFanUserConfig = Config_t.LoadConfigDescription(descriptorPath);
                }

                //Do the update of the config
                ButtonStartBackgroundWorkerClick(sender, e);
            }
            catch (Exception ex)
            {
                // Only the listed argument, I/O and invalid-operation errors are shown to the user
                // in a message box; any other exception propagates to the caller unchanged.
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

        /// <summary>
        /// Starts a send only when a description has been loaded or built; with null
        /// ContentDescriptions there is nothing for the worker to transmit.
        /// </summary>
        private void ButtonMotorFanConfig_SendConfigToMCVClick(object sender, EventArgs e)
        {
            if (ControllerMotorFanUserConfig.ContentDescriptions == null)
            {
                MessageBox.Show("There is no config present to send");
                return;
            }
            ButtonStartBackgroundWorkerClick(sender, e);
        }

        /// <summary>
        /// Inserts one empty description and one grid row at the same position, so the two lists
        /// stay index-aligned. With a current row, the new line goes after it. If the current row
        /// is the new-row placeholder, the line goes before the placeholder. With no current row,
        /// it goes at 0 when the placeholder is the only row, and otherwise just before the last
        /// row.
        /// </summary>
        private void ButtonMotorFanConfigDescriptorInsertLineClick(object sender, EventArgs e)
        {
            int index = 0;
            if (dataGridViewMotorFanConfig.CurrentRow != null)
            {
                // Example: a current row at index 2 gives an insertion index of 3.
                index = dataGridViewMotorFanConfig.CurrentRow.Index + 1;
                if (dataGridViewMotorFanConfig.CurrentRow.IsNewRow && dataGridViewMotorFanConfig.Rows.Count > 1)
                {
                    // The placeholder is always last. Stepping back one puts the inserted row in
                    // the placeholder's slot, which pushes the placeholder down.
                    index--;
                }
            }
            else if (dataGridViewMotorFanConfig.Rows.Count == 1 && dataGridViewMotorFanConfig.Rows[0].IsNewRow)
            {
                index = 0;
            }
            else
            {
                index = dataGridViewMotorFanConfig.Rows.Count - 1;
            }

            // The config entry is inserted before the grid row so that any row render triggered by
            // the grid insert finds a description at that index.
            ControllerMotorFanUserConfig.Insert(index);
            dataGridViewMotorFanConfig.Rows.Insert(index, 1);

            // Every row from the insertion point to the end is re-rendered, because each later
            // description shifted down by one and the grid cells would otherwise show the old
            // order.
            for (; index < ControllerMotorFanUserConfig.ContentDescriptions.Length; index++)
            {
                MotorFanConfig_CopyConfigDescriptionToGridView(index, "");
            }
        }

        /// <summary>
        /// Copies one edited cell into its description and then re-renders the whole row, so a
        /// value that failed to parse shows the default or zero that was actually stored. Header
        /// events (row -1) and changes made while the grid is being filled from the config are
        /// ignored.
        /// </summary>
        private void DataGridViewMotorFanConfig_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1 && !ConfigEdit_LoadingConfigDiscriptor)
            {
                if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnName")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnName");
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnOffset")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnOffset");
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnBit")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnBit");
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnDataType")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnDataType");
                    // A data type change can make the stored value, min, max and default need a
                    // different type. The row's type-dependent update runs between storing the new
                    // type and re-rendering the row.
                    DataGridViewMotorFanConfig_CellDataTypeChangedUpdate(e.RowIndex, true);
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnResolution")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnResolution");
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnValue")
                {
                    // This flag is set while MotorFanConfig_CopyConfigToGridView rewrites every
                    // value cell. Without it, each of those writes would restart the full refresh.
                    if (!ConfigEdit_DoNotHandleValueChange)
                    {
                        DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnValue");
                        // After one value is stored, the value cells of all rows are rewritten
                        // from the config, and then this row is fully rendered.
                        MotorFanConfig_CopyConfigToGridView();
                        MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                    }
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnMin")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnMin");
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnMax")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnMax");
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnDefault_Value")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnDefault_Value");
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnUnit")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnUnit");
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnDescription")
                {
                    DataGridViewMotorFanConfig_CopyToConfigDescription(e.RowIndex, "ColumnDescription");
                    MotorFanConfig_CopyConfigDescriptionToGridView(e.RowIndex, "");
                }
                else
                {
                    // A column not named here throws, so a column added to the grid needs its own
                    // branch both here and in the copy methods.
                    throw new ArgumentException("Unknown Column");
                }
            }
        }

        private void DataGridViewMotorFanConfig_UserAddedRow(object sender, DataGridViewRowEventArgs e)
        {

            // the added row is the one after the last description (Mono raises this already when the new row is entered, with e.Row being that row)
            int index = Math.Min(e.Row.Index, ControllerMotorFanUserConfig.ContentDescriptions == null ? 0 : ControllerMotorFanUserConfig.ContentDescriptions.Length);
            // The description is inserted at the clamped index and immediately rendered into the
            // new row, which keeps row N and description N paired.
            ControllerMotorFanUserConfig.Insert(index);
            MotorFanConfig_CopyConfigDescriptionToGridView(index, "");
        }

        private void DataGridViewMotorFanConfigUserDeletingRow(object sender, DataGridViewRowCancelEventArgs e)
        {
            // The matching description is removed before the grid drops the row. The deletion is
            // never cancelled, so the two lists shrink together.
            ControllerMotorFanUserConfig.RemoveRange(e.Row.Index, 1);
        }

        /// <summary>
        /// Rejects text that the copy methods could not store for this column. Empty text is always
        /// accepted, and so is any Name, because empty cells are treated later as defaults. A
        /// rejected edit is reverted with a beep.
        /// </summary>
        private void DataGridViewMotorFanConfig_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.FormattedValue.ToString() != "" && !(dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnName"))
            {
                if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnOffset")
                {
                    int temp;
                    // The offset must fit an int.
                    if (!int.TryParse(e.FormattedValue.ToString(), out temp))
                    {
                        e.Cancel = true;
                    }
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnBit")
                {
                    byte temp;
                    // The bit must parse as a byte, which means 0 to 255.
                    if (!byte.TryParse(e.FormattedValue.ToString(), out temp))
                    {
                        e.Cancel = true;
                    }
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnDataType")
                {
                    Config_t.DataType temp;
                    // The data type must parse as a Config_t.DataType name. Enum.TryParse also
                    // accepts numeric strings.
                    if (!Enum.TryParse<Config_t.DataType>(e.FormattedValue.ToString(), out temp))
                    {
                        e.Cancel = true;
                    }
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnResolution")
                {
                    float resolution;
                    // The resolution must be a float greater than zero. Zero and negative values
                    // are rejected along with unparsable text.
                    if (!float.TryParse(e.FormattedValue.ToString(), out resolution) || resolution <= 0f)
                    {
                        e.Cancel = true;
                    }
                }
                else if (dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnValue" ||
                    dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnMin" ||
                    dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnMax" ||
                    dataGridViewMotorFanConfig.Columns[e.ColumnIndex].Name == "ColumnDefault_Value")
                {
                    // Value, min, max and default are checked against the row's current data type
                    // cell. If that cell is empty or unparsable, no check is made and the copy
                    // step later falls back to a default.
                    Config_t.DataType dataType;
                    if (dataGridViewMotorFanConfig.Rows[e.RowIndex].Cells["ColumnDataType"].Value != null &&
                        Enum.TryParse<Config_t.DataType>(dataGridViewMotorFanConfig.Rows[e.RowIndex].Cells["ColumnDataType"].Value.ToString(), out dataType))
                    {
                        try
                        {
                            // Each case only calls the Parse of the matching type and discards the
                            // result. Out-of-range or malformed text throws and lands in the
                            // catch; for example, 300 fails for U8 and -1 fails for U16.
                            switch (dataType)
                            {
                                case Config_t.DataType.Bit:
                                    bool.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.U8:
                                    byte.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.S8:
                                    sbyte.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.U16:
                                    ushort.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.S16:
                                    short.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.U32:
                                    uint.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.S32:
                                    int.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.Frac16:
                                    LANNERIO.DataTypes.Frac16.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.SFrac16:
                                    LANNERIO.DataTypes.SFrac16.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.Variant:
                                    ControllerConfigVariant.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.U24:
                                    LANNERIO.DataTypes.U24.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.U4:
                                    LANNERIO.DataTypes.Nibble.Parse(e.FormattedValue.ToString());
                                    break;
                                // InfoText accepts any text.
                                case Config_t.DataType.InfoText:
                                    break;
                                case Config_t.DataType.MotorFanConfigVariant:
                                    MotorFanConfigVariant.Parse(e.FormattedValue.ToString());
                                    break;
                                case Config_t.DataType.UserConfigVariant:
                                    UserConfigVariant.Parse(e.FormattedValue.ToString());
                                    break;
                                // A data type with no case here is refused outright.
                                default:
                                    e.Cancel = true;
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                            e.Cancel = true;
                        }
                    }
                }
            }
            if (e.Cancel)
            {
                // CancelEdit puts back the cell's previous value, so the grid never holds text
                // that failed this check.
                dataGridViewMotorFanConfig.CancelEdit();
                SystemSounds.Beep.Play();
            }
        }

        private void ComboBoxMotorFanConfig_ConfigTypeSelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo box items must be in the same order as the ConfigType_t values, because
            // the selected position is cast directly to the enum through a byte.
            ControllerMotorFanUserConfig.ConfigType = (ConfigType_t)(byte)comboBoxMotorFanConfigConfigType.SelectedIndex;
        }

        /// <summary>
        /// Copies grid cells of one row into the description at the same index. The column argument
        /// selects which cells: an empty string copies all of them, and a column name copies only
        /// that one. With InvertSelection true, a column name copies every column except that one.
        /// For example, "ColumnValue" with InvertSelection true copies everything except the value.
        /// </summary>
        void DataGridViewMotorFanConfig_CopyToConfigDescription(int index, string column = "", bool InvertSelection = false)
        {
            Config_t.DataType dataType;
            if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDataType"].Value == null ||
                    !Enum.TryParse<Config_t.DataType>(dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDataType"].Value.ToString(), out dataType))
            {
                // A missing or unparsable type cell is treated as U16 for the conversions below.
                dataType = Config_t.DataType.U16;
            }

            if ((column == "ColumnName") != InvertSelection || column == "")
            {
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnName"].Value != null)
                {
                    // A null cell stores an empty name rather than leaving the old one.
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Name = dataGridViewMotorFanConfig.Rows[index].Cells["ColumnName"].Value.ToString();
                }
                else
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Name = "";
                }
            }
            if ((column == "ColumnOffset") != InvertSelection || column == "")
            {
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnOffset"].Value != null)
                {
                    // A null offset cell keeps the previous offset. Text that does not parse
                    // stores 0, because TryParse writes 0 on failure.
                    int.TryParse(dataGridViewMotorFanConfig.Rows[index].Cells["ColumnOffset"].Value.ToString(), out ControllerMotorFanUserConfig.ContentDescriptions[index].Offset);
                }
            }
            if ((column == "ColumnBit") != InvertSelection || column == "")
            {
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Value != null)
                {
                    // The bit field is treated the same way: a null cell keeps the old bit, and
                    // bad text gives 0.
                    byte.TryParse(dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Value.ToString(), out ControllerMotorFanUserConfig.ContentDescriptions[index].bit);
                }
            }
            if ((column == "ColumnDataType") != InvertSelection || column == "")
            {
                ControllerMotorFanUserConfig.ContentDescriptions[index].DataType = dataType;
            }
            if ((column == "ColumnResolution") != InvertSelection || column == "")
            {
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Value != null)
                {
                    // float.Parse throws on bad text. CellValidating normally stops such text
                    // before it reaches the cell, while a null cell resets the resolution to 1.0.
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Resolution = float.Parse(dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Value.ToString());
                }
                else
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Resolution = 1.0f;
                }
            }
            if ((column == "ColumnValue") != InvertSelection || column == "")
            {
                // The value is stored only when both the value and the type cells are filled. It
                // is converted with the row's type and falls back to that type's default on
                // failure.
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value != null &&
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDataType"].Value != null)
                {
                    object value = DataGridViewMotorFanConfig_ConvertDataType(dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value, dataType);
                    ControllerMotorFanUserConfig.SetData(value, index);
                }
                else
                {
                    // Without both cells, the default of the description's stored DataType is
                    // written. This type can differ from the local dataType when the DataType
                    // column was not part of this copy.
                    ControllerMotorFanUserConfig.SetData(Config_t.GetDefaultValue(ControllerMotorFanUserConfig.ContentDescriptions[index].DataType), index);
                }
            }
            if ((column == "ColumnMin") != InvertSelection || column == "")
            {
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Value != null)
                {
                    // Min, max and default each follow the same rule: they are converted with the
                    // row's type, and an empty cell gives the default for the description's type.
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Min = DataGridViewMotorFanConfig_ConvertDataType(dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Value, dataType);
                }
                else
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Min = Config_t.GetDefaultValue(ControllerMotorFanUserConfig.ContentDescriptions[index].DataType);
                }
            }
            if ((column == "ColumnMax") != InvertSelection || column == "")
            {
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Value != null)
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Max = DataGridViewMotorFanConfig_ConvertDataType(dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Value, dataType);
                }
                else
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Max = Config_t.GetDefaultValue(ControllerMotorFanUserConfig.ContentDescriptions[index].DataType);
                }
            }
            if ((column == "ColumnDefault_Value") != InvertSelection || column == "")
            {
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value != null)
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].DefaultValue = DataGridViewMotorFanConfig_ConvertDataType(dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value, dataType);
                }
                else
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].DefaultValue = Config_t.GetDefaultValue(ControllerMotorFanUserConfig.ContentDescriptions[index].DataType);
                }
            }
            if ((column == "ColumnUnit") != InvertSelection || column == "")
            {
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Value != null)
                {
                    // Empty unit and description cells store an empty string.
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Unit = dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Value.ToString();
                }
                else
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Unit = "";
                }
            }
            if ((column == "ColumnDescription") != InvertSelection || column == "")
            {
                if (dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDescription"].Value != null)
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Description = dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDescription"].Value.ToString();
                }
                else
                {
                    ControllerMotorFanUserConfig.ContentDescriptions[index].Description = "";
                }
            }
        }

        /// <summary>
        /// Stores only the value cell of every row into the config. It needs ContentDescriptions to
        /// be non-null and the grid to have at least as many rows as there are descriptions.
        /// </summary>
        void DataGridViewMotorFanConfig_CopyValueToConfig()
        {
            for (int index = 0; index < ControllerMotorFanUserConfig.ContentDescriptions.Length; index++)
            {
                DataGridViewMotorFanConfig_CopyToConfigDescription(index, "ColumnValue");
            }
        }

        /// <summary>
        /// Rewrites only the value cell of each row from the config.
        /// ConfigEdit_DoNotHandleValueChange is held true for the whole loop, so CellValueChanged
        /// does not copy the value cells back. Nothing happens when no description is loaded.
        /// </summary>
        void MotorFanConfig_CopyConfigToGridView()
        {
            if (ControllerMotorFanUserConfig.ContentDescriptions != null)
            {
                ConfigEdit_DoNotHandleValueChange = true;
                for (int index = 0; index < ControllerMotorFanUserConfig.ContentDescriptions.Length; index++)
                {
                    MotorFanConfig_CopyConfigDescriptionToGridView(index, "ColumnValue");
                }
                ConfigEdit_DoNotHandleValueChange = false;
            }
        }

        /// <summary>
        /// Copy the ContentDescriptions to the Grid view
        /// </summary>
        void MotorFanConfig_CopyConfigDescriptionToGridView()
        {
            // Rebuilds the whole grid from ControllerMotorFanUserConfig: it clears all rows and
            // adds one per description, with progress reported, then sets the config type, the
            // version and the ready status.
            if (ControllerMotorFanUserConfig.ContentDescriptions != null)
            {
                ConfigEdit_LoadingConfigDiscriptor = true;

                dataGridViewMotorFanConfig.Rows.Clear();

                for (int index = 0; index < ControllerMotorFanUserConfig.ContentDescriptions.Length; index++)
                {
                    ConfigEdit_LoadingConfigDiscriptor = true;
                    // After the clear, rows are added in order, so newRow equals index. The calls
                    // below use the two names for the same row.
                    int newRow = dataGridViewMotorFanConfig.Rows.Add();
                    // Each row is rendered once through the progress overload, then the
                    // type-dependent cell update is applied, and then the row is rendered again so
                    // the cells reflect that update.
                    MotorFanConfig_CopyConfigDescriptionToGridView(newRow, "", ControllerMotorFanUserConfig.ContentDescriptions.Length);
                    DataGridViewMotorFanConfig_CellDataTypeChangedUpdate(index, false);
                    MotorFanConfig_CopyConfigDescriptionToGridView(index, "");
                    ConfigEdit_LoadingConfigDiscriptor = false;
                }
                ConfigEdit_LoadingConfigDiscriptor = false;
            }
            // The combo box position follows the ConfigType value. If the position changes, its
            // SelectedIndexChanged handler writes the same value back to the config.
            comboBoxMotorFanConfigConfigType.SelectedIndex = (int)ControllerMotorFanUserConfig.ConfigType;
            dataGridViewMotorFanConfig.Update();
            SetNumericUpDownWithAutoLimit(numericUpDownMotorFanConfigConfigVersion, ControllerMotorFanUserConfig.ConfigVersion);
            // The flag was reset above. It can only be true here when no descriptions were loaded
            // and a caller already had it set, so the normal path always reports "Ready".
            if (!ConfigEdit_LoadingConfigDiscriptor)
            {
                BackgroundWorkerProgressChanged(null, new ProgressChangedEventArgs(0, "Ready"));
            }
        }

        /// <summary>
        /// Copy the ContentDescriptions to the Grid view
        /// </summary>
        void MotorFanConfig_CopyConfigDescriptionToGridView(int index, string column = "")
        {
            // the cells written here must not be copied back (Mono raises CellValueChanged for equal values too, which would never end)
            bool loading = ConfigEdit_LoadingConfigDiscriptor;
            // The caller's flag value is saved and restored at the end. A render nested inside the
            // bulk rebuild therefore leaves the flag true, while a single-row render clears it
            // again.
            ConfigEdit_LoadingConfigDiscriptor = true;
            // An index at or past the description count writes no cells.
            if (ControllerMotorFanUserConfig.ContentDescriptions != null && ControllerMotorFanUserConfig.ContentDescriptions.Length > index)
            {
                var contentDescription = ControllerMotorFanUserConfig.ContentDescriptions[index];
                // Rows are added until the grid has at least index rows, for renders that target a
                // position beyond the current grid length.
                while (dataGridViewMotorFanConfig.Rows.Count < index)
                {
                    dataGridViewMotorFanConfig.Rows.Add();
                }

                // Column selection works like the copy in the other direction: a name writes only
                // that cell, and an empty string writes all of them. Here there is no inverted
                // form.
                if (column == "ColumnName" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnName"].Value = contentDescription.Name;
                }
                if (column == "ColumnOffset" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnOffset"].Value = contentDescription.Offset;
                }
                if (column == "ColumnBit" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnBit"].Value = contentDescription.bit;
                }
                if (column == "ColumnDataType" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDataType"].Value = contentDescription.DataType.ToString();
                }
                if (column == "ColumnResolution" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnResolution"].Value = contentDescription.Resolution;
                }
                if (column == "ColumnValue" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Value = ControllerMotorFanUserConfig.GetData(index);
                }
                if (column == "ColumnMin" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMin"].Value = contentDescription.Min;
                }
                if (column == "ColumnMax" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnMax"].Value = contentDescription.Max;
                }
                if (column == "ColumnDefault_Value" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDefault_Value"].Value = contentDescription.DefaultValue;
                }
                if (column == "ColumnUnit" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnUnit"].Value = contentDescription.Unit;
                }
                if (column == "ColumnDescription" || column == "")
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnDescription"].Value = contentDescription.Description;
                }
                // The value is read back from the config after the cells are written, and the
                // value cell is colored by the description's range check. An out-of-range value
                // shows yellow even when only some other column was rendered.
                object value = ControllerMotorFanUserConfig.GetData(index);
                if (ControllerMotorFanUserConfig.ContentDescriptions[index].CheckIfInRange(value))
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Style.BackColor = ApplicationLookAndFeel.TextBoxBackGround;
                }
                else
                {
                    dataGridViewMotorFanConfig.Rows[index].Cells["ColumnValue"].Style.BackColor = Color.Yellow;
                }
            }

            // When the rendered row is the grid's new-row placeholder, the edit is ended and the
            // current cell is marked dirty and then clean again. This happens when a description
            // has just been inserted at that position.
            if (dataGridViewMotorFanConfig.Rows[index].IsNewRow)
            {
                dataGridViewMotorFanConfig.EndEdit();
                dataGridViewMotorFanConfig.NotifyCurrentCellDirty(true);
                dataGridViewMotorFanConfig.EndEdit();
                dataGridViewMotorFanConfig.NotifyCurrentCellDirty(false);

            }
            ConfigEdit_LoadingConfigDiscriptor = loading;
        }
        /// <summary>
        /// Copys the Contentdescription at index to the dataGridViewMotorFanConfig gridView
        /// </summary>
        void MotorFanConfig_CopyConfigDescriptionToGridView(int index, string column, int length)
        {
            // The progress is an integer percentage of rows done; for example, row 3 of 8 gives
            // 100 * 3 / 8 = 37. The loop that calls this does not run for an empty description
            // list, so length is never 0 there.
            int progress = 100 * index / length;
            BackgroundWorkerProgressChanged(null, new ProgressChangedEventArgs(progress, "Building grid view..."));
            MotorFanConfig_CopyConfigDescriptionToGridView(index, column);
        }

        /// <summary>
        /// Converts a cell's text to the config type. Any parse failure returns the type's default
        /// value instead of throwing. The caller must pass a non-null object, which every caller
        /// checks first.
        /// </summary>
        object DataGridViewMotorFanConfig_ConvertDataType(object obj, Config_t.DataType dataType)
        {
            try
            {
                return Config_t.Parse(obj.ToString(), dataType);
            }
            catch (Exception)
            {
                return Config_t.GetDefaultValue(dataType);
            }
        }
        #endregion
    }
}
