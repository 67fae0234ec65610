/*
 * Covers the Setup, Info and Operate tabs of MainForm. SetupTest checks that serial settings are
 * loaded from Config/ToolConfig.xml at start and written back on close, and that the ID search,
 * the advanced line search and the device communication read and write agree with how the StandIn
 * device was started. InfoTest reads versions, alarms, product ID and drive clock, and writes the
 * product ID with a password. OperateTest polls live data with WaitFor, starts and stops the
 * motor, writes a constant D current and logs live data to a CSV file.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LANNERIO.MCV;
using NUnit.Framework;

namespace MCV_PC_Tool_Test
{
  [TestFixture, Apartment(ApartmentState.STA)]
  public class SetupTest
  {
    [Test]
    public void TestSerialSettingsLoadedAndSavedOnClose()
    {
      // Values other than the defaults are saved so the asserts show the form took them from the
      // file.
      var config = MCV_Tool_Config_t.GetDefault();
      config.Port.ComPort = "/dev/ttyUSB7";
      config.Port.BaudRate = 19200;
      config.Port.parity = Parity.Even;
      config.Port.ModBusID = 57;
      // The relative Config folder is created because the form reads and writes
      // Config/ToolConfig.xml under the working directory.
      Directory.CreateDirectory("Config");
      MCV_Tool_Config_t.SaveConfig("Config/ToolConfig.xml", config);

      // MainForm is built directly, without FormDriver, so controls are found with
      // Controls.Find(name, true), which searches inside nested tab pages.
      var form = new MCV_PC_Tool.MainForm();
      form.Show();
      Assert.AreEqual(19200, ((ComboBox)form.Controls.Find("comboBoxSetupSerialBaudRate", true)[0]).SelectedItem);
      Assert.AreEqual(Parity.Even, ((ComboBox)form.Controls.Find("comboBoxSetupSerialParity", true)[0]).SelectedItem);
      Assert.AreEqual(57, ((NumericUpDown)form.Controls.Find("numericUpDownSetupSerialPortModBusId", true)[0]).Value);
      ((ComboBox)form.Controls.Find("comboBoxSetupSerialStopBits", true)[0]).SelectedItem = StopBits.Two;
      form.Close();

      config = MCV_Tool_Config_t.LoadConfig("Config/ToolConfig.xml");
      Assert.AreEqual(StopBits.Two, config.Port.stopBits);
      // The baud rate, untouched on the form, must come through the load and save unchanged.
      Assert.AreEqual(19200, config.Port.BaudRate);
    }

    [Test]
    public void TestSearchFindsModbusId()
    {
      // The device is started on ID 57, and the search must put the ID it finds into the serial ID
      // field.
      using (var device = new StandIn("--id 57"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonSetupSearchModbusId");
        Assert.AreEqual(57, ui.Get<NumericUpDown>("numericUpDownSetupSerialPortModBusId").Value);
        // The found message may appear in a message box or on the status line, so both are joined
        // before the text is searched.
        StringAssert.Contains("Found device at : 57", string.Join("|", ui.Messages) + ui.Status);
      }
    }

    [Test]
    public void TestAdvancedSearchFindsLineSettings()
    {
      using (var device = new StandIn("--baud 19200 --parity even"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Get<ComboBox>("comboBoxSetupSerialAdvSearch").SelectedIndex = 1;
        var bauds = ui.Get<CheckedListBox>("checkedListBoxBaudRate");
        // Only 19200 is checked, and every parity but Odd, so the search must reach the device's
        // Even setting among the others it tries.
        for (int i = 0; i < bauds.Items.Count; i++)
          bauds.SetItemChecked(i, (int)bauds.Items[i] == 19200);
        var parities = ui.Get<CheckedListBox>("checkedListBoxParity");
        for (int i = 0; i < parities.Items.Count; i++)
          parities.SetItemChecked(i, (Parity)parities.Items[i] != Parity.Odd);
        // A short read timeout and one retry keep each failed try brief, though the click is still
        // given 120000 ms.
        ui.Get<NumericUpDown>("numericUpDownReadTimeout").Value = 20;
        ui.Get<NumericUpDown>("numericUpDownRetries").Value = 1;

        ui.Click("buttonAdvancedSearchStart", 120000);

        // The found ID, baud rate, parity and stop bits are all checked in one status text.
        StringAssert.Contains("Found device; id: 54: baudrate:19200 parity: Even stopbits: One", ui.Status);
      }
    }

    [Test]
    public void TestDeviceCommunicationReadAndWrite()
    {
      using (var device = new StandIn("--id 54"))
      using (var ui = new FormDriver(device.Port))
      {
        // Get reads the drive's own Modbus settings into the DeviceCom fields, first ID 54 as the
        // device was started.
        ui.Click("buttonSetupDeviceComGet");
        Assert.AreEqual(54, ui.Get<NumericUpDown>("numericUpDownSetupDeviceComModbusID").Value);

        ui.Get<NumericUpDown>("numericUpDownSetupDeviceComModbusID").Value = 60;
        // Set writes ID 60 to the drive, after which it answers on 60, so the serial ID is moved
        // there before the next Get.
        ui.Click("buttonSetupDeviceComSet");
        Assert.AreEqual(60, ui.Get<NumericUpDown>("numericUpDownSetupDeviceComModbusID").Value);

        ui.Get<NumericUpDown>("numericUpDownSetupSerialPortModBusId").Value = 60;
        ui.Click("buttonSetupDeviceComGet");
        Assert.AreEqual(60, ui.Get<NumericUpDown>("numericUpDownSetupDeviceComModbusID").Value);
        // The same Get also fills the drive's baud rate field, checked here as 38400.
        Assert.AreEqual(38400, ui.Get<ComboBox>("comboBoxSetupDeviceSerialBaudrate").SelectedItem);
      }
    }
  }

  [TestFixture, Apartment(ApartmentState.STA)]
  public class InfoTest
  {
    [Test]
    public void TestInfoShowsVersionsAlarmsAndProductId()
    {
      // Versions 400, 215 and 251 given here appear on the Info tab as 4.00, 2.15 and 2.51.
      using (var device = new StandIn("--version 400 --moc-version 215 --aoc-boot 251 --alarms 5 --product-id 12/12345678/7/24/MCV-STANDIN"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonInfoUpdate");

        Assert.AreEqual("4.00", ui.Get<TextBox>("textBoxInfoAOC_SW_Version").Text);
        Assert.AreEqual("2.15", ui.Get<TextBox>("textBoxInfoMOC_SW_Version").Text);
        Assert.AreEqual("2.51", ui.Get<TextBox>("textBoxInfoAOC_BootSW_Version").Text);
        Assert.AreEqual(new[] { "Rotor Blocked" }, ui.Get<TextBox>("textBoxInfoAlarm").Lines);
        // The product ID 12/12345678/7/24/MCV-STANDIN is shown as P/N followed by S/N, with the 7
        // padded to 0007.
        Assert.AreEqual("P/N: MCV-STANDIN  S/N: 12:12345678:0007:24", ui.Get<TextBox>("textBoxInfoProductId").Text);

        // a drive below 2.50 (17.0) hides the grid config; the next drive from 2.50 shows it again
        using (var older = new StandIn("--version 203"))
        {
          // Setting the COM port text switches the same form to the second device without a new
          // FormDriver.
          ui.Get<ComboBox>("comboBoxSetupSerialComPort").Text = older.Port;
          ui.Click("buttonInfoUpdate");
          Assert.IsFalse(ui.Get<TextBox>("textBoxInfoGridConfigVersion").Visible);
        }
        // Back on the first device, both the grid config variant and version boxes must become
        // visible again.
        ui.Get<ComboBox>("comboBoxSetupSerialComPort").Text = device.Port;
        ui.Click("buttonInfoUpdate");
        Assert.IsTrue(ui.Get<TextBox>("textBoxInfoGridConfigVariant").Visible && ui.Get<TextBox>("textBoxInfoGridConfigVersion").Visible);
      }
    }

    [Test]
    public void TestProductIdWrittenWithPassword()
    {
      // The device is started requiring password 4660; the first Set, with no password entered,
      // must be refused with a message.
      using (var device = new StandIn("--pid-password 4660"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonInfoUpdate");
        ui.Get<TextBox>("textBoxInfoProductIDName").Text = "FAN-7";
        ui.Get<NumericUpDown>("numericUpDownInfoProductIdProductOrderNumber").Value = 4711;
        ui.Get<NumericUpDown>("numericUpDownInfoProductIdWeek").Value = 3;
        ui.Click("buttonInfoProductIdSet");
        Assert.AreEqual(new[] { "Password is not set!" }, ui.Messages);

        ui.Get<NumericUpDown>("numericUpDownInfoProductIDPassword").Value = 4660;
        ui.Click("buttonInfoProductIdSet");

        // Week 3 and order number 4711 appear zero-padded as 03:04711; the rest of the S/N is not
        // checked.
        StringAssert.StartsWith("P/N: FAN-7  S/N: 03:04711:", ui.Get<TextBox>("textBoxInfoProductId").Text);
      }
    }

    [Test]
    public void TestDriveClockSetToPcTime()
    {
      using (var device = new StandIn(""))
      using (var ui = new FormDriver(device.Port))
      {
        // The first update reads the drive before the clock is set, and the second reads the new
        // drive time back.
        ui.Click("buttonInfoUpdate");
        ui.Click("buttonSetCurrentTime");
        ui.Click("buttonInfoUpdate");

        var driveTime = DateTime.Parse(ui.Get<TextBox>("textBoxDriveTime").Text);
        // Ten seconds of slack covers the time spent between setting the clock and reading it.
        Assert.That(driveTime, Is.EqualTo(DateTime.Now).Within(TimeSpan.FromSeconds(10)));
      }
    }
  }

  [TestFixture, Apartment(ApartmentState.STA)]
  public class OperateTest
  {
    /// <summary>
    /// Pumps the form's messages in 100 ms steps until the condition holds or 20 seconds pass, then
    /// asserts it once more so a timeout fails with the given text.
    /// </summary>
    static void WaitFor(FormDriver ui, Func<bool> condition, string what)
    {
      // UtcNow keeps the deadline free of local clock changes.
      var end = DateTime.UtcNow.AddSeconds(20);
      while (!condition() && DateTime.UtcNow < end)
        ui.Pump(100);
      Assert.IsTrue(condition(), what);
    }

    [Test]
    public void TestStartSpeedResetAndStop()
    {
      // The live alarm starts as Rotor Blocked because of --alarms 5, and the Reset button must
      // clear it.
      using (var device = new StandIn("--alarms 5 --ramp-up 1 --ramp-down 1 --min-rpm 300 --max-rpm 3000"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageOperate");
        WaitFor(ui, () => ui.Get<TextBox>("textBoxOperateAlarm").Text == "Rotor Blocked", "live alarm text");
        Assert.AreEqual("0 rpm", ui.Get<TextBox>("textBoxOperateRPMOut").Text);

        ui.Click("buttonOperateResetAlarm");
        WaitFor(ui, () => ui.Get<TextBox>("textBoxOperateAlarm").Text == "", "alarm reset");

        ui.Get<NumericUpDown>("numericUpDownOperateRPMSet").Value = 1500;
        ui.Click("buttonOperateStartStop");
        // The set speed of 1500 lies inside the device's 300 to 3000 rpm range.
        WaitFor(ui, () => ui.Get<TextBox>("textBoxOperateRPMOut").Text == "1500 rpm", "running at the set speed");
        Assert.AreEqual("Stop", ui.Get<Button>("buttonOperateStartStop").Text);
        // The form's OperatingDataCollection is read through ui.Field, and ranges one to two hours
        // past its last point or before its first must hold no points.
        var graph = ui.Field<LANNERIO.TimeStampDataCollection<OperateData_t>>("OperatingDataCollection");
        Assert.IsEmpty(graph.GetDatapointsInRange(graph.LastTime.AddHours(1), graph.LastTime.AddHours(2)), "graph data after the last point");
        Assert.IsEmpty(graph.GetDatapointsInRange(graph.FirstTime.AddHours(-2), graph.FirstTime.AddHours(-1)), "graph data before the first point");

        ui.Click("buttonOperateStartStop");
        WaitFor(ui, () => ui.Get<TextBox>("textBoxOperateRPMOut").Text == "0 rpm", "stopped");
      }
    }

    [Test]
    public void TestTabSelectedAfterOperateReadsOnceOperateHasEnded()
    {
      using (var device = new StandIn(""))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageOperate");
        // Live Operate data must arrive first, so the tab is left while its reads run; the Info
        // version read has to wait for them to end and still take place.
        WaitFor(ui, () => ui.Get<TextBox>("textBoxOperateRPMOut").Text == "0 rpm", "live data");
        ui.Tab("tabPageInfo");
        WaitFor(ui, () => ui.Get<TextBox>("textBoxInfoAOC_SW_Version").Text != "", "versions read");
        ui.WaitIdle();
      }
    }

    [Test]
    public void TestConstantDCurrentAndLogToFile()
    {
      // The log goes to the test's work directory and is deleted first, so the line count below
      // counts only this run.
      var file = Path.Combine(TestContext.CurrentContext.WorkDirectory, "operate.csv");
      File.Delete(file);
      using (var device = new StandIn(""))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageOperate");
        ui.Get<NumericUpDown>("numericUpDownOperateConstantDCurrent").Value = 50;
        ui.Click("buttonOperateConstantDCurrentWrite");
        // 0.000 A is the reading at rest, so any other value shows the written constant D current
        // flowing.
        WaitFor(ui, () => ui.Get<TextBox>("textBoxOperateCurrentOut").Text != "0.000 A", "constant D current flows");

        // The path is queued before the box is checked, because checking it asks for a log file.
        ui.Answers.Enqueue(file);
        ui.Get<CheckBox>("checkBoxOperateLogToFile").Checked = true;
        // At least four lines means the header and several data rows have been written.
        WaitFor(ui, () => File.Exists(file) && File.ReadAllLines(file).Length >= 4, "live data logged");
        ui.Get<CheckBox>("checkBoxOperateLogToFile").Checked = false;
      }
      var lines = File.ReadAllLines(file);
      StringAssert.StartsWith("Date time;On_Off;ResetAlarm;Control_10V_Input;PrcSet;", lines[0]);
      // A data row must have as many ';' fields as the header.
      Assert.AreEqual(lines[0].Split(';').Length, lines[2].Split(';').Length);
    }
  }
}
