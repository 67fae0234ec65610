/*
 * Builds alarm logs, event and vibration logs, extended alarm logs and a controller config in the
 * work directory, each closed with Modbus CRCs. The images either go onto a StandIn device through
 * its flags or are opened through file dialogs that FormDriver answers. The tests then read the
 * Log tab's grids, boxes, stress table and plots. They also save or export files and compare the
 * bytes, and clear the logs on the device. Files of the wrong size and files with broken CRCs are
 * checked against the exact message box texts. Values are little endian, except the extended log's
 * block times and samples, which are big endian.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LANNERIO.DataTypes;
using NUnit.Framework;

namespace MCV_PC_Tool_Test
{
  /// <summary>
  /// Runs on an STA thread, as Windows Forms and its dialogs require one.
  /// </summary>
  [TestFixture, Apartment(ApartmentState.STA)]
  public class LogTest
  {
    /// <summary>
    /// Boot versions of 4.00 for the AOC and MOC, which the first test expects to enable the
    /// extended log buttons; the trailing space lets further flags follow.
    /// </summary>
    const string Extended = "--aoc-boot 400 --moc-boot 400 ";

    static string Dir { get { return TestContext.CurrentContext.WorkDirectory; } }

    // Writes the Modbus CRC of d[at .. at+length-2) into its last two bytes
    static byte[] Crc(byte[] d, int at = 0, int length = -1)
    {
      // A negative length means the rest of the array from `at`: Crc(e) on 60 bytes hashes bytes
      // 0-57 and writes bytes 58 and 59.
      length = length < 0 ? d.Length - at : length;
      // The CRC comes back as two bytes, stored in the order returned.
      var crc = LANNERIO.CRC.Modbus.CalculateCrc<byte[]>(d.Skip(at).Take(length - 2));
      d[at + length - 2] = crc[0];
      d[at + length - 1] = crc[1];
      return d;
    }

    static void Put(byte[] d, int at, params int[] u16)
    {
      // Each value takes the next two bytes: Put(d, 38, 1, 50) fills bytes 38-41 with 01 00 32 00
      // on a little-endian host; values are cast to ushort, so they wrap outside 0-65535.
      for (int i = 0; i < u16.Length; i++)
        BitConverter.GetBytes((ushort)u16[i]).CopyTo(d, at + 2 * i);
    }

    /// <summary>A path in the work directory with no file there (so no overwrite prompt).</summary>
    static string Fresh(string name)
    {
      var path = Path.Combine(Dir, name);
      // File.Delete does nothing when the file is absent, so this also works on a first run.
      File.Delete(path);
      return path;
    }

    static string Write(string name, byte[] data)
    {
      var path = Path.Combine(Dir, name);
      File.WriteAllBytes(path, data);
      return path;
    }

    /// <summary>Alarm log (.clf): counts, maxima, two alarms, device stress.</summary>
    static string AlarmLogFile()
    {
      // 248 bytes, with the CRC in the last two.
      var d = new byte[248];
      Put(d, 0, 2, 1, 4512, 1, 100, 241, 1, 200, 3500, 2, 10);  // fire mode, ripple, temp 45.12 at 1d 100m, 241 V, 3.5 A
      d[36] = 5; d[37] = 3; Put(d, 38, 1, 50);                  // rotor blocked 3 min at 1d 50m
      d[42] = 10; d[43] = 7; Put(d, 44, 2, 5);                  // over temperature 7 min at 2d 5m
      // The expected stress percentages are each value over the sum 1080 (600+120+300+60):
      // 120/1080 = 11.11 %, 300/1080 = 27.78 % and 60/1080 = 5.56 %.
      Put(d, 204, 600, 0, 120, 0, 300, 0, 60);                  // stress minutes: <40 %, 40-60, 60-80, >80 % at 25-50 °C
      return Write("made.clf", Crc(d));
    }

    /// <summary>Event log (60 B) + vibration log (32 B).</summary>
    static byte[] EventVibration()
    {
      // After two leading bytes come 8-byte records, each a 32-bit time and two 16-bit values.
      var e = new byte[60];
      e[0] = 1; e[1] = 2;
      BitConverter.GetBytes(86400u).CopyTo(e, 2); Put(e, 6, 390, 210);
      // The second record's time has bit 31 set on top of 3600.
      BitConverter.GetBytes(0x80000000u | 3600).CopyTo(e, 10); Put(e, 14, 400, 215);
      var v = new byte[32];
      // The vibration part is a 16-bit 3 followed by a 32-bit 5000.
      Put(v, 0, 3); BitConverter.GetBytes(5000u).CopyTo(v, 2);
      // Each part has its own CRC; together they make 92 bytes, the minimum the open dialog
      // accepts.
      return Crc(e).Concat(Crc(v)).ToArray();
    }

    /// <summary>
    /// Extended alarm log: header, block 0 at an absolute time whose lowest byte has bit 7 set,
    /// block 1 at a relative time (bit 31), 15 empty blocks, scaling (i_max 8 A, u_input_max 400 V ...).
    /// Samples: phase A/B/C and L1-L3 sines at half scale, DC link at a quarter.
    /// </summary>
    static byte[] ExtAlarmLog()
    {
      // A 32-byte header plus 17 blocks of 416 bytes makes 7104 bytes, followed by a 12-byte
      // scaling tail, 7116 bytes in all; everything starts as 0xFF, so unused blocks stay filled
      // with it.
      var d = Enumerable.Repeat((byte)0xFF, 32 + 17 * 416).Concat(new byte[] { 0x40, 0, 5, 0x40, 0, 4, 0x40, 0, 10, 0x64, 0, 9 }).ToArray();
      Array.Clear(d, 0, 32);
      BitConverter.GetBytes(700001000u).CopyTo(d, 0);
      // Header words from byte 4 are 0x4142, 3, 7, 2, 9, 1 and 400; the tests expect AB, motor
      // variant 7, fan variant 9 and software version 400 from them.
      Put(d, 4, 0x4142, 3, 7, 2, 9, 1, 400);
      // Byte 28 is the last index, 2, matching the two filled blocks.
      d[28] = 2; d[29] = 1;
      // The header CRC covers bytes 0-29 and goes into bytes 30-31.
      Crc(d, 0, 32);
      for (int j = 0; j < 17; j++)
      {
        int at = 32 + j * 416;
        if (j < 2)
        {
          // The little-endian bytes are reversed to store the time big endian; block 0 holds an
          // absolute time, block 1 a relative one.
          var time = BitConverter.GetBytes(j == 0 ? 700000500u : 0x80000000u | 1200).Reverse().ToArray();
          // After the time comes the alarm id, 5 for block 0, which is expected to show as Rotor
          // blocked; 0x17E8 is 6120, shown as 61.2.
          time.Concat(new byte[] { (byte)(j == 0 ? 5 : 12), 1, 0x17, 0xE8, 0x05, 0xDC }).ToArray().CopyTo(d, at);  // 61.2 °C, 1500 rpm
          // Eight waveforms of 25 two-byte samples fill bytes 14 to 413 of the block, leaving
          // 414-415 for its CRC.
          for (int w = 0; w < 8; w++)
            for (int n = 0; n < 25; n++)
            {
              // Waveforms 3 and 4 hold a constant 8192, a quarter of full scale; the others are
              // sines of amplitude 16383 shifted by (w % 5) thirds of a turn, so 0-2 and 5-7 each
              // form a three-phase set.
              short s = (short)(w == 3 || w == 4 ? 8192 : 16383 * Math.Sin(2 * Math.PI * n / 25 - (w % 5) * 2 * Math.PI / 3));
              d[at + 14 + w * 50 + 2 * n] = (byte)(s >> 8);
              d[at + 15 + w * 50 + 2 * n] = (byte)s;
            }
        }
        // Every block, the 0xFF ones included, gets a matching CRC, so the whole image passes the
        // checks.
        Crc(d, at, 416);
      }
      return d;
    }

    static string ControllerConfigFile()
    {
      var d = new byte[64];
      Put(d, 0, 0x4142, 3);
      new byte[] { 0, 0x40, 5, 0, 0x40, 4, 0, 0x40, 10, 0, 0x64, 9 }.CopyTo(d, 4);  // 16 A, 8 A, 512 V, 400 V (SFrac16 LE)
      return Write("drive.ccf", Crc(d));
    }

    static string Hex(System.Collections.Generic.IEnumerable<byte> data)
    {
      // Two hex digits per byte, separated by single spaces, with none before or after.
      return string.Join(" ", data.Select(b => b.ToString("X2")));
    }

    static string[] Column(DataGridView grid, int column)
    {
      // Convert.ToString turns a null cell into an empty string.
      return grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray();
    }

    // ---------------------------------------------------------------- alarm/operation log

    [Test]
    public void TestReadLogShowsAlarmsMaximaStressCountersAndEnergy()
    {
      using (var device = new StandIn(Extended + "--clf " + AlarmLogFile() + " --energy-wh 12345"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonLogGet");

        // Column 2 holds the alarm texts; row 0 is the over-temperature entry, whose 7 minutes are
        // in column 1.
        Assert.AreEqual(new[] { "Internal temperature > 95°C", "Rotor blocked" }, Column(ui.Get<DataGridView>("dataGridViewLogAlarm"), 2).Select(t => t.Trim()));
        Assert.AreEqual("7m", ui.Get<DataGridView>("dataGridViewLogAlarm").Rows[0].Cells[1].Value);
        Assert.AreEqual(new[] { "45.12", "241", "3.5" }, Column(ui.Get<DataGridView>("dataGridViewLogMaxData"), 2).Take(3));
        // The maximum's time of 1d 100m is shown as 1d,1h,40m.
        Assert.AreEqual("1d,1h,40m", ui.Get<DataGridView>("dataGridViewLogMaxData").Rows[0].Cells[1].Value.ToString());
        // Each stress cell is found at the 25-50 °C label's column and at the row of a load label.
        var stress = (TableLayoutPanel)ui.Get<Label>("labelAlarm25_50").Parent;
        foreach (var load in new[] { "40_60:11.11%", "60_80:27.78%", "80:5.56%" })
          Assert.AreEqual(load.Split(':')[1], stress.GetControlFromPosition(stress.GetColumn(ui.Get<Label>("labelAlarm25_50")), stress.GetRow(ui.Get<Label>("labelAlarm" + load.Split(':')[0]))).Text, "stress at 25-50 °C");
        Assert.AreEqual("1", ui.Get<TextBox>("textBoxLogRippleCount").Text);
        Assert.AreEqual("2", ui.Get<TextBox>("textBoxLogFireModeCount").Text);
        // 18 h is 1080 minutes, the same as the sum of the stress minutes.
        Assert.AreEqual("0d,18h,0m", ui.Get<TextBox>("textBoxLogOperationTime").Text);
        // 12345 Wh is shown as 12.345kWh.
        Assert.AreEqual("12.345kWh", ui.Get<TextBox>("textBoxLogTotalPowerConsumption").Text);
        Assert.IsTrue(ui.Get<Button>("buttonGetEventLog").Enabled, "boot versions >= 4.00 enable the extended logs");
      }
    }

    [Test]
    public void TestOpenAndSaveLogFile()
    {
      var saved = Fresh("saved.clf");
      using (var ui = new FormDriver())
      {
        ui.Answers.Enqueue(AlarmLogFile());
        ui.Click("buttonLogFileOpen");
        Assert.AreEqual(2, ui.Get<DataGridView>("dataGridViewLogAlarm").Rows.Count);
        // With no device read, the energy box reports no support for version 0.00.
        Assert.AreEqual("Not supp. in 0.00", ui.Get<TextBox>("textBoxLogTotalPowerConsumption").Text);

        ui.Answers.Enqueue(saved);
        ui.Click("buttonLogSave");
        // Only the first 248 bytes are compared, so the saved file may carry more after the log.
        Assert.AreEqual(File.ReadAllBytes(Path.Combine(Dir, "made.clf")), File.ReadAllBytes(saved).Take(248));
      }
    }

    [Test]
    public void TestExportLogAsCsvAndText()
    {
      using (var ui = new FormDriver())
      {
        ui.Answers.Enqueue(AlarmLogFile());
        ui.Click("buttonLogFileOpen");
        // The same button exports both files; the driver picks the dialog's file type from the
        // extension of the answer.
        ui.Answers.Enqueue(Fresh("log.csv"));
        ui.Click("buttonLogExport");
        ui.Answers.Enqueue(Fresh("log.txt"));
        ui.Click("buttonLogExport");
      }
      // The files are read after the form has been disposed.
      StringAssert.Contains("\"Temp max\";45.12;\"°C\";1d,1h,40m;", File.ReadAllText(Path.Combine(Dir, "log.csv")));
      StringAssert.Contains("| 40%-60%       |      11.11|       0.00|       0.00|", File.ReadAllText(Path.Combine(Dir, "log.txt")));
    }

    [Test]
    public void TestClearLog()
    {
      using (var device = new StandIn(Extended + "--clf " + AlarmLogFile()))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonLogClear");

        Assert.AreEqual(0, ui.Get<DataGridView>("dataGridViewLogAlarm").Rows.Count);
        Assert.AreEqual("0", ui.Get<TextBox>("textBoxLogFireModeCount").Text);
        Assert.AreEqual("0d,0h,0m", ui.Get<TextBox>("textBoxLogOperationTime").Text);
      }
    }

    [Test]
    public void TestClearTotalEnergy()
    {
      using (var device = new StandIn("--energy-wh 5000"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonLogGet");
        Assert.AreEqual("5.000kWh", ui.Get<TextBox>("textBoxLogTotalPowerConsumption").Text);

        ui.Click("buttonLogClearTotalPowerConsumption");
        Assert.AreEqual("0.000kWh", ui.Get<TextBox>("textBoxLogTotalPowerConsumption").Text);
      }
    }

    // ---------------------------------------------------------------- event and vibration log

    [Test]
    public void TestReadEventAndVibrationLog()
    {
      using (var device = new StandIn(Extended + "--vlf " + Write("made.vlf", EventVibration())))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonLogGet");
        // a PC off UTC: the drive's clock keeps its local time (Info: Set to PC time)
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Europe/Copenhagen");
        TimeZoneInfo.ClearCachedData();
        try { ui.Click("buttonGetEventLog"); }
        finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }

        var events = ui.Get<DataGridView>("dataGridEventLog");
        Assert.AreEqual(new[] { "390", "400" }, Column(events, 1).Take(2));
        // 86400 s, one day, must show as 2 January 2000 with no zone shift.
        Assert.AreEqual(new DateTime(2000, 1, 2).ToString(), events.Rows[0].Cells[0].Value);
        // There are five vibration rows, and only the first is filled.
        Assert.AreEqual(new[] { "3", "0", "0", "0", "0" }, Column(ui.Get<DataGridView>("dataGridVibrationLog"), 0));
        Assert.AreEqual("5000", Column(ui.Get<DataGridView>("dataGridVibrationLog"), 1)[0]);
      }
    }

    [Test]
    public void TestOpenAndSaveEventAndVibrationLogFile()
    {
      var saved = Fresh("saved.vlf");
      using (var ui = new FormDriver())
      {
        ui.Answers.Enqueue(Write("made.vlf", EventVibration()));
        ui.Click("buttonEveVibOpenFile");
        // Column 2 holds each record's second value; the row after the two records shows 0.
        Assert.AreEqual(new[] { "210", "215", "0" }, Column(ui.Get<DataGridView>("dataGridEventLog"), 2).Take(3));
        Assert.IsTrue(ui.Get<Button>("buttonEventLogSave").Enabled);

        ui.Answers.Enqueue(saved);
        ui.Click("buttonEventLogSave");
        // The saved file must equal the 92 bytes that were opened.
        Assert.AreEqual(EventVibration(), File.ReadAllBytes(saved));
      }
    }

    [Test]
    public void TestClearEventAndVibrationLog()
    {
      using (var device = new StandIn(Extended + "--vlf " + Write("made.vlf", EventVibration())))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonLogGet");
        ui.Click("buttonEveVibClearLog");

        Assert.IsTrue(Column(ui.Get<DataGridView>("dataGridEventLog"), 1).All(v => v == "0"));
        Assert.IsTrue(Column(ui.Get<DataGridView>("dataGridVibrationLog"), 1).All(v => v == "0"));
        Assert.AreEqual("0", ui.Get<TextBox>("textBoxNextUpdateIndex").Text);
      }
    }

    // ---------------------------------------------------------------- extended alarm log

    [Test]
    public void TestReadExtendedAlarmLogWithScaling()
    {
      var saved = Fresh("saved.xlf");
      using (var device = new StandIn(Extended + "--ccf " + ControllerConfigFile() + " --xlf " + Write("made.xlf", ExtAlarmLog().Take(7104).ToArray())))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonLogGet");
        // the read clears the config editor's file name (its config is replaced), from the UI thread
        var fileName = ui.Get<TextBox>("textBoxMotorFanConfigFileName");
        // A name is put in the box so the read has something to clear.
        fileName.Text = "drive.mcf";
        Thread changedOn = null;
        // Records the thread that raises TextChanged, which must be the test's own UI thread.
        fileName.TextChanged += delegate { changedOn = Thread.CurrentThread; };
        ui.Click("buttonGetExtAlarm");
        Assert.AreEqual(Thread.CurrentThread, changedOn);

        Assert.AreEqual("AB", ui.Get<TextBox>("textBoxCcfVarExtAlarmHeader").Text);
        Assert.AreEqual("7", ui.Get<TextBox>("textBoxMcfVarExtAlarmHeader").Text);
        Assert.AreEqual("400", ui.Get<TextBox>("textBoxSwVerExtAlarmHeader").Text);
        Assert.AreEqual("2", ui.Get<TextBox>("textBoxLastIndexExtAlarmHeader").Text);
        Assert.AreEqual(2, ui.Get<ComboBox>("comboBoxAlarmNumber").Items.Count);

        ui.Answers.Enqueue(saved);
        ui.Click("buttonExtAlarmSave");
        // The saved file must equal the full 7116-byte image, so the save appends scaling matching
        // the controller config.
        Assert.AreEqual(ExtAlarmLog(), File.ReadAllBytes(saved), "the log and the controller config's scaling");
      }
    }

    [Test]
    public void TestExtendedAlarmFieldsAndPlots()
    {
      using (var ui = new FormDriver())
      {
        ui.Answers.Enqueue(Write("made.xlf", ExtAlarmLog()));
        ui.Click("buttonExtAlarmOpenFile");
        // Index 1 is the block with the relative time.
        ui.Get<ComboBox>("comboBoxAlarmNumber").SelectedIndex = 1;
        Assert.AreEqual(new OJTimeStamp(1200, true).humanTime.ToString(), ui.Get<TextBox>("textBoxAlarmTime").Text);
        Assert.AreEqual(Color.LightGoldenrodYellow, ui.Get<TextBox>("textBoxAlarmTime").BackColor, "relative time");

        ui.Get<ComboBox>("comboBoxAlarmNumber").SelectedIndex = 0;
        Assert.AreEqual(new OJTimeStamp(700000500, false).humanTime.ToString(), ui.Get<TextBox>("textBoxAlarmTime").Text);
        Assert.AreNotEqual(Color.LightGoldenrodYellow, ui.Get<TextBox>("textBoxAlarmTime").BackColor, "absolute time");
        Assert.AreEqual("Rotor blocked", ui.Get<TextBox>("textBoxAlarmId").Text.Trim());
        Assert.AreEqual("61.2", ui.Get<TextBox>("textBoxAlarmIgbtTemp").Text);
        Assert.AreEqual("1500", ui.Get<TextBox>("textBoxAlarmRpm").Text);
        // half scale sines of 8 A and 400 V, a quarter of 16 A and 512 V; the axes reach 10 % beyond the data
        Assert.AreEqual(4.8, ui.Get<NPlot.Windows.PlotSurface2D>("plotSurfacePhaseABC").YAxis1.WorldMax, 0.05);
        Assert.AreEqual(-240, ui.Get<NPlot.Windows.PlotSurface2D>("plotSurfacePhaseL123").YAxis1.WorldMin, 0.5);
        Assert.AreEqual(4, ui.Get<NPlot.Windows.PlotSurface2D>("plotSurfaceDCLinkI").YAxis1.WorldMax, 0.01);
        Assert.AreEqual(128, ui.Get<NPlot.Windows.PlotSurface2D>("plotSurfaceDCLinkU").YAxis1.WorldMin, 0.1);
      }
    }

    [Test]
    public void TestOpenExtendedAlarmLogFile()
    {
      using (var ui = new FormDriver())
      {
        ui.Answers.Enqueue(Write("made.xlf", ExtAlarmLog()));
        ui.Click("buttonExtAlarmOpenFile");

        Assert.AreEqual(new OJTimeStamp(700001000, false).humanTime.ToString(), ui.Get<TextBox>("textBoxTimeStampExtAlarmHeader").Text);
        Assert.AreEqual("9", ui.Get<TextBox>("textBoxFcfVarExtAlarmHeader").Text);
        // The items are the indices of the two filled blocks.
        Assert.AreEqual(new object[] { 0, 1 }, ui.Get<ComboBox>("comboBoxAlarmNumber").Items.Cast<object>());
        Assert.IsTrue(ui.Get<Button>("buttonExtAlarmSave").Enabled);
      }
    }

    [Test]
    public void TestClearExtendedAlarmLog()
    {
      using (var device = new StandIn(Extended + "--ccf " + ControllerConfigFile() + " --xlf " + Write("made.xlf", ExtAlarmLog().Take(7104).ToArray())))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Click("buttonLogGet");
        ui.Click("buttonExtAlarmClearLog");

        Assert.AreEqual("0", ui.Get<TextBox>("textBoxLastIndexExtAlarmHeader").Text);
        Assert.AreEqual(0, ui.Get<ComboBox>("comboBoxAlarmNumber").Items.Count);
      }
    }

    // ---------------------------------------------------------------- file rules

    [Test]
    public void TestOpenRejectsFilesOfWrongSize()
    {
      using (var ui = new FormDriver())
      {
        // Each entry is "button:size", and each size is one byte past the limit its message names.
        foreach (var open in new[] { "buttonLogFileOpen:513", "buttonEveVibOpenFile:91", "buttonEveVibOpenFile:278", "buttonExtAlarmOpenFile:7103" })
        {
          ui.Answers.Enqueue(Write("wrong.log", new byte[int.Parse(open.Split(':')[1])]));
          ui.Click(open.Split(':')[0]);
        }

        Assert.AreEqual(new[] { "Max log file size is 512 byte", "Min log file size is 92 byte", "Max log file size is 277 byte", "Min log file size is 7104 byte" }, ui.Messages);
      }
    }

    [Test]
    public void TestOpenRejectsBadCrc()
    {
      using (var ui = new FormDriver())
      {
        // Byte 5 lies in the event part (0-59) and byte 70 in the vibration part (60-91); each
        // raises its own text.
        foreach (int at in new[] { 5, 70 })
        {
          var vlf = EventVibration();
          vlf[at] ^= 1;
          ui.Answers.Enqueue(Write("bad.vlf", vlf));
          ui.Click("buttonEveVibOpenFile");
        }
        // Byte 16 lies in the header, on the software version; 32 + 416 + 100 lies inside block
        // 1's samples.
        foreach (int at in new[] { 16, 32 + 416 + 100 })
        {
          var xlf = ExtAlarmLog();
          xlf[at] ^= 1;
          ui.Answers.Enqueue(Write("bad.xlf", xlf));
          ui.Click("buttonExtAlarmOpenFile");
        }

        Assert.AreEqual(new[] { "Error while checking data integrity of the log", "Error while checking data integrity (CRC) of the log",
          "Error while checking data integrity (CRC) of the header", "Error while checking data integrity (CRC) of the log" }, ui.Messages);
      }
    }

    [Test]
    public void TestOpenHexTextLogs()
    {
      using (var ui = new FormDriver())
      {
        // "XX XX .." after a 3 character prefix; the vibration log's hex follows the event log's at once
        File.WriteAllText(Path.Combine(Dir, "events.bin"), "D3 " + Hex(EventVibration().Take(60)) + Hex(EventVibration().Skip(60)));
        ui.Answers.Enqueue(Path.Combine(Dir, "events.bin"));
        ui.Click("buttonEveVibOpenFile");
        Assert.AreEqual("390", Column(ui.Get<DataGridView>("dataGridEventLog"), 1)[0]);
        Assert.AreEqual("3", Column(ui.Get<DataGridView>("dataGridVibrationLog"), 0)[0]);

        // Only the 7104 log bytes, without the scaling tail.
        File.WriteAllText(Path.Combine(Dir, "ext.bin"), "D2 " + Hex(ExtAlarmLog().Take(7104)));
        ui.Answers.Enqueue(Path.Combine(Dir, "ext.bin"));
        ui.Click("buttonExtAlarmOpenFile");
        // The last index from the header shows the hex text was parsed.
        Assert.AreEqual("2", ui.Get<TextBox>("textBoxLastIndexExtAlarmHeader").Text);
      }
    }
  }
}
