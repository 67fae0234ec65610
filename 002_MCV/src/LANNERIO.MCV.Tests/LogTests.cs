/*
 * Puts the signed 16-bit value -1250 at byte 4 of a 248-byte log record and checks that LogData
 * reads TempMax from it as -12.5.
 */
using System;
using NUnit.Framework;
using LANNERIO.MCV;

namespace LANNERIO.MCV_Test
{
  [TestFixture]
  public class LogTest
  {
    [Test]
    public void TestAlarmLogParsing()
    {
      var d = new byte[248];
      BitConverter.GetBytes((short)-1250).CopyTo(d, 4);   // temp max -12.5 °C (signed, 0.01)

      Assert.AreEqual(-12.5f, new LogData(d, 1.5f, 0, 400).TempMax.Value, 0.001f);
    }
  }
}
