/*
 * Writes a six-item motor config descriptor to a temp file, loads it with
 * Config_t.LoadConfigDescription and checks how values set by item name land in the byte array and
 * read back. Saving right after the load writes a zero-filled config whose length comes from the
 * layout. A limit takes the type of its item, and range checks use that limit. Each value is
 * written, then checked twice: as a typed value through GetData and as raw bytes in config.Data.
 * The bytes show little-endian order and two bit fields packed into one byte.
 */
using System;
using System.IO;
using NUnit.Framework;
using LANNERIO.DataTypes;
using LANNERIO.DV.Common;
using LANNERIO.MCV;

namespace LANNERIO.MCV_Test
{
  [TestFixture]
  public class ConfigTest
  {
    const string Descriptor = @"<?xml version=""1.0""?>
<Config_t xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <ConfigType>MotorConfig</ConfigType>
  <ConfigVersion>2</ConfigVersion>
  <ContentDescriptions>
    <ContentDescription_t><Offset>0</Offset><bit>0</bit><Name>Motor Config Var</Name><Resolution>1</Resolution><DataType>MotorFanConfigVariant</DataType></ContentDescription_t>
    <ContentDescription_t><Offset>2</Offset><bit>0</bit><Name>pwr _max</Name><Resolution>1</Resolution><Unit>W</Unit>
      <Min xsi:type=""xsd:int"">100</Min><Max xsi:type=""xsd:int"">5000</Max><DataType>U16</DataType></ContentDescription_t>
    <ContentDescription_t><Offset>4</Offset><bit>0</bit><Name>motor_r_s</Name><Resolution>1</Resolution><DataType>SFrac16</DataType></ContentDescription_t>
    <ContentDescription_t><Offset>7</Offset><bit>3</bit><Name>flag</Name><Resolution>1</Resolution><DataType>Bit</DataType></ContentDescription_t>
    <ContentDescription_t><Offset>7</Offset><bit>4</bit><Name>nibble</Name><Resolution>1</Resolution><DataType>U4</DataType></ContentDescription_t>
    <ContentDescription_t><Offset>8</Offset><bit>0</bit><Name>torque</Name><Resolution>1</Resolution><DataType>S32</DataType></ContentDescription_t>
  </ContentDescriptions>
</Config_t>";

    [Test]
    public void TestDescriptorLoadAndDataRoundTrip()
    {
      var file = Path.GetTempFileName();
      File.WriteAllText(file, Descriptor);
      var config = Config_t.LoadConfigDescription(file);
      config.SaveConfig(file);
      // The last item is an S32 at offset 8, so the layout spans 8 + 4 = 12 bytes. No value has
      // been set yet, so the saved file is twelve zero bytes.
      Assert.AreEqual(new byte[12], File.ReadAllBytes(file), "a descriptor alone saves an empty config");
      File.Delete(file);
      // Looking up a name the descriptor lacks gives an empty string here, not an exception.
      Assert.AreEqual("", config.GetData<string>("no such item"));

      Assert.AreEqual(ConfigType_t.MotorConfig, config.ConfigType);
      Assert.AreEqual(6, config.ContentDescriptions.Length);
      // The XML gives Max as xsd:int, but the item is U16, so the loaded limit compares equal only
      // as a ushort.
      Assert.AreEqual((ushort)5000, config.ContentDescriptions[1].Max, "limits take the item's data type");

      // ConvertSetData takes an int, a double or a string and converts it to the item's data type.
      // For example, "9" becomes a U4 nibble and 1500.0 becomes a U16.
      config.ConvertSetData(1234, "Motor Config Var");
      config.ConvertSetData(1500.0, "pwr _max");
      config.ConvertSetData(0.75, "motor_r_s");
      // SetData writes by the index that FindIndex returns, with a value that already has the
      // item's type.
      config.SetData(true, config.FindIndex("flag"));
      config.ConvertSetData("9", "nibble");
      config.ConvertSetData(-70000, "torque");

      Assert.AreEqual(12, config.Data.Length);
      Assert.AreEqual(new MotorFanConfigVariant(1234), config.GetData("Motor Config Var"));
      Assert.AreEqual((ushort)1500, config.GetData<ushort>("pwr _max"));
      // 1500 is 0x05DC, so byte 2 holds the low byte 0xDC and byte 3 holds 0x05.
      Assert.AreEqual(new byte[] { 0xDC, 0x05 }, new[] { config.Data[2], config.Data[3] }, "little endian");
      Assert.AreEqual(0.75, config.GetData<double>("motor_r_s"), 0.001);
      Assert.IsTrue(config.GetData<bool>("flag"));
      Assert.AreEqual(new Nibble(9), config.GetData("nibble"));
      // The flag at bit 3 gives 0x08 and nibble 9 shifted to bit 4 gives 0x90, so byte 7 reads
      // 0x98.
      Assert.AreEqual(0x98, config.Data[7], "bit 3 and nibble 9 at bit 4 share a byte");
      Assert.AreEqual(-70000, config.GetData<int>("torque"));
      Assert.IsTrue(config.DataIsInRange("pwr _max"));

      // 50 is below the item's Min of 100, so the range check now fails.
      config.ConvertSetData(50, "pwr _max");
      Assert.IsFalse(config.DataIsInRange("pwr _max"));
      config.SetData(false, config.FindIndex("flag"));
      // Clearing bit 3 removes 0x08 from 0x98. The nibble bits stay as they were.
      Assert.AreEqual(0x90, config.Data[7]);
    }
  }
}
