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
      return Path.Combine("Config", "ConfigGenerator", name.EndsWith(".mcf") ? "Motor" : "Fan", name);
    }

    // two motor and two fan configs in the drive, variants 750 and 1500 (750 active)
    static readonly string Configs = string.Join(" ", new[] { "00750_001.mcf", "01500_001.mcf", "00750_001.fcf", "01500_001.fcf" }.Select(f => (f.EndsWith(".mcf") ? "--mcf " : "--fcf ") + Std(f)));

    static string[] Items(FormDriver ui, string combo)
    {
      return ui.Get<ComboBox>(combo).Items.Cast<object>().Select(i => i.ToString()).ToArray();
    }

    [Test]
    public void TestReadShowsDriveParameters()
    {
      using (var device = new StandIn("--ramp-up 7 --ramp-down 9 --min-rpm 500 --max-rpm 2500 " + Configs))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");

        Assert.AreEqual(7, ui.Get<NumericUpDown>("numericUpDownConfigureRampTimeUp").Value);
        Assert.AreEqual(9, ui.Get<NumericUpDown>("numericUpDownConfigureRampTimeDown").Value);
        Assert.AreEqual(500, ui.Get<NumericUpDown>("numericUpDownConfigureRPMMin").Value);
        Assert.AreEqual(2500, ui.Get<NumericUpDown>("numericUpDownConfigureRPMMax").Value);
        Assert.AreEqual("PM Motor", ui.Get<TextBox>("textBoxConfigureMotorType").Text);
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
        ui.Choose("comboBoxConfigureRotationDirection", Coils_t.RotationDirection_t.CW);
        ui.Get<ComboBox>("comboBoxConfigureMotorVariant").Text = "1500";
        ui.Click("buttonConfigureSet");

        ui.Click("buttonConfigureGet");
        Assert.AreEqual(25, ui.Get<NumericUpDown>("numericUpDownConfigureRampTimeUp").Value);
        Assert.AreEqual(2800, ui.Get<NumericUpDown>("numericUpDownConfigureRPMMax").Value);
        Assert.AreEqual(Coils_t.RotationDirection_t.CW, ui.Get<ComboBox>("comboBoxConfigureRotationDirection").SelectedItem);
        Assert.AreEqual("1500", ui.Get<ComboBox>("comboBoxConfigureMotorVariant").Text);
      }
    }

    [Test]
    public void TestEditFollowsDriveTypeAndVersionRules()
    {
      using (var device = new StandIn("--version 250"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        Assert.IsFalse(ui.Get<ComboBox>("comboBoxConfigureAnalogInputHW").Visible);
        CollectionAssert.DoesNotContain(ui.Get<ComboBox>("comboBoxConfigureDigitalOutput1").Items, HoldingRegister_t.DigitalOutputConfig.BLDCReference);
        Assert.IsTrue(ui.Get<GroupBox>("groupBoxConfigureJumpingFrequency").Visible);

        ui.Choose("comboBoxConfigureDigitalInput1", HoldingRegister_t.DigitalInputConfig.DigitalDualSpeed);
        Assert.IsTrue(ui.Get<GroupBox>("groupBoxConfigureDualSpeed").Visible);
        Assert.IsFalse(ui.Get<GroupBox>("groupBoxConfigureJumpingFrequency").Visible);
        ui.Get<NumericUpDown>("numericUpDownConfigureDualSpeedMax").Value = 1800;
        Assert.AreEqual(1800, ui.Field<HoldingRegister_t>("holdingRegister")[HoldingRegister.Jumping_Frequency_High_1]);

        ui.Get<NumericUpDown>("numericUpDownConfigureDriveType").Value = 1;
        Assert.AreEqual("IM/AC Motor, Open loop", ui.Get<TextBox>("textBoxConfigureMotorType").Text);
        Assert.IsTrue(ui.Get<NumericUpDown>("numericUpDownConfigureUMinHz").Visible);
        Assert.IsFalse(ui.Get<ComboBox>("comboBoxConfigureMotorVariant").Visible);
        Assert.AreEqual("Min. speed [Hz]", ui.Get<Label>("labelConfigureMinRPM").Text);
      }
    }

    [Test]
    public void TestDriveTypeSetAndReadBack()
    {
      using (var device = new StandIn(""))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        ui.Get<NumericUpDown>("numericUpDownConfigureDriveType").Value = 2;
        ui.Click("buttonConfigureSetDriveType");

        ui.Click("buttonConfigureGet");
        Assert.AreEqual(2, ui.Get<NumericUpDown>("numericUpDownConfigureDriveType").Value);
        Assert.AreEqual(2, ui.Field<HoldingRegister_t>("holdingRegister")[HoldingRegister.Drive_Type]);
      }
    }

    [Test]
    public void TestDeleteActiveVariants()
    {
      using (var device = new StandIn(Configs))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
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
      using (var device = new StandIn(Configs + " --motor-variant 1500"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageConfigure");
        ui.Answers.Enqueue(motor);
        ui.Click("buttonConfigureMotorVariantSave");
        ui.Answers.Enqueue(fan);
        ui.Click("buttonConfigureFanVariantSave");
      }
      Assert.AreEqual(File.ReadAllBytes(Std("01500_001.mcf")), File.ReadAllBytes(motor));
      Assert.AreEqual(File.ReadAllBytes(Std("00750_001.fcf")), File.ReadAllBytes(fan));
    }
  }
}
