/*
 * NUnit fixture for Nibble, a byte limited to 0..15 whose constructor throws OverflowException
 * outside that range. It checks the bounds, string output, arithmetic, increments, compound
 * assignment and comparisons, with operands chosen so every intermediate result stays within
 * 0..15. AssertAreEqual compares through the implicit int conversion.
 */
using System;
using NUnit.Framework;
using LANNERIO.DataTypes;
using System.Globalization;
using System.Threading;

namespace LANNERIO.DataTypes_Test
{
  [TestFixture]
  public class NibbleTest
  {

    [OneTimeSetUp]
    public void OnetimeSetup()
    {
      // Fixes the thread culture before the ToString checks run.
      System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
    }

    [Test]
    public void TestConstants()
    {
      AssertAreEqual(0, Nibble.MinValue);
      AssertAreEqual(15, Nibble.MaxValue);
    }

    [Test]
    [TestCase(0, "0")]
    [TestCase(15, "15")]
    public void TestToString(int value, string expected)
    {
      var a = new Nibble(value);
      Assert.AreEqual(expected, a.ToString());
    }
    
    [Test]
    public void TestMath()
    {
      var x = (Nibble)4;
      var y = (Nibble)2;

      AssertAreEqual(8, x + x);
      AssertAreEqual(0, x - x);
      AssertAreEqual(8, x * y);
      AssertAreEqual(2, x / y);

      AssertAreEqual(4, +x);

      // Steps are by 1; the chain returns to 4, and the postfix forms yield the value before the
      // step.
      AssertAreEqual(5, ++x);
      AssertAreEqual(5, x);
      AssertAreEqual(5, x++);
      AssertAreEqual(6, x);
      AssertAreEqual(5, --x);
      AssertAreEqual(5, x);
      AssertAreEqual(5, x--);
      AssertAreEqual(4, x);

      x = (Nibble)4;

      AssertAreEqual(8, x + x);
      AssertAreEqual(0, x - x);

      x = (Nibble)3;
      // 3 × 3 = 9 is used because squaring 4 would give 16 and throw.
      AssertAreEqual(9, x * x);

      x = (Nibble)4;
      AssertAreEqual(2, x / y);

      x = (Nibble)2;
      x += (Nibble)6;
      AssertAreEqual(8, x);
      x -= (Nibble)2;
      AssertAreEqual(6, x);
      x /= (Nibble)2;
      AssertAreEqual(3, x);
      x *= (Nibble)3;
      AssertAreEqual(9, x);
    }

    [Test]
    public void TestLogic()
    {
      var x = (Nibble)8;
      var y = (Nibble)8;

      // Comparison
      Assert.AreEqual(true, x == y);
      Assert.AreEqual(false, x != y);
      Assert.AreEqual(false, x > y);
      Assert.AreEqual(false, x < y);
      Assert.AreEqual(true, x >= y);
      Assert.AreEqual(true, x <= y);

      x = (Nibble)8;
      y = (Nibble)4;

      Assert.AreEqual(false, x == y);
      Assert.AreEqual(true, x != y);
      Assert.AreEqual(true, x > y);
      Assert.AreEqual(false, x < y);
      Assert.AreEqual(true, x >= y);
      Assert.AreEqual(false, x <= y);
    }


    public void AssertAreEqual(int expected, Nibble actual)
    {
      Assert.AreEqual(expected, (int)actual);
    }

  }
}
