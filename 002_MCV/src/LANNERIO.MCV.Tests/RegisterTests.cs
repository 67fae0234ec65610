using System.IO.Ports;
using NUnit.Framework;
using LANNERIO.DV.Common;
using LANNERIO.MCV;

namespace LANNERIO.MCV_Test
{
  [TestFixture]
  public class RegisterTest
  {
    [Test]
    public void TestCoilsSizedAndGatedByVersion()
    {
      var old = new Coils_t(202);
      Assert.AreEqual(14, old.Data.Length);
      Assert.IsFalse(old[CoilBits.FIRMWARE_LOCKED], "beyond the version's map reads false");
      old[CoilBits.CONTROL_ANALOG_INPUT] = true;
      Assert.AreEqual(Coils_t.SpeedControlSource_t.Analog, old.SpeedControlMode);
      Assert.AreEqual(Coils_t.AnalogStartVoltage_t._2V, old.AnalogStartVoltage);

      var coils = new Coils_t(400);
      coils.SpeedControlMode = Coils_t.SpeedControlSource_t.Auto;
      Assert.IsTrue(coils[CoilBits.AUTODETECT_CONTROL_MODE]);
      Assert.AreEqual(Coils_t.SpeedControlSource_t.Auto, coils.SpeedControlMode);
      coils.AnalogStartVoltage = Coils_t.AnalogStartVoltage_t._1V;
      Assert.IsTrue(coils[CoilBits.START_VOLTAGE_1V]);
      coils.RotationDirection = Coils_t.RotationDirection_t.CW;
      Assert.IsTrue(coils[CoilBits.ROTATION_DIRECTION]);
    }

    [Test]
    public void TestHoldingRegisterCommunicationAndDriveType()
    {
      var holding = new HoldingRegister_t(400);
      holding.Baudrate = 19200;
      holding.Parity = Parity.Even;
      holding.StopBit = StopBits.Two;
      Assert.AreEqual(1, holding[HoldingRegister.BaudRate]);
      Assert.AreEqual(2, holding[HoldingRegister.Parity]);
      Assert.AreEqual(2, holding[HoldingRegister.StopBits]);
      Assert.Throws<System.ArgumentOutOfRangeException>(() => holding.Baudrate = 1234);

      holding[HoldingRegister.Drive_Type] = 5;
      Assert.AreEqual(HoldingRegister_t.DriveTypeEnum.AC_OpenLoop, holding.DriveType);
      Assert.IsTrue(holding.RotationsInHz());
      holding[HoldingRegister.Drive_Type] = 0;
      Assert.AreEqual(HoldingRegister_t.DriveTypeEnum.PM_ClosedLoop, holding.DriveType);

      holding.BACnetDeviceObjectInstance = 0x12345;
      Assert.AreEqual(0x2345, holding[HoldingRegister.BACnetDeviceObjectInstanceLOW]);
      Assert.AreEqual(1, holding[HoldingRegister.BACnetDeviceObjectInstanceHIGH]);

      var old = new HoldingRegister_t(202);
      Assert.AreEqual(0, old[HoldingRegister.BACnetMAC], "beyond the version's map reads 0");
    }

    [Test]
    public void TestInputRegisterVersionedValues()
    {
      var input = new InputRegister_t(207);
      input[InputRegister.TOTAL_POWER_CONSUMPTION_Wh] = 500;
      input[InputRegister.TOTAL_POWER_CONSUMPTION_kWh] = 12;
      input[InputRegister.TOTAL_POWER_CONSUMPTION_MWh] = 1;
      Assert.AreEqual(1012.5f, input.TotalPowerConsumption_kWh, 0.001f);
      Assert.AreEqual(0f, new InputRegister_t(206).TotalPowerConsumption_kWh);
      Assert.AreEqual(0, input[InputRegister.CURRENT_TIME_LOW], "beyond the version's map reads 0");

      var v400 = new InputRegister_t(400);
      v400[InputRegister.CURRENT_TIME_LOW] = 0x5180;
      v400[InputRegister.CURRENT_TIME_HIGH] = 0x0001;
      Assert.AreEqual(new System.DateTime(2000, 1, 2), v400.DriveTime.humanTime);
    }
  }
}
