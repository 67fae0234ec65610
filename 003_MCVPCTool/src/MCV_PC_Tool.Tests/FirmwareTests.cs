/*
 * Builds firmware and config files on disk and feeds them through the Firmware & Config tab of the
 * main form. The files are S-record images and config blobs closed with a CRC. FormDriver drives
 * the form against a StandIn device started with command-line flags. Each test sets a file text
 * box, clicks a select or download button, and then reads the file and drive version boxes, the
 * status strip or the noted message boxes. Download wraps the common start, set, click and check
 * sequence and returns the messages for further checks. Two tests skip the form and call the MCV
 * device API directly to prepare or probe the drive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LANNERIO.MCV;
using NUnit.Framework;

namespace MCV_PC_Tool_Test
{
  /// <summary>
  /// Runs on an STA thread, as the Windows Forms windows and file dialogs the tests drive require
  /// one.
  /// </summary>
  [TestFixture, Apartment(ApartmentState.STA)]
  public class FirmwareTest
  {
    /// <summary>Folder of the files the tests program; its path must not hold a product number (the names are searched for one).</summary>
    internal static string Folder
    {
      // CreateDirectory also returns a folder that already exists, so every read of the property
      // makes sure the folder is there before a file is written into it.
      get { return Directory.CreateDirectory(Path.Combine(TestContext.CurrentContext.WorkDirectory, "firmware")).FullName; }
    }

    /// <summary>A small S-record image (S0, S3 lines, S7) whose first two bytes are the software version, big endian.</summary>
    internal static string SRecord(string name, ushort version, int lines = 3)
    {
      // Yields one S0 line, then `lines` S3 records of 16 data bytes each, then an S7 end record.
      var records = new[] { "S00600004844521B" }.Concat(Enumerable.Range(0, lines).Select(i =>
      {
        var data = new byte[16];
        // Filler in the first byte gives each data line its own content: the second line holds 2,
        // the third 3.
        data[0] = (byte)(i + 1);
        if (i == 0)
        {
          // On the first line the filler is replaced by the version, high byte first: 401 = 0x0191
          // gives the bytes 01 91.
          data[0] = (byte)(version >> 8);
          data[1] = (byte)version;
        }
        // Records follow each other 16 bytes apart, at 0x8000, 0x8010 and 0x8020 for the default
        // three lines.
        return Line("S3", 0x8000 + i * 16, data);
      })).Concat(new[] { Line("S7", 0x8000, new byte[0]) });
      var path = Path.Combine(Folder, name);
      // Overwrites an earlier file of the same name, so tests can reuse names in the shared
      // folder.
      File.WriteAllLines(path, records);
      return path;
    }

    /// <summary>
    /// Formats one S-record as the type followed by count, four address bytes, data and checksum,
    /// each as two hex digits.
    /// </summary>
    static string Line(string type, int address, byte[] data)
    {
      // The count covers the four address bytes, the data and the checksum, hence data length plus
      // 5; the address is written big endian.
      var bytes = new[] { (byte)(data.Length + 5), (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address }.Concat(data).ToList();
      // The checksum is the complement of the low byte of the sum: an S7 at 0x8000 sums
      // 05+00+00+80+00 = 0x85, so the checksum is 0x7A and the line is S705000080007A.
      bytes.Add((byte)~bytes.Sum(b => b));
      return type + string.Concat(bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>A config blob as the tool saves it: variant and version LE16, its CRC in the last two bytes.</summary>
    internal static string Blob(string name, int length, ushort variant, ushort version)
    {
      var data = new byte[length];
      // Variant at bytes 0-1 and version at 2-3; BitConverter uses host byte order, which the
      // summary's LE16 layout takes for granted.
      BitConverter.GetBytes(variant).CopyTo(data, 0);
      BitConverter.GetBytes(version).CopyTo(data, 2);
      // Filler from byte 4 up to the CRC; with length 8, as in TestPickEachFile, only bytes 4 and
      // 5 are filled.
      for (int i = 4; i < length - 2; i++)
        data[i] = (byte)i;
      // The CRC covers every byte but the last two and is stored in them, so a 64-byte blob
      // carries it in bytes 62-63.
      BitConverter.GetBytes(LANNERIO.CRC.Modbus.CalculateCrc<ushort>(data.Take(length - 2))).CopyTo(data, length - 2);
      var path = Path.Combine(Folder, name);
      File.WriteAllBytes(path, data);
      return path;
    }

    [Test]
    public void TestVersionsComparedWithFiles()
    {
      using (var device = new StandIn("--version 400 --moc-version 215"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageFirmware_Config");
        // Only Text is set: the asserts below expect the form to show the file's version without
        // any click.
        ui.Get<TextBox>("textBoxFirmwareAOCFile").Text = SRecord("1014A401.APP.S", 401);
        ui.Get<TextBox>("textBoxFirmwareControllerFile").Text = Blob("1014AB102.ccf", 64, 0x4142, 102);
        Assert.AreEqual("4.01", ui.Get<TextBox>("textBoxFirmwareAOCFileVersion").Text);
        Assert.AreEqual("4.00", ui.Get<TextBox>("textBoxFirmwareAOCDriveVersion").Text);
        Assert.AreEqual("2.15", ui.Get<TextBox>("textBoxFirmwareMOCDriveVersion").Text);
        // Variant 0x4142 is expected as AB, and version 102 as 1.02.
        Assert.AreEqual("AB 1.02", ui.Get<TextBox>("textBoxFirmwareCCFFileVersion").Text);

        // a debug build counts as 0.00; firmware of another processor, another extension or a name without a version is invalid
        foreach (var name in new[] { "1014A_AOC.APP.S 0.00", "1014F216.APP.S Invalid", "1014A401.hex Invalid" })
        {
          // Each entry is "file-name expected-text", split at the space; none of these paths is
          // written in this test.
          ui.Get<TextBox>("textBoxFirmwareAOCFile").Text = Path.Combine(Folder, name.Split(' ')[0]);
          Assert.AreEqual(name.Split(' ')[1], ui.Get<TextBox>("textBoxFirmwareAOCFileVersion").Text, name);
        }
        // The name lacks the variant and version digits that the other .mcf names carry.
        ui.Get<TextBox>("textBoxFirmwareMotorFile").Text = Path.Combine(Folder, "motor.mcf");
        Assert.AreEqual("Invalid", ui.Get<TextBox>("textBoxFirmwareMCFFileVersion").Text);
      }
    }

    [Test]
    public void TestPickEachFile()
    {
      using (var ui = new FormDriver())
      {
        ui.Tab("tabPageFirmware_Config");
        foreach (var group in new[] { "AOC", "MOC", "GOC", "HMI", "Controller", "Motor", "Fan", "Grid", "User" })
        {
          var file = Blob(group + ".bin", 8, 0, 0);
          // The driver's dialog timer hands this path to the file dialog that the click opens.
          ui.Answers.Enqueue(file);
          ui.Click("buttonFirmware" + group + "SelectFile");
          // The chosen path must land in the group's own file box.
          Assert.AreEqual(file, ui.Get<TextBox>("textBoxFirmware" + group + "File").Text);
        }
      }
    }

    /// <summary>
    /// Starts the stand-in, puts the file into a group of the Firmware &amp; Config tab, clicks its download button
    /// (answering a message box with <paramref name="answer"/>) and checks the drive's version shown afterwards.
    /// </summary>
    static List<string> Download(string standIn, string group, string file, string versionBox, string version, string answer = null)
    {
      using (var device = new StandIn(standIn))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageFirmware_Config");
        ui.Get<TextBox>("textBoxFirmware" + group + "File").Text = file;
        // Queued only when a question is expected; while an answer is queued and a dialog is open,
        // WaitIdle keeps waiting.
        if (answer != null)
          ui.Answers.Enqueue(answer);
        ui.Click("buttonFirmware" + group + "Download");
        // The failure text carries the status line and every noted message, to show why the
        // version did not change.
        Assert.AreEqual(version, ui.Get<TextBox>("textBoxFirmware" + versionBox + "DriveVersion").Text, ui.Status + string.Join("|", ui.Messages));
        return ui.Messages;
      }
    }

    [Test]
    public void TestProgramAOCEvenWhenLocked()
    {
      // The drive starts with its firmware locked; programming the AOC must still succeed.
      using (var device = new StandIn("--version 400 --firmware-locked"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageFirmware_Config");
        ui.Get<TextBox>("textBoxFirmwareAOCFile").Text = SRecord("1014A401.APP.S", 401);
        ui.Click("buttonFirmwareAOCDownload");
        Assert.AreEqual("4.01", ui.Get<TextBox>("textBoxFirmwareAOCDriveVersion").Text, ui.Status);
        // The Configure tab has read the coils again, and the lock bit must be set once more after
        // programming.
        ui.Tab("tabPageConfigure");
        Assert.IsTrue(ui.Field<Coils_t>("coilsBits")[CoilBits.FIRMWARE_LOCKED], "locked again");

        // another locked drive whose MOC flash fails until the tool gives up: locked again, and the failed job says so
        using (var failing = new StandIn("--version 400 --firmware-locked --flash-errors 18"))
        {
          ui.Get<ComboBox>("comboBoxSetupSerialComPort").Text = failing.Port;
          ui.Tab("tabPageFirmware_Config");
          ui.Get<TextBox>("textBoxFirmwareMOCFile").Text = SRecord("1014F216.APP.S", 216);
          ui.Click("buttonFirmwareMOCDownload");
          // Exactly one message box is expected, and it is the lock message.
          Assert.AreEqual(new[] { "Firmware is locked" }, ui.Messages);
        }
      }
    }

    [Test]
    public void TestProgramMOC()
    {
      // The drive goes from 2.15 to the file's 2.16.
      Download("--moc-version 215", "MOC", SRecord("1014F216.APP.S", 216), "MOC", "2.16");
    }

    [Test]
    public void TestProgramGOC()
    {
      Download("--goc-version 100", "GOC", SRecord("1042G101.APP.S", 101), "GOC", "1.01");
    }

    [Test]
    public void TestProgramHMI()
    {
      var messages = Download("--hmi", "HMI", SRecord("1024P101.APP.S", 101), "HMI", "1.01");
      // Single fails unless the HMI instruction is the only message box raised.
      StringAssert.StartsWith("1) Disconnect the HMI", messages.Single());
    }

    [Test]
    public void TestProgrammingWithoutPortFails()
    {
      // A port path with no device behind it, so both downloads must fail.
      using (var ui = new FormDriver("/dev/ttyUSB-gone"))
      {
        ui.Tab("tabPageFirmware_Config");
        ui.Get<TextBox>("textBoxFirmwareGOCFile").Text = SRecord("1042G101.APP.S", 101);
        ui.Click("buttonFirmwareGOCDownload");
        Assert.AreEqual("Programing of GOC successful : False", ui.Status);
        ui.Get<TextBox>("textBoxFirmwareHMIFile").Text = SRecord("1024P101.APP.S", 101);
        ui.Click("buttonFirmwareHMIDownload");
        Assert.AreEqual("Programing of HMI successful : False", ui.Status);
      }
    }

    [Test]
    public void TestBootloadersGiveBackTheLineSettings()
    {
      // The drive's line settings differ from those of both bootloaders, so a setting left behind
      // would make the next register read fail.
      using (var device = new StandIn("--hmi --baud 19200 --parity odd"))
      {
        var config = MCV_Tool_Config_t.GetDefault();
        config.Port.ComPort = device.Port;
        config.Port.BaudRate = 19200;
        config.Port.parity = System.IO.Ports.Parity.Odd;
        InputRegister_t inputs;
        using (var mcv = new MCV(config, null))
        {
          // the HMI bootloader runs on 115200 8N1, the AOC bootloader (here none answers) on 38400 8N1, the drive on 19200 8O1
          Assert.IsTrue(mcv.ProgramHMI_OpenClose(SRecord("1024P101.APP.S", 101), null));
          // The register read after programming shows the port is back at 19200 8O1.
          Assert.IsTrue(mcv.GetInputRegister_OpenClose(out inputs), "after the HMI");
          // With no AOC bootloader answering, the call returns false, and the read after it must
          // still succeed.
          Assert.IsFalse(mcv.ProgramBootloader_OpenClose(SRecord("1014A401.APP.S", 401), -1, 1));
          Assert.IsTrue(mcv.GetInputRegister_OpenClose(out inputs), "after no bootloader answered");
        }
      }
    }

    [Test]
    public void TestDownloadControllerConfigAfterVariantQuestion()
    {
      // The drive holds variant AA; downloading AB raises a question answered Yes, and its text
      // starts with the drive's variant.
      var messages = Download("--ccf " + Blob("1014AA100.ccf", 64, 0x4141, 100), "Controller", Blob("1014AB102.ccf", 64, 0x4142, 102), "CCF", "AB 1.02", "Yes");
      StringAssert.StartsWith("Drive Variant is\t: AA", messages.Single());
    }

    [Test]
    public void TestDownloadMotorConfig()
    {
      // Motor variant 1234 reads back as five digits, 01234, with version 1.01.
      Download("", "Motor", Blob("01234_101.mcf", 128, 1234, 101), "MCF", "01234 1.01");
    }

    [Test]
    public void TestRefusedMotorConfigLeavesMotorVariant()
    {
      using (var device = new StandIn("--mcf " + ConfigureTest.Std("01500_001.mcf")))
      {
        // the drive's motor list filled up through the device API
        var config = MCV_Tool_Config_t.GetDefault();
        config.Port.ComPort = device.Port;
        // Sends variants 1 up to MaxMotorConfigCount - 1, rewriting full.mcf for each one.
        using (var mcv = new MCV(config, null))
          for (ushort variant = 1; variant < MCV.MaxMotorConfigCount; variant++)
            Assert.IsTrue(mcv.SendConfigMotor_OpenClose(File.ReadAllBytes(Blob("full.mcf", 128, variant, 100))));
        using (var ui = new FormDriver(device.Port))
        {
          ui.Tab("tabPageFirmware_Config");
          ui.Get<TextBox>("textBoxFirmwareMotorFile").Text = Blob("02345_103.mcf", 128, 2345, 103);
          ui.Click("buttonFirmwareMotorDownload");
          // Leaving the tab and coming back reads the drive again; the motor variant must still be
          // 01500 after the download is refused.
          ui.Tab("tabPageConfigure");
          ui.Tab("tabPageFirmware_Config");
          Assert.AreEqual("01500 0.01", ui.Get<TextBox>("textBoxFirmwareMCFDriveVersion").Text);
        }
      }
    }

    [Test]
    public void TestDownloadFanConfig()
    {
      // A 36-byte fan config; variant 567 shows as 00567.
      Download("", "Fan", Blob("00567_100.fcf", 36, 567, 100), "FCF", "00567 1.00");
    }

    [Test]
    public void TestDownloadGridConfig()
    {
      Download("", "Grid", Blob("1042AC103.gcf", 64, 0x4143, 103), "GCF", "AC 1.03");
    }

    [Test]
    public void TestDownloadUserData()
    {
      // Variant 2 and version 104 are expected as UB 1.04.
      Download("", "User", Blob("1014UB104.udf", 100, 2, 104), "USF", "UB 1.04");
    }

    [Test]
    public void TestProgrammingRestartsAfterErrorsUpToSixTimes()
    {
      using (var device = new StandIn("--hmi --flash-errors 33"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageFirmware_Config");
        ui.Get<TextBox>("textBoxFirmwareHMIFile").Text = SRecord("1024P101.APP.S", 101);
        ui.Click("buttonFirmwareHMIDownload");
        Assert.AreEqual("1.00", ui.Get<TextBox>("textBoxFirmwareHMIDriveVersion").Text, "six restarts (3 tries each): given up");

        // The errors that the first click used up do not come back, so this second attempt gets
        // through.
        ui.Click("buttonFirmwareHMIDownload");
        Assert.AreEqual("1.01", ui.Get<TextBox>("textBoxFirmwareHMIDriveVersion").Text, "five restarts: programmed");
      }
    }

    [Test]
    public void TestRefusedJumpFailsTheJob()
    {
      // With GOC version 0, the GOC job is expected to fail, as the status assert shows.
      using (var device = new StandIn("--goc-version 0"))
      using (var ui = new FormDriver(device.Port))
      {
        ui.Tab("tabPageFirmware_Config");
        ui.Get<TextBox>("textBoxFirmwareGOCFile").Text = SRecord("1042G101.APP.S", 101);
        ui.Click("buttonFirmwareGOCDownload");
        Assert.AreEqual("Programing of GOC successful : False", ui.Status);
        // The update re-reads the drive; the AOC version shown proves the tool still reaches the
        // drive after the failed job.
        ui.Click("buttonFirmwareUpdate");
        Assert.AreEqual("4.00", ui.Get<TextBox>("textBoxFirmwareAOCDriveVersion").Text);
      }
    }
  }
}
