using System;
using NUnit.Framework;
using LANNERIO.ModBus;

namespace LANNERIO.ModBus_Test
{
  /// <summary>
  /// Checks the Modbus CRC helper for both output shapes, for a frame that already carries its CRC,
  /// and for the offset/count overload.
  /// </summary>
  [TestFixture]
  public class CrcTest
  {
    [Test]
    public void TestCrcOfReadRequest()
    {
      var frame = new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A };

      // As bytes, the CRC comes out low byte first, in the order it is appended to a frame.
      Assert.AreEqual(new byte[] { 0xC5, 0xCD }, ModBusPort.CalculateCrc<byte[]>(frame));
      // The ushort form is the same pair read little-endian: 0xC5 low, 0xCD high, giving 0xCDC5.
      Assert.AreEqual((ushort)0xCDC5, ModBusPort.CalculateCrc<ushort>(frame));
      // Running the CRC over a frame plus its own CRC gives 0; CheckReceivedPackage relies on this
      // to validate replies.
      Assert.AreEqual((ushort)0, ModBusPort.CalculateCrc<ushort>(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }));
      // Offset 1 and count 6 skip the leading 0xFF, so the result matches the plain six-byte frame
      // above.
      Assert.AreEqual((ushort)0xCDC5, ModBusPort.CalculateCrc<ushort>(new byte[] { 0xFF, 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A }, 1, 6));
    }
  }

  [TestFixture]
  public class SRecordTest
  {
    [Test]
    public void TestConvertMergesContiguousDataLines()
    {
      var sRecord = new[]
      {
        "S00600004844521B",
        "S30900001000010203043C",
        "S30800001004050607AC",
        "S30700002000AABBF3",
        "S70500001000EA",
      };

      byte[][] lines;
      // Each output line is four address bytes followed by data, and is empty for the S0 header.
      Assert.AreEqual(ModBusPort.InvalidDataCode.None, ModBusPort.ConvertSRecordToNewFormat(sRecord, out lines));

      // Four lines: S0 header, the merged 0x1000 block, the 0x2000 block and the S7 termination
      // address.
      Assert.AreEqual(4, lines.Length);
      Assert.AreEqual(new byte[0], lines[0]);
      // The second S3 record starts at 0x1004, exactly where the first one ended, so its data is
      // appended to the same line.
      Assert.AreEqual(new byte[] { 0x00, 0x00, 0x10, 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07 }, lines[1]);
      Assert.AreEqual(new byte[] { 0x00, 0x00, 0x20, 0x00, 0xAA, 0xBB }, lines[2]);
      // The termination record has no data bytes, so only its address is emitted.
      Assert.AreEqual(new byte[] { 0x00, 0x00, 0x10, 0x00 }, lines[3]);

      // S1 (and S2) addresses are sent with four bytes too
      Assert.AreEqual(ModBusPort.InvalidDataCode.None, ModBusPort.ConvertSRecordToNewFormat(new[] { "S107100001020304DE", "S9031000EC" }, out lines));
      // A 2-byte S1 address of 0x1000 still comes out as 00 00 10 00.
      Assert.AreEqual(new[] { new byte[] { 0x00, 0x00, 0x10, 0x00, 0x01, 0x02, 0x03, 0x04 }, new byte[] { 0x00, 0x00, 0x10, 0x00 } }, lines);
    }

    [Test]
    public void TestConvertRejectsInvalidLine()
    {
      byte[][] lines;

      // A line that does not start with 'S' fails the whole conversion, even after a valid S0.
      Assert.AreEqual(ModBusPort.InvalidDataCode.InvalidData, ModBusPort.ConvertSRecordToNewFormat(new[] { "S00600004844521B", "X3090000100001020304" }, out lines));
      // Record type 4 is not handled and is rejected.
      Assert.AreEqual(ModBusPort.InvalidDataCode.InvalidData, ModBusPort.ConvertSRecordToNewFormat(new[] { "S4090000100001020304" }, out lines));
    }
  }

  [TestFixture]
  public class ProductIdTest
  {
    [Test]
    public void TestRegistersOfProductIdWithoutName()
    {
      // An empty ProductID still yields 19 registers, the same count GetProductId reads.
      Assert.AreEqual(new ushort[19], new ProductID().GetModbusRegisters());
    }
  }
}
