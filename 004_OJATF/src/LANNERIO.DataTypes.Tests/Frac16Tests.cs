/*
 * NUnit fixture that checks Frac16, a 16-bit fixed-point value whose RAW short is read as
 * RAW/32768, so it spans -1 up to just under 1. It pins the constants, formatted output,
 * conversion from double, arithmetic across sign combinations, increments, compound assignment and
 * comparisons. Results are checked through AssertAreEqual, which allows one RAW step of error, so
 * truncation in multiply and divide does not fail a case.
 */
using System;
using NUnit.Framework;
using LANNERIO.DataTypes;
using System.Globalization;
using System.Threading;

namespace LANNERIO.DataTypes_Test
{
  [TestFixture]
  public class Frac16Test
  {

    [OneTimeSetUp]
    public void OnetimeSetup()
    {
      // Pins the thread culture so the "n5" strings below use a period as the decimal separator,
      // since Frac16 formats through float with the current culture.
      System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
    }

    [Test]
    public void TestConstants()
    {
      Assert.AreEqual(-32768, Frac16.MinValue.RAW);
      Assert.AreEqual(32767, Frac16.MaxValue.RAW);
      Assert.AreEqual(1, Frac16.Epsilon.RAW);
    }

    /// <summary>
    /// The top case is 32767/32768, about 0.999969, which rounds to 0.99997 at five places, while
    /// -32768 is exactly -1.
    /// </summary>
    [Test]
    [TestCase(0, "0.00000")]
    [TestCase(-32768, "-1.00000")]
    [TestCase(32767, "0.99997")]
    [TestCase(-16384, "-0.50000")]
    [TestCase(16383, "0.49997")]
    public void TestToString(int value, string expected)
    {
      var a = new Frac16((short)value);
      Assert.AreEqual(expected, a.ToString("n5"));
    }

    /// <summary>
    /// Conversion multiplies by 32768 and truncates, so 0.5 gives 16384 and -0.25 gives -8192; 1.0
    /// is not a case because it exceeds MaxValue and throws.
    /// </summary>
    [Test]
    [TestCase(0.0d, 0)]
    [TestCase(0.5, 16384)]
    [TestCase(0.25, 8192)]
    [TestCase(-0.5, -16384)]
    [TestCase(-0.25, -8192)]
    public void TestConversion(double value, short expected)
    {
      var a = (Frac16)value;
      Assert.AreEqual(expected, a.RAW);
    }
    
    [Test]
    public void TestMath()
    {
      var x = (Frac16)0.25f;
      var y = (Frac16)0.5f;

      AssertAreEqual( 0.5f, x + x);
      AssertAreEqual( 0f, x - x);
      // 0.125 comes from 8192 × 16384 / 32768 = 4096 in RAW, and the divide below is 8192 × 32768
      // / 16384 = 16384, which is 0.5.
      AssertAreEqual( 0.125f, x * y);
      AssertAreEqual( 0.5f, x / y);

      AssertAreEqual(-0.25f, -x);
      AssertAreEqual(0.25f, +x);

      // Increment and decrement move by Epsilon, one RAW step of 1/32768, not by 1; the postfix
      // forms return the value before the step.
      AssertAreEqual(0.25f + (float)Frac16.Epsilon, ++x);
      AssertAreEqual(0.25f + (float)Frac16.Epsilon, x);
      AssertAreEqual(0.25f + (float)Frac16.Epsilon, x++);
      AssertAreEqual(0.25f + (float)Frac16.Epsilon*2, x);
      AssertAreEqual(0.25f + (float)Frac16.Epsilon, --x);
      AssertAreEqual(0.25f + (float)Frac16.Epsilon, x);
      AssertAreEqual(0.25f + (float)Frac16.Epsilon, x--);
      AssertAreEqual(0.25f, x);

      x = (Frac16)0.25f;

      AssertAreEqual( 0.5f ,  x +  x);
      AssertAreEqual( 0f ,    x + -x);
      AssertAreEqual( 0f ,   -x +  x);
      AssertAreEqual(-0.5f , -x + -x);

      AssertAreEqual( 0f ,    x -  x);
      AssertAreEqual( 0.5f ,  x - -x);
      AssertAreEqual(-0.5f , -x -  x);
      AssertAreEqual( 0f ,   -x - -x);
      
      AssertAreEqual( 0.0625f, x *  x);
      AssertAreEqual(-0.0625f, x * -x);
      AssertAreEqual(-0.0625f, -x *  x);
      AssertAreEqual( 0.0625f, -x * -x);

      AssertAreEqual( 0.5f, x /  y);
      AssertAreEqual(-0.5f, x / -y);
      AssertAreEqual(-0.5f, -x / y);
      AssertAreEqual( 0.5f, -x / -y);

      x = (Frac16)0.25;
      x += (Frac16)0.25;
      AssertAreEqual( 0.5f, x);
      x -= (Frac16)0.25;
      AssertAreEqual( 0.25f, x);
      x /= (Frac16)0.5;
      AssertAreEqual( 0.5f, x);
      x *= (Frac16)0.5;
      AssertAreEqual( 0.25f, x);
    }

    [Test]
    public void TestLogic()
    {
      var x = (Frac16)0.5f;
      var y = (Frac16)0.5f;

      // Comparison
      Assert.AreEqual(true, x == y);
      Assert.AreEqual(false, x != y);
      Assert.AreEqual(false, x > y);
      Assert.AreEqual(false, x < y);
      Assert.AreEqual(true, x >= y);
      Assert.AreEqual(true, x <= y);

      x = (Frac16)0.25f;
      y = (Frac16)0.5f;

      Assert.AreEqual(false, x == y);
      Assert.AreEqual(true, x != y);
      Assert.AreEqual(false, x > y);
      Assert.AreEqual(true, x < y);
      Assert.AreEqual(false, x >= y);
      Assert.AreEqual(true, x <= y);
    }


    /// <summary>
    /// The tolerance is (double)Epsilon, 1/32768, so results within one RAW step count as equal.
    /// </summary>
    public void AssertAreEqual(float expected, Frac16 actual)
    {
      Assert.AreEqual(expected, (float)actual, (double)Frac16.Epsilon);
    }

    
  }
}
