/*
 * NUnit fixture for SFrac16, which pairs a short mantissa named value with a scale exponent; every
 * expected pair in the conversion cases equals value/32768 × 2^scale. It checks the constants,
 * formatting at scale 0, conversion from double and from Frac16, arithmetic at small and large
 * magnitudes, increments and comparisons. Unlike Frac16, the tested range goes well beyond ±1 and
 * the increment operators step by 1.
 */
using System;
using NUnit.Framework;
using LANNERIO.DataTypes;
using System.Globalization;
using System.Threading;

namespace LANNERIO.DataTypes_Test
{
  [TestFixture]
  public class SFrac16Test
  {

    [OneTimeSetUp]
    public void OnetimeSetup()
    {
      // Pins the culture so the "n5" strings use a period as the decimal separator.
      System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
    }

    [Test]
    public void TestConstants()
    {
      // MinValue and MaxValue share the top scale 127 and differ only in mantissa, while Epsilon
      // pairs the smallest positive mantissa with the lowest scale, -128.
      Assert.AreEqual(-32768, SFrac16.MinValue.value);
      Assert.AreEqual(127, SFrac16.MinValue.scale);

      Assert.AreEqual(32767, SFrac16.MaxValue.value);
      Assert.AreEqual(127, SFrac16.MaxValue.scale);

      Assert.AreEqual(1, SFrac16.Epsilon.value);
      Assert.AreEqual(-128, SFrac16.Epsilon.scale);
    }

    [Test]
    [TestCase(0, "0.00000")]
    [TestCase(-32768, "-1.00000")]
    [TestCase(32767, "0.99997")]
    [TestCase(-16384, "-0.50000")]
    [TestCase(16383, "0.49997")]
    public void TestToString(int value, string expected)
    {
      // At scale 0 the value reads like a Frac16, so these strings match the Frac16 fixture.
      var a = new SFrac16((short)value, 0);
      Assert.AreEqual(expected, a.ToString("n5"));
    }

    /// <summary>
    /// For nonzero inputs every expected positive mantissa is 16384 or more and every negative one
    /// -16384 or less, with the scale adjusted: 0.25 is 16384 at scale -1 and -0.5 is -32768 at
    /// scale -1. The last four cases check one-step precision: 0.500030517578125 is 0.5 + 1/32768,
    /// giving 16385 at scale 0, and 0.499969482421875 is 32766/65536, giving 32766 at scale -1.
    /// </summary>
    [Test]
    [TestCase(0.0d, 0, 0)]
    [TestCase(1.0d, 16384, 1)]
    [TestCase(1.5, 24576, 1)]
    [TestCase(2, 16384, 2)]
    [TestCase(0.5, 16384, 0)]
    [TestCase(0.25, 16384, -1)]
    [TestCase(-0.5, -32768, -1)]
    [TestCase(-0.25, -32768, -2)]
    [TestCase(-1, -32768, 0)]
    [TestCase(-1.5, -24576, 1)]
    [TestCase(-2, -32768, 1)]
    [TestCase(170135991163610696904061395021978722071.0, 32767, 127)]
    [TestCase(0.50006103515625, 16386, 0)]
    [TestCase(0.500030517578125, 16385, 0)]
    [TestCase(0.499969482421875, 32766, -1)]
    [TestCase(0.49993896484375, 32764, -1)]

    public void TestConversion(double value, short expectedValue, int expectedScale)
    {
      var a = (SFrac16)value;
      Assert.AreEqual(expectedValue, a.value);
      Assert.AreEqual(expectedScale, a.scale);
    }

    [Test]
    [TestCase(0.5)]
    [TestCase(-0.5)]
    [TestCase(-1)]
    public void TestConversionFromFrac16(double value)
    {
      // A Frac16's RAW carries over unchanged at scale 0, because at that scale both read as
      // value/32768.
      var a = (SFrac16)(Frac16)value;
      Assert.AreEqual(((Frac16)value).RAW, a.value);
      Assert.AreEqual(0, a.scale);
    }
    
