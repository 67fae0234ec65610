/*
 * Drives the Configure tab and the config editor against a StandIn device. The device's
 * command-line options set its version, its drive type, its parameters and the config files it
 * holds. ConfigureTest edits controls and writes them with Set. Clicking Get then reads them back
 * from the device, so every assertion after Get checks what the device stored. The controls that
 * are shown and the values a write carries depend on drive type and version. ConfigEditorTest
 * builds config files with Blob and edits the DataGridView as a user would. It then checks the
 * Config_t behind the grid, the saved files and what the device returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LANNERIO.MCV;
using NUnit.Framework;

namespace MCV_PC_Tool_Test
{
  [TestFixture, Apartment(ApartmentState.STA)]
  public class ConfigureTest
  {
    // the standard configs shipped with the program (relative: socat takes only so long a command)
    internal static string Std(string name)
    {
      // ".mcf" names go to the Motor folder and every other name to the Fan folder. For example,
      // "00750_001.fcf" becomes Config/ConfigGenerator/Fan/00750_001.fcf.
      return Path.Combine("Config", "ConfigGenerator", name.EndsWith(".mcf") ? "Motor" : "Fan", name);
    }

    // two motor and two fan configs in the drive, variants 750 and 1500 (750 active)
    static readonly string Configs = string.Join(" ", new[] { "00750_001.mcf", "01500_001.mcf", "00750_001.fcf", "01500_001.fcf" }.Select(f => (f.EndsWith(".mcf") ? "--mcf " : "--fcf ") + Std(f)));

    static string[] Items(FormDriver ui, string combo)
    {
      // Items are turned into text, so enum values and variants compare as strings.
      return ui.Get<ComboBox>(combo).Items.Cast<object>().Select(i => i.ToString()).ToArray();
    }

    [Test]
    public void TestReadShowsDriveParameters()
    {
      // The StandIn takes ramp and speed limits as options. The values are checked right after
      // switching to the tab, with no Get click.
      using (var device = new StandIn("--ramp-up 7 --ramp-down 9 --min-rpm 500 --max-rpm 2500 " + Configs))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");

        Assert.AreEqual(7, ui.Get<NumericUpDown>("numericUpDownConfigureRampTimeUp").Value);
        Assert.AreEqual(9, ui.Get<NumericUpDown>("numericUpDownConfigureRampTimeDown").Value);
        Assert.AreEqual(500, ui.Get<NumericUpDown>("numericUpDownConfigureRPMMin").Value);
        Assert.AreEqual(2500, ui.Get<NumericUpDown>("numericUpDownConfigureRPMMax").Value);
        Assert.AreEqual("PM Motor", ui.Get<TextBox>("textBoxConfigureMotorType").Text);
        // Both motor variants are listed in the order they were given. The fan combo shows the
        // active fan variant, 750.
        Assert.AreEqual(new[] { "750", "1500" }, Items(ui, "comboBoxConfigureMotorVariant"));
        Assert.AreEqual("750", ui.Get<ComboBox>("comboBoxConfigureFanVariant").Text);
      }
    }

    [Test]
    public void TestWriteSendsEditedValues()
    {
      using (var device = new StandIn(Configs))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        ui.Get<NumericUpDown>("numericUpDownConfigureRampTimeUp").Value = 25;
        ui.Get<NumericUpDown>("numericUpDownConfigureRPMMax").Value = 2800;
        // Choose selects the given enum value in a combo box. The motor variant is set through its
        // text instead.
        ui.Choose("comboBoxConfigureRotationDirection", Coils_t.RotationDirection_t.CW);
        ui.Get<ComboBox>("comboBoxConfigureMotorVariant").Text = "1500";
        ui.Choose("comboBoxConfigureSwitchFrequency", HoldingRegister_t.SwitcheModeConfig.Constant8kHz);
        ui.Get<CheckBox>("checkBoxConfigureAllowFieldWeakening").Checked = true;
        ui.Get<NumericUpDown>("numericUpDownConfigureJumpingFreq1Low").Value = 1000;
        // Set writes every edited value to the device. The Get below reloads the controls from it,
        // so each assertion checks a value the device kept.
        ui.Click("buttonConfigureSet");

        ui.Click("buttonConfigureGet");
        Assert.AreEqual(25, ui.Get<NumericUpDown>("numericUpDownConfigureRampTimeUp").Value);
        Assert.AreEqual(2800, ui.Get<NumericUpDown>("numericUpDownConfigureRPMMax").Value);
        Assert.AreEqual(Coils_t.RotationDirection_t.CW, ui.Get<ComboBox>("comboBoxConfigureRotationDirection").SelectedItem);
        Assert.AreEqual("1500", ui.Get<ComboBox>("comboBoxConfigureMotorVariant").Text);
        Assert.AreEqual(HoldingRegister_t.SwitcheModeConfig.Constant8kHz, ui.Get<ComboBox>("comboBoxConfigureSwitchFrequency").SelectedItem);
        Assert.IsTrue(ui.Get<CheckBox>("checkBoxConfigureAllowFieldWeakening").Checked);
        Assert.AreEqual(1000, ui.Get<NumericUpDown>("numericUpDownConfigureJumpingFreq1Low").Value);
      }
    }

    [Test]
    public void TestWriteOnOlderVersions()
    {
      // Two devices are used in turn, each at an older version with drive type 1. Each one writes
      // and reads back the controls that its version carries.
      using (var device = new StandIn("--version 250 --drive-type 1"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        // At version 250 the boost current and a jumping frequency are written and read back.
        ui.Get<NumericUpDown>("numericUpDownConfigureBoostIOut").Value = 2.5M;
        ui.Get<NumericUpDown>("numericUpDownConfigureJumpingFreq1Low").Value = 30;
        ui.Click("buttonConfigureSet");

        ui.Click("buttonConfigureGet");
        Assert.AreEqual(2.5M, ui.Get<NumericUpDown>("numericUpDownConfigureBoostIOut").Value);
        Assert.AreEqual(30, ui.Get<NumericUpDown>("numericUpDownConfigureJumpingFreq1Low").Value);
      }
      using (var device = new StandIn("--version 203 --drive-type 1"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        // At version 203 the ramp time and maximum output current are written and read back.
        ui.Get<NumericUpDown>("numericUpDownConfigureRampTimeUp").Value = 25;
        ui.Get<NumericUpDown>("numericUpDownConfigureMaxIOut").Value = 4.2M;
        ui.Click("buttonConfigureSet");

        ui.Click("buttonConfigureGet");
        Assert.AreEqual(25, ui.Get<NumericUpDown>("numericUpDownConfigureRampTimeUp").Value);
        Assert.AreEqual(4.2M, ui.Get<NumericUpDown>("numericUpDownConfigureMaxIOut").Value);
      }
    }

    [Test]
    public void TestEditFollowsDriveTypeAndVersionRules()
    {
      using (var device = new StandIn("--version 250"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        // At version 250 the analog input hardware combo is hidden, and BLDCReference is not
        // offered for digital output 1.
        Assert.IsFalse(ui.Get<ComboBox>("comboBoxConfigureAnalogInputHW").Visible);
        CollectionAssert.DoesNotContain(ui.Get<ComboBox>("comboBoxConfigureDigitalOutput1").Items, HoldingRegister_t.DigitalOutputConfig.BLDCReference);
        Assert.IsTrue(ui.Get<GroupBox>("groupBoxConfigureJumpingFrequency").Visible);

        // Choosing dual speed for digital input 1 shows the dual speed group and hides the jumping
        // frequency group.
        ui.Choose("comboBoxConfigureDigitalInput1", HoldingRegister_t.DigitalInputConfig.DigitalDualSpeed);
        Assert.IsTrue(ui.Get<GroupBox>("groupBoxConfigureDualSpeed").Visible);
        Assert.IsFalse(ui.Get<GroupBox>("groupBoxConfigureJumpingFrequency").Visible);
        ui.Get<NumericUpDown>("numericUpDownConfigureDualSpeedMax").Value = 1800;
        // The dual speed maximum is stored at once, before any Set, in the holding register
        // Jumping_Frequency_High_1.
        Assert.AreEqual(1800, ui.Field<HoldingRegister_t>("holdingRegister")[HoldingRegister.Jumping_Frequency_High_1]);

        // Drive type 1 reads as AC open loop. It shows the minimum U/f frequency, hides the motor
        // variant and labels the minimum speed in Hz. 10000 reads as closed loop, and the label
        // returns to RPM.
        ui.Get<NumericUpDown>("numericUpDownConfigureDriveType").Value = 1;
        Assert.AreEqual("IM/AC Motor, Open loop", ui.Get<TextBox>("textBoxConfigureMotorType").Text);
        Assert.IsTrue(ui.Get<NumericUpDown>("numericUpDownConfigureUMinHz").Visible);
        Assert.IsFalse(ui.Get<ComboBox>("comboBoxConfigureMotorVariant").Visible);
        Assert.AreEqual("Min. speed [Hz]", ui.Get<Label>("labelConfigureMinRPM").Text);
        ui.Get<NumericUpDown>("numericUpDownConfigureDriveType").Value = 10000;
        Assert.AreEqual("IM/AC Motor, Closed loop", ui.Get<TextBox>("textBoxConfigureMotorType").Text);
        Assert.AreEqual("Min. speed [RPM]", ui.Get<Label>("labelConfigureMinRPM").Text);
      }
    }

    [Test]
    public void TestDriveTypeSetAndReadBack()
    {
      using (var device = new StandIn(""))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        ui.Get<NumericUpDown>("numericUpDownConfigureDriveType").Value = 1;
        // The drive type button writes Drive_Type to the form's holding register without the
        // general Set.
        ui.Click("buttonConfigureSetDriveType");
        Assert.AreEqual(1, ui.Field<HoldingRegister_t>("holdingRegister")[HoldingRegister.Drive_Type]);

        // the write of an AC open loop drive carries its U/f settings
        ui.Get<NumericUpDown>("numericUpDownConfigureFreqUMax").Value = 42;
        ui.Click("buttonConfigureSet");
        ui.Click("buttonConfigureGet");
        // Both the drive type and the U/f value read back from the device.
        Assert.AreEqual(1, ui.Get<NumericUpDown>("numericUpDownConfigureDriveType").Value);
        Assert.AreEqual(42, ui.Get<NumericUpDown>("numericUpDownConfigureFreqUMax").Value);
      }
    }

    [Test]
    public void TestDeleteActiveVariants()
    {
      using (var device = new StandIn(Configs))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        // Delete removes only the active variant, 750, so 1500 stays for both motor and fan.
        ui.Click("buttonConfigureMotorVariantDelete");
        ui.Click("buttonConfigureFanVariantDelete");

        Assert.AreEqual(new[] { "1500" }, Items(ui, "comboBoxConfigureMotorVariant"));
        Assert.AreEqual(new[] { "1500" }, Items(ui, "comboBoxConfigureFanVariant"));
      }
    }

    [Test]
    public void TestDeleteAllVariants()
    {
      using (var device = new StandIn(Configs))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        // Delete all empties both lists.
        ui.Click("buttonConfigureMotorVariantDeleteAll");
        ui.Click("buttonConfigureFanVariantDeleteAll");

        Assert.IsEmpty(Items(ui, "comboBoxConfigureMotorVariant"));
        Assert.IsEmpty(Items(ui, "comboBoxConfigureFanVariant"));
      }
    }

    [Test]
    public void TestActiveConfigsSavedToFiles()
    {
      var motor = Path.Combine(TestContext.CurrentContext.WorkDirectory, "drive.mcf");
      var fan = Path.Combine(TestContext.CurrentContext.WorkDirectory, "drive.fcf");
      File.Delete(motor);
      File.Delete(fan);
      // --motor-variant 1500 makes 1500 the active motor, while the fan stays at 750. Each save
      // button asks for one path.
      using (var device = new StandIn(Configs + " --motor-variant 1500"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        ui.Answers.Enqueue(motor);
        ui.Click("buttonConfigureMotorVariantSave");
        ui.Answers.Enqueue(fan);
        ui.Click("buttonConfigureFanVariantSave");
      }
      // The files are compared after the form and the device are disposed. Each saved file must
      // equal the matching shipped file byte for byte.
      Assert.AreEqual(File.ReadAllBytes(Std("01500_001.mcf")), File.ReadAllBytes(motor));
      Assert.AreEqual(File.ReadAllBytes(Std("00750_001.fcf")), File.ReadAllBytes(fan));
    }
  }

  [TestFixture, Apartment(ApartmentState.STA)]
  public class ConfigEditorTest
  {
    /// <summary>Writes a config blob laid out by a shipped descriptor, with the given values and its CRC (name, value, ...).</summary>
    static string Blob(string file, string descriptor, params object[] values)
    {
      // EstimerConfigLength gives the byte length from the loaded layout. The values arrive as
      // name/value pairs and are written by item name.
      var config = Config_t.LoadConfigDescription(Path.Combine("Config", descriptor));
      config.Data = new byte[config.EstimerConfigLength()];
      for (int i = 0; i < values.Length; i += 2)
        config.SetData(values[i + 1], (string)values[i]);
      // The Modbus CRC covers every byte except the last two, and the result is written to the
      // "CRC" item. For a 102-byte layout, that means bytes 0 to 99.
      config.SetData(LANNERIO.CRC.Modbus.CalculateCrc<ushort>(config.Data, 0, config.Data.Length - 2), "CRC");
      // Any earlier file is deleted first, so each test starts from the bytes written here.
      File.Delete(file);
      File.WriteAllBytes(file, config.Data);
      return file;
    }

    static object Value(FormDriver ui, string name)
    {
      return Row(ui, name).Cells["ColumnValue"].Value;
    }

    static DataGridViewRow Row(FormDriver ui, string name)
    {
      var grid = ui.Get<DataGridView>("dataGridViewMotorFanConfig");
      // Single throws when no row, or more than one, carries the name.
      return grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["ColumnName"].Value == name);
    }

    /// <summary>Types a text into a cell of the grid as a user does; false when the grid refuses it.</summary>
    static bool Edit(FormDriver ui, DataGridViewRow row, string column, string text)
    {
      var grid = ui.Get<DataGridView>("dataGridViewMotorFanConfig");
      // Making the cell current and beginning the edit creates the editing control. A combo cell
      // takes a selected item, and every other cell takes text.
      grid.CurrentCell = row.Cells[column];
      grid.BeginEdit(true);
      if (grid.EditingControl is ComboBox)
        ((ComboBox)grid.EditingControl).SelectedItem = text;
      else
        grid.EditingControl.Text = text;
      // The cell is marked dirty so that EndEdit commits the value and runs the grid's validation.
      // EndEdit returns false when that validation refuses the text. Pump then lets the handlers
      // finish.
      grid.NotifyCurrentCellDirty(true);
      var ok = grid.EndEdit();
      ui.Pump(100);
      return ok;
    }

    static Config_t Config(FormDriver ui)
    {
      // The editor's Config_t is read from the form's field by name, so tests check bytes behind
      // the grid.
      return ui.Field<Config_t>("ControllerMotorFanUserConfig");
    }

    static string Type(FormDriver ui)
    {
      return ui.Get<ComboBox>("comboBoxMotorFanConfigConfigType").Text;
    }

    static void Open(FormDriver ui, string button, string file)
    {
      // The full path is queued, and the file name box is later compared with that same full path.
      ui.Answers.Enqueue(Path.GetFullPath(file));
      ui.Click(button);
    }

    [Test]
    public void TestReadConfigsFromDrive()
    {
      // Controller and user config files are built from shipped descriptors, and the StandIn
      // serves them together with the shipped 1500 motor file.
      Blob("drive.ccf", "ControllerConfigDescriptor.xml", "CT Config Var", (ushort)3, "CT Config Ver", (ushort)2);
      Blob("drive.udf", "UserConfigDescriptorV4.xml", "Variant", (ushort)9, "Version", (ushort)510, "ModbusID_E_S", (ushort)17);
      using (var device = new StandIn("--ccf drive.ccf --udf drive.udf --mcf " + ConfigureTest.Std("01500_001.mcf")))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonMotorFanConfigGetControllerConfig");
        Assert.AreEqual("ControllerConfig", Type(ui));
        Assert.AreEqual((ushort)2, Value(ui, "CT Config Ver"));

        ui.Click("buttonMotorFanConfigGetMotorConfig");
        Assert.AreEqual("MotorConfig", Type(ui));
        Assert.AreEqual("01500", Value(ui, "Motor Config Var").ToString());

        ui.Click("buttonMotorFanConfigGetUserConfig");
        Assert.AreEqual("UserConfig", Type(ui));
        // The user config read from the device shows version 4, matching the V4 descriptor that
        // built it.
        Assert.AreEqual(4, ui.Get<NumericUpDown>("numericUpDownMotorFanConfigConfigVersion").Value);
        Assert.AreEqual((ushort)17, Value(ui, "ModbusID_E_S"));
      }
    }

    [Test]
    public void TestOpenFilesWithDescriptorByExtensionAndLength()
    {
      Blob("v5.udf", "UserConfigDescriptorV5.xml", "Variant", (ushort)9, "Version", (ushort)600, "ModbusID_S_M", (ushort)33);
      using (var ui = new FormDriver())
      {
        Open(ui, "buttonMotorFanConfigOpenConfig", ConfigureTest.Std("00750_001.mcf"));
        Assert.AreEqual("MotorConfig", Type(ui));
        // The grid has one more row than the config has items, so 28 rows show the motor
        // descriptor's items.
        Assert.AreEqual(28, ui.Get<DataGridView>("dataGridViewMotorFanConfig").Rows.Count - 1);

        Open(ui, "buttonMotorFanConfigOpenConfig", ConfigureTest.Std("00750_001.fcf"));
        Assert.AreEqual("FanConfig", Type(ui));
        Assert.AreEqual("00750", Value(ui, "Fan Config Var").ToString());

        // The same .udf extension with a V5-length file loads the V5 descriptor. The file name box
        // shows the full path.
        Open(ui, "buttonMotorFanConfigOpenConfig", "v5.udf");
        Assert.AreEqual(5, ui.Get<NumericUpDown>("numericUpDownMotorFanConfigConfigVersion").Value);
        Assert.AreEqual((ushort)33, Value(ui, "ModbusID_S_M"));
        Assert.AreEqual(Path.GetFullPath("v5.udf"), ui.Get<TextBox>("textBoxMotorFanConfigFileName").Text);
      }
    }

    [Test]
    public void TestEditValuesAndDescriptor()
    {
      using (var ui = new FormDriver())
      {
        Open(ui, "buttonMotorFanConfigOpenConfig", ConfigureTest.Std("00750_001.mcf"));
        // "Motor Config Ver" is stored at byte 2. "seven" is refused. 1000 is accepted, but its
        // cell turns yellow.
        Assert.IsTrue(Edit(ui, Row(ui, "Motor Config Ver"), "ColumnValue", "7"));
        Assert.AreEqual(7, Config(ui).Data[2]);
        Assert.IsFalse(Edit(ui, Row(ui, "Motor Config Ver"), "ColumnValue", "seven"));
        Assert.IsTrue(Edit(ui, Row(ui, "Motor Config Ver"), "ColumnValue", "1000"));
        Assert.AreEqual(System.Drawing.Color.Yellow, Row(ui, "Motor Config Ver").Cells["ColumnValue"].Style.BackColor);

        var grid = ui.Get<DataGridView>("dataGridViewMotorFanConfig");
        // With the CRC row current, Insert Line adds a 29th item, and the test reaches it as grid
        // row 28.
        grid.CurrentCell = Row(ui, "CRC").Cells["ColumnName"];
        ui.Click("buttonMotorFanConfigDescriptorInsertLine");
        Assert.AreEqual(29, Config(ui).ContentDescriptions.Length);
        var added = grid.Rows[28];
        // The new item takes a name and offset 80. Its type can be changed in turn, and InfoText,
        // U4 and U8 are each accepted.
        Assert.IsTrue(Edit(ui, added, "ColumnName", "spare"));
        Assert.IsTrue(Edit(ui, added, "ColumnOffset", "80"));
        Assert.IsTrue(Edit(ui, added, "ColumnDataType", "InfoText"));
        Assert.IsTrue(Edit(ui, added, "ColumnDataType", "U4"));
        Assert.IsTrue(Edit(ui, added, "ColumnDataType", "U8"));
        // As U8, 300 is refused and 200 is stored in byte 80.
        Assert.IsFalse(Edit(ui, added, "ColumnValue", "300"));
        Assert.IsTrue(Edit(ui, added, "ColumnValue", "200"));
        Assert.AreEqual(Config_t.DataType.U8, Config(ui).ContentDescriptions[28].DataType);
        Assert.AreEqual(200, Config(ui).Data[80]);
      }
    }

    [Test]
    public void TestSaveConfigFile()
    {
      File.Delete("edited.mcf");
      using (var ui = new FormDriver())
      {
        Open(ui, "buttonMotorFanConfigOpenConfig", ConfigureTest.Std("00750_001.mcf"));
        Edit(ui, Row(ui, "motor_pp"), "ColumnValue", "5");
        Open(ui, "buttonMotorFanConfigSaveConfig", "edited.mcf");
      }
      var expected = File.ReadAllBytes(ConfigureTest.Std("00750_001.mcf"));
      // The saved file differs from the shipped one only at bytes 9 and 10, which hold motor_pp =
      // 5 low byte first.
      expected[9] = 5;
      expected[10] = 0;
      Assert.AreEqual(expected, File.ReadAllBytes("edited.mcf"));
    }

    [Test]
    public void TestSendConfigToDrive()
    {
      Blob("new.mcf", "MotorConfigDescriptorPM_102.xml", "Motor Config Var", (ushort)2000, "Motor Config Ver", (ushort)3, "motor_pp", (ushort)4);
      // zero.fcf sets only the version, so its variant stays zero. The send is then refused with
      // the message checked below.
      Blob("zero.fcf", "FanConfigDescriptor_36.xml", "Fan Config Ver", (ushort)3);
      using (var device = new StandIn(""))
      using (var ui = new FormDriver(device.Port))
      {
        Open(ui, "buttonMotorFanConfigOpenConfig", "zero.fcf");
        ui.Click("buttonMotorFanConfigSendConfig");
        Assert.AreEqual(new[] { "The config is invalid. It is forbidden to have Variant or version to be zero." }, ui.Messages);

        Open(ui, "buttonMotorFanConfigOpenConfig", "new.mcf");
        // The edited motor_pp is sent. After Get, the device returns variant 2000 (shown as
        // "02000") and motor_pp 6.
        Edit(ui, Row(ui, "motor_pp"), "ColumnValue", "6");
        ui.Click("buttonMotorFanConfigSendConfig");
        ui.Click("buttonMotorFanConfigGetMotorConfig");
        Assert.AreEqual("02000", Value(ui, "Motor Config Var").ToString());
        Assert.AreEqual((ushort)6, Value(ui, "motor_pp"));
      }
    }

    [Test]
    public void TestSendAfterReplaceWithAcDescriptor()
    {
      // ac.mcf is built with the 128-byte PM layout and MotorType 2. Its descriptor is then
      // swapped for the AC one before the send.
      Blob("ac.mcf", "MotorConfigDescriptorPM_128.xml", "Motor Config Var", (ushort)2001, "Motor Config Ver", (ushort)3, "MotorType", (byte)2);
      using (var device = new StandIn(""))
      using (var ui = new FormDriver(device.Port))
      {
        Open(ui, "buttonMotorFanConfigOpenConfig", "ac.mcf");
        Open(ui, "buttonMotorFanConfigDescriptorOpenAndReplace", "Config/MotorConfigDescriptorAC.xml");
        ui.Click("buttonMotorFanConfigSendConfig");

        // Another file is opened first, so that after Get the grid holds the device's data. That
        // data must equal ac.mcf byte for byte.
        Open(ui, "buttonMotorFanConfigOpenConfig", ConfigureTest.Std("00750_001.mcf"));
        ui.Click("buttonMotorFanConfigGetMotorConfig");
        Assert.AreEqual(File.ReadAllBytes("ac.mcf"), Config(ui).Data);
      }
    }

    [Test]
    public void TestSaveDescriptor()
    {
      File.Delete("saved.xml");
      using (var ui = new FormDriver())
      {
        Open(ui, "buttonMotorFanConfigOpenConfig", ConfigureTest.Std("00750_001.fcf"));
        // Only the unit of OmegaMax is edited before the descriptor is saved. It reloads as item 2
        // of 7, with config type FanConfig.
        Edit(ui, Row(ui, "OmegaMax"), "ColumnUnit", "rad/s");
        Open(ui, "buttonMotorFanConfigDescriptorSave", "saved.xml");
      }
      var saved = Config_t.LoadConfigDescription("saved.xml");
      Assert.AreEqual(LANNERIO.DV.Common.ConfigType_t.FanConfig, saved.ConfigType);
      Assert.AreEqual(7, saved.ContentDescriptions.Length);
      Assert.AreEqual("rad/s", saved.ContentDescriptions[2].Unit);
      // loading the descriptor left its defaults as they were
      Assert.AreEqual(Config_t.LoadConfigDescription("Config/FanConfigDescriptor_36.xml").ContentDescriptions.Select(d => d.DefaultValue), saved.ContentDescriptions.Select(d => d.DefaultValue));
    }

    [Test]
    public void TestOpenDescriptorGivesEmptyConfig()
    {
      using (var ui = new FormDriver())
      {
        // Opening a bare descriptor gives an empty config: 3 items, shown in 4 grid rows.
        Open(ui, "buttonMotorFanConfigDescriptorOpen", "Config/GridConfigDescriptor.xml");
        Assert.AreEqual("GridConfig", Type(ui));
        Assert.AreEqual(3, Config(ui).ContentDescriptions.Length);
        Assert.IsTrue(Config(ui).EmptyConfig);
        Assert.AreEqual(4, ui.Get<DataGridView>("dataGridViewMotorFanConfig").Rows.Count);
      }
    }

    [Test]
    public void TestReplaceDescriptorKeepsData()
    {
      using (var ui = new FormDriver())
      {
        Open(ui, "buttonMotorFanConfigOpenConfig", ConfigureTest.Std("00750_001.mcf"));
        // After the swap to the 128-byte layout, CRC sits at offset 126. The first 100 data bytes
        // and the motor variant stay as they were read from the shipped file.
        Open(ui, "buttonMotorFanConfigDescriptorOpenAndReplace", "Config/MotorConfigDescriptorPM_128.xml");
        Assert.AreEqual(126, Config(ui).ContentDescriptions.Single(d => d.Name == "CRC").Offset);
        Assert.AreEqual(File.ReadAllBytes(ConfigureTest.Std("00750_001.mcf")).Take(100), Config(ui).Data.Take(100));
        Assert.AreEqual("00750", Value(ui, "Motor Config Var").ToString());
      }
    }

    [Test]
    public void TestOpenRefusesBadLengths()
    {
      // A 300-byte .udf and a 50-byte .mcf are each refused with one message. The file name box
      // stays empty.
      File.WriteAllBytes("long.udf", new byte[300]);
      File.WriteAllBytes("short.mcf", File.ReadAllBytes(ConfigureTest.Std("00750_001.mcf")).Take(50).ToArray());
      using (var ui = new FormDriver())
      {
        Open(ui, "buttonMotorFanConfigOpenConfig", "long.udf");
        Open(ui, "buttonMotorFanConfigOpenConfig", "short.mcf");
        Assert.AreEqual(2, ui.Messages.Count);
        StringAssert.Contains("to longe", ui.Messages[0]);
        StringAssert.Contains("ByteLength: 50", ui.Messages[1]);
        Assert.AreEqual("", ui.Get<TextBox>("textBoxMotorFanConfigFileName").Text);
      }
    }
  }
}
