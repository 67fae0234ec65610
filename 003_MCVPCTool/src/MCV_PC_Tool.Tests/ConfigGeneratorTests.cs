/*
 * Drives the config generator tab through a FormDriver on an STA thread. A test first picks a
 * standard power size, which enables the fields. It then types values into text boxes and leaves
 * each one, so validation and recalculation run. It checks the computed current and speed
 * regulator gains, the charts, the colour marking of values, save and open through file dialogs,
 * and transfers to a StandIn device. File dialogs take their paths from ui.Answers in queue order,
 * and message boxes are collected in ui.Messages. ConfigCalcTest checks ConfigCalc_PM and
 * ConfigCalc_AC directly, with hand-worked numbers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using LANNERIO.DV.Common;
using LANNERIO.Forms;
using LANNERIO.MCV;
using MCV_PC_Tool;
using NUnit.Framework;

namespace MCV_PC_Tool_Test
{
  [TestFixture, Apartment(ApartmentState.STA)]
  public class ConfigGeneratorTest
  {
    static readonly string Dir = TestContext.CurrentContext.WorkDirectory;
    static readonly string DefaultMotor = Path.Combine(TestContext.CurrentContext.TestDirectory, "Config/ConfigGenerator/Motor/01500_001.mcf");
    static readonly string DefaultFan = Path.Combine(TestContext.CurrentContext.TestDirectory, "Config/ConfigGenerator/Fan/01500_001.fcf");

    /// <summary>Types into a box and leaves it, so it is validated.</summary>
    static void Type(FormDriver ui, string box, string text)
    {
      // The name of each box is "textBoxConfigGenerator" plus the given suffix, so Type(ui,
      // "MotorR", …) targets textBoxConfigGeneratorMotorR.
      var textBox = ui.Get<TextBox>("textBoxConfigGenerator" + box);
      textBox.Focus();
      textBox.Text = text;
      // Moving the focus to the motor type combo makes the box lose focus, which runs its
      // validation. Pump(50) then processes the queued window messages before the caller asserts.
      ui.Get<ComboBox>("comboBoxConfigGeneratorMotorType").Focus();
      ui.Pump(50);
    }

    static string Text(FormDriver ui, string box)
    {
      return ui.Get<TextBox>("textBoxConfigGenerator" + box).Text;
    }

    /// <summary>Picks a standard power size in the chooser and takes it.</summary>
    static void NewConfig(FormDriver ui, int size)
    {
      ui.Tab("tabPageConfigGenerator");
      // The chooser holds exactly one ListBox. Index 0 is "750 W" and index 1 is "1500 W", as the
      // check in TestNewConfigFromStandardPowerSize shows.
      ui.Field<ConfigGeneratorPowersizeChooser>("powerSizeChooser").Controls.OfType<ListBox>().Single().SelectedIndex = size;
      ui.Click("buttonConfigGeneratorNewConfig_PM");
    }

    /// <summary>Starts from a standard size (the fields are disabled before), chooses AC and enters an asynchronous motor with its fan; gives Kp d.</summary>
    static string EnterAcConfig(FormDriver ui)
    {
      NewConfig(ui, 0);
      // Index 1 of the motor type combo is "AC", which shows the AC fields.
      ui.Get<ComboBox>("comboBoxConfigGeneratorMotorType").SelectedIndex = 1;
      // Each entry is split at '=' into a box-name suffix and the text to type.
      foreach (var value in new[] { "MotorVariant=2000", "MotorVersion=1", "FanVariant=2000", "FanVersion=1", "Motor_R_s=2", "Motor_R_r=1.8", "Motor_L_s=200", "Motor_L_r=200",
        "Motor_L_m=190", "MotorPolePair=2", "MotorRPMMax=3000", "MotorInertia=0.004", "MotorMaxShaftPower=1500", "MotorMaxCurrent=4", "MotorMergingPercentage=50",
        "FanInertia=0.12", "FanNorminalRPM=2800", "FanNorminalLoad=5" })
        Type(ui, value.Split('=')[0], value.Split('=')[1]);
      // Kp d is read only after every value is entered, so callers can compare it once the config
      // is loaded back.
      return Text(ui, "IReg_Kp_d");
    }

    /// <summary>The standard 1500 W motor and fan config is shown, ready to edit.</summary>
    static void Assert1500WShown(FormDriver ui)
    {
      Assert.IsTrue(ui.Get<GroupBox>("groupBoxConfigGeneratorMotor").Enabled);
      Assert.AreEqual("1500", Text(ui, "MotorVariant"));
      Assert.AreEqual("1.09998", Text(ui, "MotorR"));
      Assert.AreEqual("1500", Text(ui, "FanVariant"));
      Assert.AreEqual("0.12", Text(ui, "FanInertia"));
      Assert.AreEqual("11.69629", Text(ui, "IReg_Kp_d"));
    }

    /// <summary>The config of EnterAcConfig is shown again, with its gains.</summary>
    static void AssertAcConfigBack(FormDriver ui, string kp)
    {
      Assert.AreEqual("AC", ui.Get<ComboBox>("comboBoxConfigGeneratorMotorType").Text);
      Assert.AreEqual("2", Text(ui, "Motor_R_s"));
      // L_m was typed as 190, but the box shows 189.99481 after loading back.
      Assert.AreEqual("189.99481", Text(ui, "Motor_L_m"));
      Assert.AreEqual("0.12", Text(ui, "FanInertia"));
      // Kp d is compared as a number within 1e-3, not as text.
      Assert.AreEqual(double.Parse(kp), double.Parse(Text(ui, "IReg_Kp_d")), 1e-3);
    }

    [Test]
    public void TestMotorTypeShowsItsFieldsAndButtons()
    {
      using (var ui = new FormDriver())
      {
        NewConfig(ui, 1);
        var type = ui.Get<ComboBox>("comboBoxConfigGeneratorMotorType");
        // Switching to AC shows the AC boxes and the AC save button and hides those of the PM
        // type. Back on PM, the boxes shared by both types show the 1500 W values again.
        type.SelectedIndex = 1;
        Assert.AreEqual("AC", type.Text);
        Assert.IsTrue(ui.Get<TextBox>("textBoxConfigGeneratorMotor_L_m").Visible);
        Assert.IsFalse(ui.Get<TextBox>("textBoxConfigGeneratorMotorR").Visible);
        Assert.IsTrue(ui.Get<Button>("buttonConfigGeneratorSave_AC").Visible);
        Assert.IsFalse(ui.Get<Button>("buttonConfigGeneratorNewConfig_PM").Visible);

        // the boxes both types share show the PM values again, not those of the AC structure
        Type(ui, "Motor_R_s", "2");
        type.SelectedIndex = 0;
        Assert1500WShown(ui);

        // Index 2, "PM NZ", shows the PM resistance box again and hides the AC save button.
        type.SelectedIndex = 2;
        Assert.AreEqual("PM NZ", type.Text);
        Assert.IsTrue(ui.Get<TextBox>("textBoxConfigGeneratorMotorR").Visible);
        Assert.IsFalse(ui.Get<Button>("buttonConfigGeneratorSave_AC").Visible);
      }
    }

    [Test]
    public void TestNewConfigFromStandardPowerSize()
    {
      using (var ui = new FormDriver())
      {
        // The motor group stays disabled until a power size is taken.
        Assert.IsFalse(ui.Get<GroupBox>("groupBoxConfigGeneratorMotor").Enabled);
        NewConfig(ui, 1);

        Assert.AreEqual(new[] { "750 W", "1500 W" }, ui.Field<ConfigGeneratorPowersizeChooser>("powerSizeChooser").Controls.OfType<ListBox>().Single().Items
          .Cast<ConfigGeneratorPowersizeChooser.PowerSizeStruct>().Select(p => p.Name));
        Assert1500WShown(ui);
      }
    }

    [Test]
    public void TestOpenAcMotorAndFanConfig()
    {
      // Both files are deleted first, so the opens below can only read what this test saves.
      string motor = Path.Combine(Dir, "open_ac.mcf"), fan = Path.Combine(Dir, "open_ac.fcf");
      File.Delete(motor);
      File.Delete(fan);
      using (var ui = new FormDriver())
      {
        var kp = EnterAcConfig(ui);
        // Save AC asks for two paths in turn: the motor file first, then the fan file.
        ui.Answers.Enqueue(motor);
        ui.Answers.Enqueue(fan);
        ui.Click("buttonConfigGeneratorSave_AC");
        // Changing R_s and FanInertia after the save means the opens must restore the saved
        // values.
        Type(ui, "Motor_R_s", "3");
        Type(ui, "FanInertia", "0.5");

        // Each click of the open button takes one queued path: first the motor file, then the fan
        // file.
        ui.Answers.Enqueue(motor);
        ui.Click("buttonConfigGeneratorOpen_AC");
        ui.Answers.Enqueue(fan);
        ui.Click("buttonConfigGeneratorOpen_AC");

        AssertAcConfigBack(ui, kp);
      }
    }

    [Test]
    public void TestValuesGiveGainsChartsAndMarking()
    {
      using (var ui = new FormDriver())
      {
        NewConfig(ui, 0);
        Type(ui, "MotorR", "1");
        Type(ui, "FanNorminalLoad", "4.5");

        // R = 1 Ohm, L = 12 mH: s = 300 1/s, Kp = 2 sqrt(L^2 s^2 - L s R) + 2 L s - R, Ki = Kp s
        Assert.AreEqual(12.3188, double.Parse(Text(ui, "IReg_Kp_d")), 0.01);
        Assert.AreEqual(12.3188 * 300, double.Parse(Text(ui, "IReg_Ki_d")), 3);
        Assert.AreEqual(0.001, ui.Get<Chart>("chartConfigGeneratorIRegResponse").ChartAreas["ChartArea1"].AxisX.Interval, "L/R >= 1 ms");
        Assert.AreEqual("Speed reg step Response", ui.Get<Chart>("chartConfigGeneratorSpeedRegulatorResponse").Series.Single().Name);

        // 150 Ohm is above the PM limit, so the box turns ApplicationLookAndFeel.Red. Text that
        // does not parse as a number uses plain Color.Red instead.
        Type(ui, "MotorR", "150");
        Assert.AreEqual(ApplicationLookAndFeel.Red, ui.Get<TextBox>("textBoxConfigGeneratorMotorR").BackColor);
        Type(ui, "MotorTorqueConstant", "1,5x");
        Assert.AreEqual(Color.Red, ui.Get<TextBox>("textBoxConfigGeneratorMotorTorqueConstant").BackColor);
        Assert.IsTrue(ui.Get<TextBox>("textBoxConfigGeneratorMotorTorqueConstant").Focused, "a value that is not a number keeps the focus");
      }
    }

    [Test]
    public void TestTrackBarTunesAndAutoGainFindsCurrentGains()
    {
      using (var ui = new FormDriver())
      {
        NewConfig(ui, 1);
        var kp = double.Parse(Text(ui, "IReg_Kp_d"));
        // The track bar counts in percent, so 150 makes Kp d 1.5 times the computed value. Kp q
        // stays as it was.
        ui.Get<TrackBar>("trackBarConfigGeneratorIRegGain_d").Value = 150;
        Assert.AreEqual(1.5 * kp, double.Parse(Text(ui, "IReg_Kp_d")), 1e-3);
        Assert.AreEqual(kp, double.Parse(Text(ui, "IReg_Kp_q")), 1e-3);

        // Auto gain sets the d and q track bars to the same value. Step-response function is then
        // checked with that gain and the arguments used here.
        ui.Click("buttonConfigGeneratorAutoGain_PM");
        var gain = ui.Get<TrackBar>("trackBarConfigGeneratorIRegGain_q").Value;
        Assert.AreEqual(gain, ui.Get<TrackBar>("trackBarConfigGeneratorIRegGain_d").Value);
        // the gain whose step response has reached 1 after 1 ms
        Assert.AreEqual(1.0, ConfigCalc_PM.IRegStepresponseFunction(0.007, 1.1, gain / 100.0, 0.001), 0.01);
        // Kp q is compared only to within 0.2, scaled by that gain.
        Assert.AreEqual(gain / 100.0 * kp, double.Parse(Text(ui, "IReg_Kp_q")), 0.2);
      }
    }

    [Test]
    public void TestSaveMotorAndFanConfig()
    {
      string motor = Path.Combine(Dir, "save.mcf"), fan = Path.Combine(Dir, "save.fcf");
      File.Delete(motor);
      File.Delete(fan);
      using (var ui = new FormDriver())
      {
        NewConfig(ui, 0);
        Type(ui, "MotorR", "3");
        ui.Answers.Enqueue(motor);
        ui.Answers.Enqueue(fan);
        ui.Click("buttonConfigGeneratorSave_PM");

        // The saved motor file is decoded with the 102-byte PM descriptor. motor_r_s must hold the
        // typed 3, and Q_KPs the Kp q shown in the form.
        var config = Config_t.LoadConfigDescription("Config/MotorConfigDescriptorPM_102.xml");
        config.Data = File.ReadAllBytes(motor);
        Assert.AreEqual(3.0, config.GetData<double>("motor_r_s"), 1e-3);
        Assert.AreEqual(double.Parse(Text(ui, "IReg_Kp_q")), config.GetData<double>("Q_KPs"), 0.01);
        Assert.AreEqual(102, config.Data.Length);
        Assert.AreEqual(36, File.ReadAllBytes(fan).Length);
      }
    }

    [Test]
    public void TestReadConfigsFromDrive()
    {
      // The StandIn is started with the default 1500 W motor and fan files, so reading from the
      // drive must show the 1500 W values.
      using (var device = new StandIn("--mcf " + DefaultMotor + " --fcf " + DefaultFan))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonConfigGeneratorGetConfigFromDrive_PM");

        Assert1500WShown(ui);
      }
    }

    [Test]
    public void TestSendAcConfigsToDriveAndReadBack()
    {
      using (var device = new StandIn(""))
      using (var ui = new FormDriver(device.Port))
      {
        var kp = EnterAcConfig(ui);
        ui.Click("buttonConfigGeneratorSendConfigToDrive_AC");
        // After the send, ui.Messages holds only "Choose power size". The read-back below checks
        // what the drive then holds.
        Assert.AreEqual(new[] { "Choose power size" }, ui.Messages);

        // L_m is changed and the type is set back to PM before reading. The read must therefore
        // restore the AC type, the sent L_m and the fan variant 2000.
        Type(ui, "Motor_L_m", "150");
        ui.Get<ComboBox>("comboBoxConfigGeneratorMotorType").SelectedIndex = 0;
        ui.Click("buttonConfigGeneratorGetConfigFromDrive_PM");

        AssertAcConfigBack(ui, kp);
        Assert.AreEqual("2000", Text(ui, "FanVariant"));
      }
    }

    [Test]
    public void TestSanityLimits()
    {
      using (var ui = new FormDriver())
      {
        NewConfig(ui, 0);
        // PM: appSetting ConfigGeneratorPM_MaxR = 100, limits included
        Type(ui, "MotorR", "100");
        // 100 is accepted with the normal background, so the PM limit includes its bound. 100.5 is
        // outside it.
        Assert.AreEqual(ApplicationLookAndFeel.TextBoxBackGround, ui.Get<TextBox>("textBoxConfigGeneratorMotorR").BackColor);
        Type(ui, "MotorR", "100.5");
        ui.Click("buttonConfigGeneratorSendConfigToDrive_PM");
        // ui.Messages gathers every message in order. Sending the PM config with an out-of-range
        // value adds "No complete PM config present".
        Assert.AreEqual(new[] { "Choose power size", "No complete PM config present" }, ui.Messages);

        // AC: limits excluded
        ui.Get<ComboBox>("comboBoxConfigGeneratorMotorType").SelectedIndex = 1;
        // For AC R_s, 9.9 passes and 10 is marked red, so the upper bound 10 is itself refused.
        Type(ui, "Motor_R_s", "9.9");
        Assert.AreEqual(ApplicationLookAndFeel.TextBoxBackGround, ui.Get<TextBox>("textBoxConfigGeneratorMotor_R_s").BackColor);
        Type(ui, "Motor_R_s", "10");
        Assert.AreEqual(ApplicationLookAndFeel.Red, ui.Get<TextBox>("textBoxConfigGeneratorMotor_R_s").BackColor);
      }
    }

    [Test]
    public void TestEscapeRestoresValueOfChosenMotorType()
    {
      using (var ui = new FormDriver())
      {
        EnterAcConfig(ui);
        Type(ui, "MotorPolePair", "x");
        var box = ui.Get<TextBox>("textBoxConfigGeneratorMotorPolePair");
        // OnKeyPress is protected, so it is called through reflection to pass an Escape key as a
        // user would. The box then returns to the value typed for the AC type, 2, not to "x".
        typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyPressEventArgs((char)Keys.Escape) });
        Assert.AreEqual("2", box.Text);
      }
    }
  }

  [TestFixture]
  public class ConfigCalcTest
  {
    [Test]
    public void TestPmGainsForMotorValues()
    {
      var calc = new ConfigCalc_PM { R = 2.4, L_d = 0.012, L_q = 0.006, K_T = 1.4, J_motor = 0.0012, J_fan = 0.05, pp = 4, RPM_MaxMotor = 1500, RPM_MaxFan = 1400 };
      calc.IReg_gain_d = 1;
      calc.IReg_gain_q = 2;
      calc.BEMFConstantVrms1000Rpm = 95;

      // s = 600 1/s (3 R / L rounded up to 50), Kp = 2 sqrt(L^2 s^2 - L s R) + 2 L s - R
      Assert.AreEqual(23.7576, calc.IReg_Kp_d, 1e-4);
      Assert.AreEqual(23.7576 * 600, calc.IReg_Ki_d, 0.1);
      // q: s = 1200 1/s, gain 2
      Assert.AreEqual(2 * 23.7576, calc.IReg_Kp_q, 1e-3);
      // speed: no fan load, Kp = 1.01 * 4 s J / (pp K_T) with s = 0.35
      Assert.AreEqual(1.01 * 4 * 0.35 * 0.0512 / 5.6, calc.SpeedReg_Kp, 1e-6);
      Assert.AreEqual(calc.SpeedReg_Kp * 0.35, calc.SpeedReg_Ki, 1e-9);
      Assert.AreEqual(95, calc.BEMFConstantVrms1000Rpm, 1e-9);
      Assert.AreEqual(95 / 1000.0 / (2 * Math.PI / 60 * 4) * Math.Sqrt(2.0 / 3), calc.BEMFConstantVp_Rad_s, 1e-9);
      // SetFanConfig throws ArgumentException when handed a config loaded from a motor descriptor.
      Assert.Throws<ArgumentException>(() => calc.SetFanConfig(Config_t.LoadConfigDescription("Config/MotorConfigDescriptorPM_102.xml")));

      var ac = new ConfigCalc_AC { R_s = 2, R_r = 1.8, L_s = 0.2, L_r = 0.2, L_m = 0.19, pp = 2, MotorType = 2 };
      ac.IReg_gain_dChangedEventHandler += delegate { };
      ac.IReg_gain_qChangedEventHandler += delegate { };
      ac.IReg_gain_d = 1;
      ac.IReg_gain_q = 1.5;
      // AC: sigma = (Ls Lr - Lm^2) / (Ls Lr), L = sigma Ls = 19.5 mH, s = 350 1/s
      Assert.AreEqual(0.0975, ac.Sigma, 1e-9);
      // L = 0.0975 · 0.2 = 0.0195. 3 R_s / L ≈ 308, rounded up to 350. Then L s = 6.825, and the
      // PM formula gives 2 sqrt(46.58 - 13.65) + 6.825 · 2 - 2 ≈ 23.127.
      Assert.AreEqual(23.12704, ac.IReg_Kp_d, 1e-4);
      Assert.AreEqual(23.12704 * 350, ac.IReg_Ki_d, 0.1);
      // K_T = 1.5 · pp · L_m^2 / L_r = 1.5 · 2 · 0.0361 / 0.2 = 0.5415.
      Assert.AreEqual(1.5 * 2 * 0.19 * 0.19 / 0.2, ac.K_T, 1e-9);
      // speeds in electrical rad/s, as ConfigCalc_PM keeps them: the fan config holds 2800 rpm at 2 pole pairs as 2800 * 2 pi / 60 * 2
      ac.RPM_MaxFan = 2800;
      var fan = Config_t.LoadConfigDescription("Config/FanConfigDescriptor_36.xml");
      ac.GetFanConfig(ref fan);
      // 2800 rpm at 2 pole pairs gives 2800 · 2π / 60 · 2 ≈ 586.4 rad/s.
      Assert.AreEqual(2800 * 2 * Math.PI / 60 * 2, fan.GetData<double>("OmegaMax"), 0.1);
      // At 2 pole pairs the two conversions undo each other, so 95 comes back unchanged.
      Assert.AreEqual(95, ConfigCalc_AC.Convert_Urms_per_KRPM_TO_Up_phase_per_rad_s(ConfigCalc_AC.Convert_Up_phase_per_rad_s_TO_Urms_per_KRPM(95, 2), 2), 1e-9);
    }
  }
}
