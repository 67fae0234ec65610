/*
 * Drives the Production tab of MainForm through FormDriver. Recipes of type
 * MCV_Production_Config_t are either written with SaveConfig and loaded through the Open button,
 * or built on the tab, saved and read back with LoadConfig. The run tests pair the FormDriver with
 * a StandIn, which starts MCVDevice.exe behind a socat pty link under /dev/ttyUSB. They then check
 * the status line and, after a full run, the versions shown on the Firmware_Config tab. Folder,
 * SRecord and Blob come from FirmwareTest through the static using.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LANNERIO.MCV;
using NUnit.Framework;
using static MCV_PC_Tool_Test.FirmwareTest;

namespace MCV_PC_Tool_Test
{
  /// <summary>
  /// STA is needed because the form and the common dialogs it opens must run on a single-threaded
  /// apartment thread.
  /// </summary>
  [TestFixture, Apartment(ApartmentState.STA)]
  public class ProductionTest
  {
    /// <summary>
    /// Every test in this fixture shares one recipe path under Folder, so each test overwrites or
    /// deletes the same file.
    /// </summary>
    static string Recipe
    {
      get { return Path.Combine(Folder, "recipe.xml"); }
    }

    /// <summary>Saves the recipe and opens it on the Production tab, as a user does.</summary>
    static void Open(FormDriver ui, MCV_Production_Config_t recipe)
    {
      // The recipe goes to disk first because the tab only loads recipes from the file the Open
      // button reads.
      MCV_Production_Config_t.SaveConfig(Recipe, recipe);
      ui.Tab("tabPageProduction");
      // The path is queued before the click so it is waiting when the Open button asks for a file
      // to load.
      ui.Answers.Enqueue(Recipe);
      ui.Click("buttonProductionOpen");
    }

    [Test]
    public void TestOpenRecipe()
    {
      // Starting from GetDefault means only the fields set below differ from a default recipe, and
      // the asserts check that each of them reaches its control.
      var recipe = MCV_Production_Config_t.GetDefault();
      recipe.MOC_ProgrammWrite = true;
      recipe.MotorConfigFiles = new[] { "a.mcf", "b.mcf" };
      recipe.ModbusIdAfterProgramming = 200;
      recipe.SetDefaultMotorVariant = true;
      using (var ui = new FormDriver())
      {
        Open(ui, recipe);

        Assert.IsTrue(ui.Get<CheckBox>("checkBoxProductionWriteMOC_SW").Checked);
        Assert.IsTrue(ui.Get<Button>("buttonProductionWriteMOC_SW_Select").Enabled);
        // MOC_ProgrammFile is never set here, so the expected name is the one GetDefault supplies,
        // not an empty box.
        Assert.AreEqual("1014B_MOC_033.s", ui.Get<TextBox>("textBoxProductionMOC_SW_File").Text);
        // Several motor config files share one text box joined with '|': { "a.mcf", "b.mcf" } is
        // shown as "a.mcf|b.mcf".
        Assert.AreEqual("a.mcf|b.mcf", ui.Get<TextBox>("textBoxProductionMotorConfigFiles").Text);
        Assert.AreEqual(200, ui.Get<NumericUpDown>("numericUpDownProductionModbusAfterProgramming").Value);
        Assert.IsTrue(ui.Get<CheckBox>("checkBoxProductionSetDefaultMotorVariant").Checked);
      }
    }

    [Test]
    public void TestSaveRecipe()
    {
      // Deleting first ensures the later LoadConfig reads only what the Save button wrote, not a
      // file left by another test.
      File.Delete(Recipe);
      using (var ui = new FormDriver())
      {
        ui.Tab("tabPageProduction");
        ui.Get<CheckBox>("checkBoxProductionWriteGridConfig").Checked = true;
        ui.Get<TextBox>("textBoxProductionGridConfigFiles").Text = "1042AC103.gcf";
        ui.Get<CheckBox>("checkBoxProductionSetDefaultFanVariant").Checked = true;
        ui.Get<NumericUpDown>("numericUpDownProductionFanVariant").Value = 567;
        // This queued path answers the Save button's request for a target file.
        ui.Answers.Enqueue(Recipe);
        ui.Click("buttonProductionSave");
      }
      // The file is read after the using block, once the form has been disposed.
      var recipe = MCV_Production_Config_t.LoadConfig(Recipe);
      // Each control maps to one recipe field: the grid check box to GridConfigWrite, the grid
      // text box to the single GridConfigFile (not a list like the motor and fan files), and the
      // fan variant controls to SetDefaultFanVariant and FanVariant.
      Assert.IsTrue(recipe.GridConfigWrite);
      Assert.AreEqual("1042AC103.gcf", recipe.GridConfigFile);
      Assert.IsTrue(recipe.SetDefaultFanVariant);
      Assert.AreEqual(567, recipe.FanVariant);
      // The AOC step was never checked, so saving must leave it false rather than switch on steps
      // the user did not pick.
      Assert.IsFalse(recipe.AOC_ProgrammWrite);
    }

    [Test]
    public void TestChooseFilesOfSteps()
    {
      using (var ui = new FormDriver())
      {
        ui.Tab("tabPageProduction");
        // Checking a step is what enables its Select button, as TestStepsAndOptionsEnabled shows,
        // so each box is checked before its button is clicked.
        ui.Get<CheckBox>("checkBoxProductionWriteGOC_SW").Checked = true;
        ui.Get<CheckBox>("checkBoxProductionWriteFanConfig").Checked = true;
        // Each queued file answers one Select click, in order: the GOC S-record first, then the
        // fan config.
        ui.Answers.Enqueue(SRecord("1042G101.APP.S", 101));
        ui.Click("buttonProductionWriteGOC_SW_Select");
        ui.Answers.Enqueue(Blob("00567_100.fcf", 36, 567, 100));
        ui.Click("buttonProductionWriteFanConfigSelect");

        // Only the end of the path is compared, so the test does not depend on where Folder lies;
        // the '/' separator matches the Unix paths used for the ports.
        StringAssert.EndsWith("/1042G101.APP.S", ui.Get<TextBox>("textBoxProductionGOC_SW_File").Text);
        StringAssert.EndsWith("/00567_100.fcf", ui.Get<TextBox>("textBoxProductionFanConfigFiles").Text);
      }
    }

    [Test]
    public void TestStepsAndOptionsEnabled()
    {
      using (var ui = new FormDriver())
      {
        ui.Tab("tabPageProduction");
        // The file box starts disabled while its step is unchecked; checking the step enables it,
        // and checking the Modbus option enables the ID field.
        Assert.IsFalse(ui.Get<TextBox>("textBoxProductionAOC_SW_File").Enabled);
        ui.Get<CheckBox>("checkBoxProductionWriteAOC_SW").Checked = true;
        ui.Get<CheckBox>("checkBoxProductionModbusAfterProgramming").Checked = true;
        Assert.IsTrue(ui.Get<TextBox>("textBoxProductionAOC_SW_File").Enabled);
        Assert.IsTrue(ui.Get<NumericUpDown>("numericUpDownProductionModbusAfterProgramming").Enabled);
        // Unchecking the step disables its controls again, checked here on the Select button.
        ui.Get<CheckBox>("checkBoxProductionWriteAOC_SW").Checked = false;
        Assert.IsFalse(ui.Get<Button>("buttonProductionWriteAOC_SW_Select").Enabled);
      }
    }

    [Test]
    public void TestRunProduction()
    {
      // Every step is switched on, so one run covers all three programs, the Modbus ID change,
      // five kinds of config file and both default variants.
      var recipe = MCV_Production_Config_t.GetDefault();
      recipe.MOC_ProgrammWrite = recipe.GOC_ProgrammWrite = recipe.AOC_ProgrammWrite = true;
      // The S-records carry versions 216, 101 and 401, above the 215 and 100 the device starts
      // with, and the Firmware_Config tab later shows them as 2.16, 1.01 and 4.01.
      recipe.MOC_ProgrammFile = SRecord("1014F216.APP.S", 216);
      recipe.GOC_ProgrammFile = SRecord("1042G101.APP.S", 101);
      recipe.AOC_ProgrammFile = SRecord("1014A401.APP.S", 401);
      recipe.ChangeModbusIdAfterProgramming = true;
      recipe.ModbusIdAfterProgramming = 79;
      recipe.ControllerConfigWrite = recipe.MotorConfigWrite = recipe.FanConfigWrite = recipe.GridConfigWrite = recipe.UserConfigWrite = true;
      // The last Blob argument is the version the Firmware_Config tab shows as major.minor, 102 as
      // 1.02.
      recipe.ControllerConfigFile = Blob("1014AB102.ccf", 64, 0x4142, 102);
      // Two motor files are written, but afterwards the tab reports only the 01235 file, the one
      // MotorVariant 1235 names as default below.
      recipe.MotorConfigFiles = new[] { Blob("01234_101.mcf", 128, 1234, 101), Blob("01235_101.mcf", 128, 1235, 101) };
      recipe.FanConfigFiles = new[] { Blob("00567_100.fcf", 36, 567, 100) };
      recipe.GridConfigFile = Blob("1042AC103.gcf", 64, 0x4143, 103);
      recipe.UserConfigFile = Blob("1014UB104.udf", 100, 2, 104);
      recipe.SetDefaultMotorVariant = recipe.SetDefaultFanVariant = true;
      recipe.MotorVariant = 1235;
      recipe.FanVariant = 567;
      // The device is started with --id-after-aoc 79, the same ID the recipe sets, and the tool's
      // ID is moved to 79 before the versions are read.
      using (var device = new StandIn("--moc-version 215 --goc-version 100 --id-after-aoc 79"))
      using (var ui = new FormDriver(device.Port))
      {
        Open(ui, recipe);
        // A full run writes three programs and five configs, so the click is given 180000 ms.
        ui.Click("buttonProductionProgramStart", 180000);
        Assert.AreEqual("Production successful : True", ui.Status);

        // After the run the drive answers on ID 79, so the tool's serial ID must follow before the
        // Firmware_Config tab reads anything.
        ui.Get<NumericUpDown>("numericUpDownSetupSerialPortModBusId").Value = 79;
        ui.Tab("tabPageFirmware_Config");
        Assert.AreEqual("4.01", ui.Get<TextBox>("textBoxFirmwareAOCDriveVersion").Text);
        Assert.AreEqual("2.16", ui.Get<TextBox>("textBoxFirmwareMOCDriveVersion").Text);
        Assert.AreEqual("1.01", ui.Get<TextBox>("textBoxFirmwareGOCDriveVersion").Text);
        Assert.AreEqual("AB 1.02", ui.Get<TextBox>("textBoxFirmwareCCFDriveVersion").Text);
        Assert.AreEqual("01235 1.01", ui.Get<TextBox>("textBoxFirmwareMCFDriveVersion").Text);
        Assert.AreEqual("00567 1.00", ui.Get<TextBox>("textBoxFirmwareFCFDriveVersion").Text);
        Assert.AreEqual("AC 1.03", ui.Get<TextBox>("textBoxFirmwareGCFDriveVersion").Text);
        Assert.AreEqual("UB 1.04", ui.Get<TextBox>("textBoxFirmwareUSFDriveVersion").Text);
      }
    }

    [Test]
    public void TestCancelProduction()
    {
      var recipe = MCV_Production_Config_t.GetDefault();
      recipe.MOC_ProgrammWrite = true;
      recipe.MOC_ProgrammFile = SRecord("1014F216.APP.S", 216, 40);
      using (var device = new StandIn("--moc-version 215"))
      using (var ui = new FormDriver(device.Port))
      {
        Open(ui, recipe);
        // PerformClick is used instead of ui.Click so the test can go on while the run is still
        // active; Pump(1500) lets the run get under way.
        ui.Get<Button>("buttonProductionProgramStart").PerformClick();
        ui.Pump(1500);
        // While a run is active Start is disabled; Cancel ends the run with a failed status and
        // enables Start again.
        Assert.IsFalse(ui.Get<Button>("buttonProductionProgramStart").Enabled);
        ui.Click("buttonProductionProgramCancel");
        Assert.AreEqual("Production successful : False", ui.Status);
        Assert.IsTrue(ui.Get<Button>("buttonProductionProgramStart").Enabled);

        // Start pressed while the Info tab's read runs: nothing starts, and Start stays usable
        ui.Get<TabControl>("tabControlMain").SelectedTab = ui.Get<TabPage>("tabPageInfo");
        ui.Get<TabControl>("tabControlMain").SelectedTab = ui.Get<TabPage>("tabPageProduction");
        ui.Get<Button>("buttonProductionProgramStart").PerformClick();
        // WaitIdle lets the Info tab's read finish before Start's state is checked.
        ui.WaitIdle();
        Assert.IsTrue(ui.Get<Button>("buttonProductionProgramStart").Enabled);
      }
    }

    [Test]
    public void TestFailedFirmwareStepFailsProduction()
    {
      using (var device = new StandIn("--moc-version 215 --goc-version 100"))
      using (var ui = new FormDriver(device.Port))
      {
        // a MOC or GOC file that can't be read, a GOC file whose name gives no version
        foreach (var file in new[] { Path.Combine(Folder, "gone", "1014F216.APP.S"), Path.Combine(Folder, "gone", "1042G101.APP.S"), SRecord("goc.APP.S", 101) })
        {
          var recipe = MCV_Production_Config_t.GetDefault();
          // Only the first path ends with the MOC name, so it runs the MOC step alone and the
          // other two run the GOC step alone; both file fields get the same path.
          recipe.MOC_ProgrammWrite = file.EndsWith("1014F216.APP.S");
          recipe.GOC_ProgrammWrite = !recipe.MOC_ProgrammWrite;
          recipe.MOC_ProgrammFile = recipe.GOC_ProgrammFile = file;
          // The same form and device serve all three cases, and each Open loads a fresh recipe
          // over the last one.
          Open(ui, recipe);
          ui.Click("buttonProductionProgramStart");
          // Passing the file path as the message makes a failure name its case.
          Assert.AreEqual("Production successful : False", ui.Status, file);
        }
      }
    }

    [Test]
    public void TestRunProductionOnAlternateLineSettings()
    {
      var recipe = MCV_Production_Config_t.GetDefault();
      recipe.AOC_ProgrammWrite = recipe.ControllerConfigWrite = true;
      recipe.AOC_ProgrammFile = SRecord("1014A401.APP.S", 401);
      recipe.ControllerConfigFile = Blob("1014AB102.ccf", 64, 0x4142, 102);
      // The device runs at 19200 baud with odd parity, so the Setup combos are set to match before
      // the run.
      using (var device = new StandIn("--baud 19200 --parity odd"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Get<ComboBox>("comboBoxSetupSerialBaudRate").SelectedItem = 19200;
        ui.Get<ComboBox>("comboBoxSetupSerialParity").SelectedItem = System.IO.Ports.Parity.Odd;
        Open(ui, recipe);
        // A run with only the AOC program and the controller config is given 120000 ms.
        ui.Click("buttonProductionProgramStart", 120000);
        Assert.AreEqual("Production successful : True", ui.Status, "the AOC bootloader runs on 38400 8N1, the drive again on 19200 8O1");
      }
    }
  }
}
