using System;
using System.Linq;
using NUnit.Framework;
using LANNERIO.MCV;

namespace LANNERIO.MCV_Test
{
  [TestFixture]
  public class LogTest
  {
    // Writes the Modbus CRC of data[0 .. length-2) into the last two bytes
    static byte[] WithCrc(byte[] data)
    {
      var crc = LANNERIO.CRC.Modbus.CalculateCrc<byte[]>(data.Take(data.Length - 2));
      data[data.Length - 2] = crc[0];
      data[data.Length - 1] = crc[1];
      return data;
    }

    static void PutU16(byte[] d, int offset, int value, bool bigEndian = false)
    {
      d[offset + (bigEndian ? 1 : 0)] = (byte)value;
      d[offset + (bigEndian ? 0 : 1)] = (byte)(value >> 8);
    }

    [Test]
    public void TestAlarmLogParsing()
    {
      var d = new byte[248];
      PutU16(d, 0, 3);                        // fire mode count
      PutU16(d, 2, 7);                        // ripple count
      PutU16(d, 4, unchecked((ushort)-1250)); // temp max -12.5 °C (signed, 0.01)
      PutU16(d, 6, 2); PutU16(d, 8, 30);      // at day 2, minute 30
      d[36] = 5; d[37] = 4; PutU16(d, 38, 1); PutU16(d, 40, 10);  // rotor blocked for 4 min at 1d 10m
      d[42] = 2; d[43] = 1; PutU16(d, 44, 3); PutU16(d, 46, 0);   // over voltage at 3d
      PutU16(d, 204, 60); PutU16(d, 208, 120);                    // device stress minutes

      var log = new LogData(d, 1.5f, 0, 400);

      Assert.AreEqual(3, log.FiremodeCount);
      Assert.AreEqual(7, log.RippleCount);
      Assert.AreEqual(-12.5f, log.TempMax.Value, 0.001f);
      Assert.AreEqual(new TimeSpan(2, 0, 30, 0), log.TempMax.Time.Time);
      Assert.AreEqual(2, log.AlarmLog.Length);
      Assert.AreEqual(2, log.AlarmLog[0].Type.data, "latest alarm first");
      Assert.AreEqual(5, log.AlarmLog[1].Type.data);
      Assert.AreEqual(TimeSpan.FromMinutes(4), log.AlarmLog[1].Duration.Time);
      Assert.AreEqual(TimeSpan.FromMinutes(180), log.TotalOperationTime.Time);
      Assert.AreEqual(100f / 3, log.DeviceStressPrc[0], 0.01f);
      Assert.Throws<ArgumentException>(() => new LogData(new byte[245], 0, 0, 400));
    }

    [Test]
    public void TestEventLogParsing()
    {
      var d = new byte[60];
      d[0] = 1; d[1] = 2;
      BitConverter.GetBytes(86400u).CopyTo(d, 2);            // 2000-01-02
      PutU16(d, 6, 400); PutU16(d, 8, 215);
      BitConverter.GetBytes(60u | 0x80000000u).CopyTo(d, 10); // RTC error flag set
      WithCrc(d);

      var events = new LogDataEvent(d).events;

      Assert.AreEqual(7, events.Length);
      Assert.AreEqual(86400u, events[0].Time.timestamp);
      Assert.AreEqual(new DateTime(2000, 1, 2), events[0].Time.humanTime.ToUniversalTime());
      Assert.AreEqual(400, events[0].AOCSW);
      Assert.AreEqual(215, events[0].MOCSW);
      Assert.IsTrue(events[1].Time.isRelativeTime);
      Assert.AreEqual(60u, events[1].Time.timestamp);

      d[5] ^= 1;
      Assert.Throws<ArgumentException>(() => new LogDataEvent(d));
    }

    [Test]
    public void TestVibrationLogParsing()
    {
      var d = new byte[32];
      PutU16(d, 6, 3);
      BitConverter.GetBytes(70000u).CopyTo(d, 8);
      WithCrc(d);

      var levels = new LogDataVibration(d).levels;

      Assert.AreEqual(5, levels.Length);
      Assert.AreEqual(3, levels[1].Level);
      Assert.AreEqual(70000u, levels[1].Duration);

      d[8] ^= 1;
      Assert.Throws<ArgumentException>(() => new LogDataVibration(d));
    }

    [Test]
    public void TestExtendedAlarmLogParsing()
    {
      var d = new byte[32 + 17 * 416];
      BitConverter.GetBytes(3600u).CopyTo(d, 0);
      d[4] = (byte)'B'; d[5] = (byte)'A';
      PutU16(d, 16, 400);
      d[28] = 1;
      var header = WithCrc(d.Take(32).ToArray());
      header.CopyTo(d, 0);
      for (int j = 0; j < 17; j++)
      {
        var block = new byte[416];
        block[4] = 0xFF;
        if (j == 0)
        {
          block[3] = 10;        // big endian seconds
          block[4] = 5;         // rotor blocked
          block[5] = 2;
          PutU16(block, 6, 45, true);
          PutU16(block, 8, unchecked((ushort)-1500), true);
          PutU16(block, 14, 100, true);
        }
        WithCrc(block).CopyTo(d, 32 + j * 416);
      }

      var log = new LogDataExtAlarm(d);

      Assert.AreEqual("AB", log.header.ccfVariant);
      Assert.AreEqual(400, log.header.swVersion);
      Assert.AreEqual(1, log.header.nextIndex);
      Assert.AreEqual(1, log.SavedLogs);
      var alarm = log.ExtendedAlarmLogs[0];
      Assert.AreEqual(10u, alarm.timeStamp.timestamp);
      Assert.AreEqual(5, alarm.alarmID.data);
      Assert.AreEqual(45, alarm.igbtTemp);
      Assert.AreEqual(1500, alarm.rpm);
      Assert.AreEqual(100, alarm.phaseA[0]);
      Assert.AreEqual(new byte[12], log.scalingFactors);

      d[32 + 416 + 100] ^= 1;
      Assert.Throws<ArgumentException>(() => { var n = new LogDataExtAlarm(d).SavedLogs; });
    }
  }
}
