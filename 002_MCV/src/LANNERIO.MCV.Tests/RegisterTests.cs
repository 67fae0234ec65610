/*
 * Checks the register wrappers, each built for the version number passed to its constructor. That
 * version sets the data size and which registers exist, so an entry beyond the version's map reads
 * 0 or false. Names and derived values also follow the version.
 */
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
      // At version 202 the coil data holds 14 bytes.
      Assert.AreEqual(14, old.Data.Length);
      Assert.IsFalse(old[CoilBits.FIRMWARE_LOCKED], "beyond the version's map reads false");
    }

    [Test]
    public void TestHoldingRegisterCommunicationAndDriveType()
    {
      var holding = new HoldingRegister_t(400);
      // The Baudrate setter rejects 1234 with ArgumentOutOfRangeException, not by storing it.
      Assert.Throws<System.ArgumentOutOfRangeException>(() => holding.Baudrate = 1234);

      // A Drive_Type of 5 reads as AC_OpenLoop, and rotations are then given in Hz. A value of 0
      // reads as PM_ClosedLoop.
      holding[HoldingRegister.Drive_Type] = 5;
      Assert.AreEqual(HoldingRegister_t.DriveTypeEnum.AC_OpenLoop, holding.DriveType);
      Assert.IsTrue(holding.RotationsInHz());
      holding[HoldingRegister.Drive_Type] = 0;
      Assert.AreEqual(HoldingRegister_t.DriveTypeEnum.PM_ClosedLoop, holding.DriveType);

      var old = new HoldingRegister_t(202);
      Assert.AreEqual(0, old[HoldingRegister.BACnetMAC], "beyond the version's map reads 0");
    }

    [Test]
    public void TestStateBitNameFollowsVersion()
    {
      // At version 400 the bit Brake_Chopper_Fault is named "STO Fault".
      Assert.AreEqual("STO Fault", new StateBits_t(400).ToString(StateBits.Brake_Chopper_Fault));
    }

    [Test]
    public void TestInputRegisterVersionedValues()
    {
      var input = new InputRegister_t(207);
      input[InputRegister.TOTAL_POWER_CONSUMPTION_Wh] = 500;
      input[InputRegister.TOTAL_POWER_CONSUMPTION_kWh] = 12;
      input[InputRegister.TOTAL_POWER_CONSUMPTION_MWh] = 1;
      // The three registers add up: 1 MWh + 12 kWh + 500 Wh = 1000 + 12 + 0.5 = 1012.5 kWh.
      Assert.AreEqual(1012.5f, input.TotalPowerConsumption_kWh, 0.001f);
      // Version 206 gives 0 for the total, though version 207 computes it.
      Assert.AreEqual(0f, new InputRegister_t(206).TotalPowerConsumption_kWh);
      Assert.AreEqual(0, input[InputRegister.CURRENT_TIME_LOW], "beyond the version's map reads 0");

      var v400 = new InputRegister_t(400);
      v400[InputRegister.CURRENT_TIME_LOW] = 0x5180;
      v400[InputRegister.CURRENT_TIME_HIGH] = 0x0001;
      // The low and high words form 0x00015180 = 86400 seconds. Counted from 2000-01-01, that is
      // one day, so the time reads 2000-01-02.
      Assert.AreEqual(new System.DateTime(2000, 1, 2), v400.DriveTime.humanTime);
    }
  }
}