    [Test]
    public void TestMath()
    {
      var x = (SFrac16)0.25f;
      var y = (SFrac16)0.5f;

      AssertAreEqual( 0.5f, x + x);
      AssertAreEqual( 0f, x - x);
      AssertAreEqual( 0.125f, x * y);
      AssertAreEqual( 0.5f, x / y);

      AssertAreEqual(-0.25f, -x);
      AssertAreEqual(0.25f, +x);

      // ++ adds 1, so 0.25 goes to 1.25; postfix returns the prior value, and the chain ends back
      // at 0.25.
      AssertAreEqual(1.25f, ++x);
      AssertAreEqual(1.25f, x);
      AssertAreEqual(1.25f, x++);
      AssertAreEqual(2.25f, x);
      AssertAreEqual(1.25f, --x);
      AssertAreEqual(1.25f, x);
      AssertAreEqual(1.25f, x--);
      AssertAreEqual(0.25f, x);

      x = (SFrac16)0.25f;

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

      // This block uses values above 1, which Frac16 cannot hold, so the scale has to grow for
      // sums and products such as 625.
      x = (SFrac16)25;
      y = (SFrac16)5;

      AssertAreEqual( 50f ,  x +  x);
      AssertAreEqual( 0f ,    x + -x);
      AssertAreEqual( 0f ,   -x +  x);
      AssertAreEqual(-50f , -x + -x);

      AssertAreEqual( 0f ,    x -  x);
      AssertAreEqual( 50f ,  x - -x);
      AssertAreEqual(-50f , -x -  x);
      AssertAreEqual( 0f ,   -x - -x);
      
      AssertAreEqual( 625f, x *  x);
      AssertAreEqual(-625f, x * -x);
      AssertAreEqual(-625f, -x *  x);
      AssertAreEqual( 625f, -x * -x);

      AssertAreEqual( 5f, x /  y);
      AssertAreEqual(-5f, x / -y);
      AssertAreEqual(-5f, -x / y);
      AssertAreEqual( 5f, -x / -y);

      x = (SFrac16)0.25;
      x += (SFrac16)0.25;
      AssertAreEqual( 0.5f, x);
      x -= (SFrac16)0.25;
      AssertAreEqual( 0.25f, x);
      x /= (SFrac16)0.5;
      AssertAreEqual( 0.5f, x);
      x *= (SFrac16)0.5;
      AssertAreEqual( 0.25f, x);

      x = (SFrac16)2.5;
      x += (SFrac16)2.5;
      AssertAreEqual( 5f, x);
      x -= (SFrac16)2.5;
      AssertAreEqual( 2.5f, x);
      x /= (SFrac16)0.5;
      AssertAreEqual( 5f, x);
      x *= (SFrac16)0.5;
      AssertAreEqual( 2.5f, x);
    }

    [Test]
    public void TestLogic()
    {
      var x = (SFrac16)0.5f;
      var y = (SFrac16)0.5f;

      // Comparison
      Assert.AreEqual(true, x == y);
      Assert.AreEqual(false, x != y);
      Assert.AreEqual(false, x > y);
      Assert.AreEqual(false, x < y);
      Assert.AreEqual(true, x >= y);
      Assert.AreEqual(true, x <= y);

      x = (SFrac16)250;
      y = (SFrac16)5;

      Assert.AreEqual(false, x == y);
      Assert.AreEqual(true, x != y);
      Assert.AreEqual(true, x > y);
      Assert.AreEqual(false, x < y);
      Assert.AreEqual(true, x >= y);
      Assert.AreEqual(false, x <= y);
      // Under the tested encoding, -250 has a larger scale than 5, and 0 (scale 0) a larger scale
      // than 0.25 (scale -1), so these two lines fail if ordering looks at scale without the
      // mantissa sign and magnitude.
      Assert.AreEqual(true, -x < y);
      Assert.AreEqual(true, (SFrac16)0 < (SFrac16)0.25f);
    }


    /// <summary>
    /// The tolerance is SFrac16.Epsilon converted to double.
    /// </summary>
    public void AssertAreEqual(float expected, SFrac16 actual)
    {
      Assert.AreEqual(expected, (float)actual, (double)SFrac16.Epsilon);
    }

    
  }
}
