/*
 * Lets the user load, edit and save motor, fan, grid, controller and user configuration data, and
 * the descriptors that define its layout, all held in the one shared ControllerMotorFanUserConfig
 * object. Opening a data file picks a descriptor from application settings by file extension.
 * Values read out of the data may then swap that descriptor for a more specific one, and the
 * result is copied into the grid through MotorFanConfig_CopyConfigDescriptionToGridView. The save
 * handlers read from that same object, so an earlier open must have filled its
 * ContentDescriptions. The descriptor handlers either replace the object or swap its layout in
 * place, and the access level decides which of these actions the tab offers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using LANNERIO;
using LANNERIO.MCV;
using LANNERIO.DV.Common;
using System.Configuration;

namespace MCV_PC_Tool
{
    public partial class MainForm
    {

        #region Motor & Fan Config

        /// <summary>
        /// Fills the config type choices from ConfigType_t without User2, Reserved and Invalid,
        /// then selects the first remaining name. The data type column gets every Config_t.DataType
        /// name, so its cells can hold any type a descriptor uses.
        /// </summary>
        private void tabPageMotor_FanConfigInit()
        {            
            comboBoxMotorFanConfigConfigType.Items.Clear();
            comboBoxMotorFanConfigConfigType.Items.AddRange(Enum.GetNames(typeof(ConfigType_t)));
            comboBoxMotorFanConfigConfigType.Items.Remove(ConfigType_t.User2.ToString());
            comboBoxMotorFanConfigConfigType.Items.Remove(ConfigType_t.Reserved.ToString());
            comboBoxMotorFanConfigConfigType.Items.Remove(ConfigType_t.Invalid.ToString());
            comboBoxMotorFanConfigConfigType.SelectedIndex = 0;
            ColumnDataType.Items.Clear();
            ColumnDataType.Items.AddRange(Enum.GetNames(typeof(Config_t.DataType)));            
        }

        /// <summary>
        /// OJINTERN keeps the full editor unchanged. Engineer_Plus gets a value-only view: the
        /// descriptor buttons, the grid and controller buttons and the version control are hidden.
        /// Rows cannot be added or removed, and every descriptor column is read-only, with offset,
        /// bit and data type also hidden. ColumnValue is not touched here, so values stay editable.
        /// Any other level loses the whole tab.
        /// </summary>
        private void Motor_FanConfigApplyAccessLevel()
        {
            if (AccessLevel != AccessLevel_t.OJINTERN)
            {
                if (AccessLevel == AccessLevel_t.Engineer_Plus)
                {
                    buttonMotorFanConfigDescriptorSave.Hide();
                    buttonMotorFanConfigDescriptorOpen.Hide();
                    buttonMotorFanConfigGetControllerConfig.Hide();
                    buttonMotorFanConfigDescriptorInsertLine.Hide();
                    buttonMotorFanConfigDescriptorOpenAndReplace.Hide();
                    buttonMotorFanConfigDescriptorInsertLine.Hide();
                    numericUpDownMotorFanConfigConfigVersion.Hide();
                    labelMotorFanConfigConfigVersion.Hide();
                    buttonMotorFanConfigGetGridConfig.Hide();
                    dataGridViewMotorFanConfig.AllowUserToAddRows = false;
                    dataGridViewMotorFanConfig.AllowUserToDeleteRows = false;
                    dataGridViewMotorFanConfig.Columns["ColumnName"].ReadOnly = true;
                    dataGridViewMotorFanConfig.Columns["ColumnOffset"].ReadOnly = true;
                    dataGridViewMotorFanConfig.Columns["ColumnOffset"].Visible = false;
                    dataGridViewMotorFanConfig.Columns["ColumnBit"].ReadOnly = true;
                    dataGridViewMotorFanConfig.Columns["ColumnBit"].Visible = false;
                    dataGridViewMotorFanConfig.Columns["ColumnDataType"].ReadOnly = true;
                    dataGridViewMotorFanConfig.Columns["ColumnDataType"].Visible = false;
                    dataGridViewMotorFanConfig.Columns["ColumnResolution"].ReadOnly = true;
                    dataGridViewMotorFanConfig.Columns["ColumnMin"].ReadOnly = true;
                    dataGridViewMotorFanConfig.Columns["ColumnMax"].ReadOnly = true;
                    dataGridViewMotorFanConfig.Columns["ColumnDefault_Value"].ReadOnly = true;
                    dataGridViewMotorFanConfig.Columns["ColumnUnit"].ReadOnly = true;
                    dataGridViewMotorFanConfig.Columns["ColumnDescription"].ReadOnly = true;
                    tabPageMotor_Fan_ControllerConfig.Text = "Motor/Fan/User Config";
                    comboBoxMotorFanConfigConfigType.Enabled = false;
                }else{
                    tabControlMain.TabPages.Remove(tabPageMotor_Fan_ControllerConfig);
                }
            }
        }

        /// <summary>
        /// Commits the edit as soon as a cell turns dirty in a Bit row's value or default column,
        /// or in the data type column. Without EndEdit the DataGridView keeps the change pending
        /// until the cell is left, so handlers that react to committed values would not see it yet.
        /// The grid row index is used directly as an index into ContentDescriptions, which relies
        /// on grid row i showing descriptor entry i.
        /// </summary>
        private void DataGridViewMotorFanConfigCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (dataGridViewMotorFanConfig.CurrentCell != null)
            {
                if (ControllerMotorFanUserConfig.ContentDescriptions[dataGridViewMotorFanConfig.CurrentCell.RowIndex].DataType == Config_t.DataType.Bit)
                {
                    if ((dataGridViewMotorFanConfig.CurrentCell.OwningColumn.Name == "ColumnValue") ||
                        (dataGridViewMotorFanConfig.CurrentCell.OwningColumn.Name == "ColumnDefault_Value"))
                    {
                        dataGridViewMotorFanConfig.EndEdit();
                    }
                }
                if (dataGridViewMotorFanConfig.CurrentCell.OwningColumn.Name == "ColumnDataType")
                {
                    dataGridViewMotorFanConfig.EndEdit();
                }
            }
        }
        private void NumericUpDownMotorFanConfigConfigVersionValueChanged(object sender, EventArgs e)
        {
            // Writes the control's value straight into the shared config object with no further
            // check.
            ControllerMotorFanUserConfig.ConfigVersion = (int)numericUpDownMotorFanConfigConfigVersion.Value;
        }

        /// <summary>
        /// Opens a config data file and pairs it with a matching descriptor. The raw bytes are
        /// loaded first because their length is needed to choose a motor or fan descriptor. The
        /// descriptor is loaded next and the bytes are attached to it. User and motor configs may
        /// then have their layout replaced by one chosen from values in the data. Only on success
        /// are the grid and the file name box updated.
        /// </summary>
        private void ButtonMotorFanConfig_OpenConfigClick(object sender, EventArgs e)
        {
            string filename;
            string filter = "";
            filter = "Motor config file *.mcf|*.mcf|Fan Config File *.fcf|*.fcf|Grid Config File *.gcf|*.gcf";            
            // Controller config files are offered only at the OJINTERN level.
            if (AccessLevel == AccessLevel_t.OJINTERN)
                filter += "|Controller Config file *.ccf|*.ccf";
            filter += "|User Data File *.udf|*.udf";

            if (ShowOpenDialog(filter, "", out filename, comboBoxMotorFanConfigConfigType.SelectedIndex + 1))
            {
                try
                {
                    byte[] data = Config_t.LoadConfig(filename);
                    int datalen = data.Length;
                    // Starts as the config folder with a trailing separator. Grid, controller and
                    // user descriptors append a settings file name to it, while motor and fan
                    // replace it with GetConfigPath, which also receives the data length. An
                    // extension matching none of the filters leaves only the folder path.
                    string path = ConfigurationManager.AppSettings["ConfigPath"] + "\\";
                    string extension = Path.GetExtension(filename);
                    if (extension == fileDialogFilterMotor)
                        path = GetConfigPath(datalen, ConfigType_t.MotorConfig);
                    else if (extension == fileDialogFilterFan)
                        path = GetConfigPath(datalen, ConfigType_t.FanConfig);
                    else if (extension == fileDialogFilterGrid)
                        path += ConfigurationManager.AppSettings["GridConfigDescriptorFile"];
                    else if (extension == fileDialogFilterController)
                        path += ConfigurationManager.AppSettings["ControllerConfigDescriptorFile"];
                    else if (extension == fileDialogFilterUser)
                        path += ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion1"];

                    // The loaded descriptor becomes the new shared config and the bytes are
                    // attached to it, so any earlier config is dropped at this point.
                    ControllerMotorFanUserConfig = Config_t.LoadConfigDescription(path);
                    ControllerMotorFanUserConfig.Data = data;
                    // User data is first read with the version-1 descriptor only to get its
                    // Version field, which maps to a structure version that selects the real
                    // descriptor. For example, structure version 3 loads the file named by
                    // UserConfigDescriptorFileVersion3. Only the descriptions and ConfigVersion
                    // are taken over, so the data bytes stay as loaded. A null version or
                    // structure version 1 keeps the version-1 layout. A structure version above 5
                    // reloads the version-1 descriptor, because path still holds it.
                    if (ControllerMotorFanUserConfig.ConfigType == ConfigType_t.UserConfig)
                    {
                        //Load the correct UDF descriptor, depending on the version
                        object UDFVer = ControllerMotorFanUserConfig.GetData("Version", 1);
                        if (UDFVer != null)
                        {
                            ushort userConfigVersion = LANNERIO.MCV.MCV.GetUsesUDFStructureVersionFromUDFVersion((ushort)UDFVer);
                            if (userConfigVersion == 2)
                                path = ConfigurationManager.AppSettings["ConfigPath"] + "\\" + ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion2"];
                            else if (userConfigVersion == 3)
                                path = ConfigurationManager.AppSettings["ConfigPath"] + "\\" + ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion3"];
                            else if (userConfigVersion == 4)
                                path = ConfigurationManager.AppSettings["ConfigPath"] + "\\" + ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion4"];
                            else if (userConfigVersion == 5)
                                path = ConfigurationManager.AppSettings["ConfigPath"] + "\\" + ConfigurationManager.AppSettings["UserConfigDescriptorFileVersion5"];
                            if (userConfigVersion >= 2)
                            {
                                Config_t UDFDescriptor = Config_t.LoadConfigDescription(path);
                                ControllerMotorFanUserConfig.ContentDescriptions = UDFDescriptor.ContentDescriptions;
                                ControllerMotorFanUserConfig.ConfigVersion = UDFDescriptor.ConfigVersion;
                            }
                        }
                    }
                    else if (ControllerMotorFanUserConfig.ConfigType == ConfigType_t.MotorConfig)
                    {
                        //Need to determine if it is DC or AC motor and load the appropiate descriptor
                        byte motorType = ControllerMotorFanUserConfig.GetData<byte>("MotorType", 1);
                        // MotorType is read using the descriptor from GetConfigPath. Only an AC
                        // motor takes the descriptions and ConfigVersion from
                        // MotorConfigDescriptorFileAC, keeping the loaded bytes. Any other motor
                        // type keeps the first descriptor.
                        if (motorType == (byte)MotorType.AC)
                        {
                            path = ConfigurationManager.AppSettings["ConfigPath"] + "\\" + ConfigurationManager.AppSettings["MotorConfigDescriptorFileAC"];
                            Config_t ACDescriptor = Config_t.LoadConfigDescription(path);
                            ControllerMotorFanUserConfig.ContentDescriptions = ACDescriptor.ContentDescriptions;
                            ControllerMotorFanUserConfig.ConfigVersion = ACDescriptor.ConfigVersion;
                        }
                    }
                    // The grid is filled only after the final descriptor is in place, so its rows
                    // match the layout used to read the data.
                    MotorFanConfig_CopyConfigDescriptionToGridView();
                    textBoxMotorFanConfigFileName.Text = filename;
                }
                catch (Exception ex)
                {
                    // The listed file and format errors are shown in a message box. Any other
                    // exception is rethrown by throw; with its original stack.
                    if (ex is ArgumentException ||
                        ex is ArgumentNullException ||
                        ex is FileNotFoundException ||
                        ex is DirectoryNotFoundException ||
                        ex is IOException ||
                        ex is InvalidDataException ||
                        ex is InvalidOperationException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else { throw; }
                }

            }
        }

        /// <summary>
        /// Saves the current config data with a dialog filter chosen by its ConfigType, and
        /// MotorConfig_ACAsync shares the motor filter. A type with no branch keeps an empty
        /// filter. A missing descriptor stops the save with a message before any dialog opens.
        /// </summary>
        private void ButtonMotorFanConfig_SaveConfigClick(object sender, EventArgs e)
        {
            string filter = "";
            string filename = "";
            string path = "";
            if (ControllerMotorFanUserConfig.ContentDescriptions == null)
            {
                MessageBox.Show("There is no config present to save");
                return;
            }
            if (ControllerMotorFanUserConfig.ConfigType == ConfigType_t.MotorConfig || ControllerMotorFanUserConfig.ConfigType == ConfigType_t.MotorConfig_ACAsync)
            {
                filter = fileDialogFilterMotorConfig;
                path = "";
            }
            else if (ControllerMotorFanUserConfig.ConfigType == ConfigType_t.FanConfig)
            {
                filter = fileDialogFilterFanConfig;
                path = "";
            }
            else if (ControllerMotorFanUserConfig.ConfigType == ConfigType_t.GridConfig)
            {
                filter = fileDialogFilterGridConfig;
                path = "";
            }
            else if (ControllerMotorFanUserConfig.ConfigType == ConfigType_t.ControllerConfig)
            {
                filter = fileDialogFilterControllerConfig;
                path = "";
            }
            else if (ControllerMotorFanUserConfig.ConfigType == ConfigType_t.UserConfig)
            {
                filter = fileDialogFilterUserData;
                path = "";
            }

            if (ShowSaveDialog(filter, path, out filename))
            {
                try
                {
                    ControllerMotorFanUserConfig.SaveConfig(filename);
                }
                catch (Exception ex)
                {
                    if (ex is UnauthorizedAccessException ||
                        ex is ArgumentException ||
                        ex is ArgumentNullException ||
                        ex is FileNotFoundException ||
                        ex is DirectoryNotFoundException ||
                        ex is IOException ||
                        ex is InvalidOperationException ||
                        ex is PathTooLongException ||
                        ex is System.Security.SecurityException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else { throw; }                    
                }
            }


        }

        /// <summary>
        /// Writes the layout of the current config, not its data, to a descriptor file through
        /// Config_t.SaveConfigDescription. It needs ContentDescriptions to be present, the same
        /// check the data save makes.
        /// </summary>
        private void ButtonMotorFanConfig_DescriptorSaveClick(object sender, EventArgs e)
        {
            if (ControllerMotorFanUserConfig.ContentDescriptions == null)
            {
                MessageBox.Show("There is no config-descriptor to save");
                return;
            }
            string filter = "";
            string filename = "";
            string path = "";
            filter = fileDialogFilterConfigDescriptor;            
            path = "";
            
            if (ShowSaveDialog(filter, path, out filename))
            {
                try
                {
                    Config_t.SaveConfigDescription(filename, ControllerMotorFanUserConfig);
                }
                catch (Exception ex)
                {
                    if (ex is UnauthorizedAccessException ||
                        ex is ArgumentException ||
                        ex is ArgumentNullException ||
                        ex is FileNotFoundException ||
                        ex is DirectoryNotFoundException ||
                        ex is IOException ||
                        ex is InvalidOperationException ||
                        ex is PathTooLongException ||
                        ex is System.Security.SecurityException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else { throw; }                    
                }
            }
        }

        /// <summary>
        /// Replaces the shared config object with a freshly loaded descriptor and shows it in the
        /// grid. Unlike the open-and-replace handler, any data held by the previous object is no
        /// longer used.
        /// </summary>
        private void ButtonMotorFanConfig_DescriptorOpenClick(object sender, EventArgs e)
        {
            string filter = "";
            string filename = "";
            string path = "";
            filter = fileDialogFilterConfigDescriptor;            
            path = "";
            
            if (ShowOpenDialog(filter, path, out filename, 0))
            {
                try
                {

                    ControllerMotorFanUserConfig = Config_t.LoadConfigDescription(filename);                    
                    MotorFanConfig_CopyConfigDescriptionToGridView();
                    textBoxMotorFanConfigFileName.Text = filename;
                }
                catch (Exception ex)
                {
                    if (ex is UnauthorizedAccessException ||
                        ex is ArgumentException ||
                        ex is ArgumentNullException ||
                        ex is FileNotFoundException ||
                        ex is DirectoryNotFoundException ||
                        ex is IOException ||
                        ex is InvalidOperationException ||
                        ex is PathTooLongException ||
                        ex is System.Security.SecurityException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else { throw; }                    
                }                
            }
        }


        /// <summary>
        /// Swaps only the layout of the current config. Descriptions, type and version come from
        /// the chosen descriptor, while the object and the data bytes it holds stay, so already
        /// loaded bytes can be read through a different descriptor. ControllerMotorFanUserConfig
        /// must already exist.
        /// </summary>
        private void ButtonMotorFanConfigDescriptorOpenAndReplaceClick(object sender, EventArgs e)
        {
            string filter = "";
            string filename = "";
            string path = "";
            filter = fileDialogFilterConfigDescriptor;            
            path = "";
            
            if (ShowOpenDialog(filter, path, out filename, 0))
            {
                try
                {
                    Config_t loadedDescriptor = Config_t.LoadConfigDescription(filename);
                    ControllerMotorFanUserConfig.ContentDescriptions = loadedDescriptor.ContentDescriptions;                    
                    ControllerMotorFanUserConfig.ConfigType = loadedDescriptor.ConfigType;
                    ControllerMotorFanUserConfig.ConfigVersion = loadedDescriptor.ConfigVersion;
                    MotorFanConfig_CopyConfigDescriptionToGridView();
                    textBoxMotorFanConfigFileName.Text = filename;
                }
                catch (Exception ex)
                {
                    if (ex is UnauthorizedAccessException ||
                        ex is ArgumentException ||
                        ex is ArgumentNullException ||
                        ex is FileNotFoundException ||
                        ex is DirectoryNotFoundException ||
                        ex is IOException ||
                        ex is InvalidOperationException ||
                        ex is PathTooLongException ||
                        ex is System.Security.SecurityException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else { throw; }                    
                }                
            }
        }

        #endregion Motor & Fan Config
    }
}
