/*
 * Frac16 stores a signed fixed-point fraction in one short, read as RAW/32768, so it covers -1 to
 * 32767/32768 in steps of 1/32768. Arithmetic, negation, shifts and Abs work on the int-widened
 * RAW and pass through Normelise, which saturates to MinValue or MaxValue instead of wrapping.
 * Conversions go through float: casting from float or double throws when out of range, while
 * ToFrac16 clamps, and parsing, formatting and comparison use the float value.
 */
using System;

namespace LANNERIO.DataTypes
{
  [Serializable]
  public struct Frac16 : IComparable
  {
    public short RAW; //16-bit signed-range Fixed-Decimal value

    public Frac16(short x)
    {
      RAW = x;
    }

    public static readonly Frac16 Epsilon = new Frac16(1);
    public static readonly Frac16 MaxValue = new Frac16(32767);
    public static readonly Frac16 MinValue = new Frac16(-32768);

    // Arithmetic
    public static Frac16 operator +(Frac16 x, Frac16 y)
    {
      return Normelise(x.RAW + y.RAW);
    }

    public static Frac16 operator ++(Frac16 x)
    {
      return Normelise(x.RAW + Epsilon.RAW);
    }

    public static Frac16 operator --(Frac16 x)
    {
      return Normelise(x.RAW - Epsilon.RAW);
    }

    public static Frac16 operator +(Frac16 x)
    {
      return Normelise(x.RAW);
    }

    public static Frac16 operator -(Frac16 x, Frac16 y)
    {
      return Normelise(x.RAW - y.RAW);
    }

    public static Frac16 operator *(Frac16 x, Frac16 y)
    {
      // The int product is at most 2^30 and the division truncates toward zero, so 0.25 × 0.5 is
      // 8192 × 16384 / 32768 = 4096; -1 × -1 gives 32768, which saturates to 32767.
      return Normelise((x.RAW * y.RAW) / 32768);
    }

    public static Frac16 operator /(Frac16 x, Frac16 y)
    {
      // Scaling the dividend by 32768 keeps the quotient in RAW units, and large results saturate,
      // e.g. 0.5 / 0.25 = 16384 × 32768 / 8192 = 65536 → 32767. A zero divisor returns MaxValue,
      // MinValue or zero by the sign of x.
      if (y.RAW != 0)
        return Normelise((x.RAW * 32768) / y.RAW);

      if (x.RAW > 0)
        return MaxValue;

      if (x.RAW < 0)
        return MinValue;

      return (Frac16)0f;
    }

    public static Frac16 operator -(Frac16 x)
    {
      // Negating -32768 gives 32768, which saturates to 32767; Abs does the same.
      return Normelise(-x.RAW);
    }

    public static Frac16 operator <<(Frac16 x, int n)
    {
      // The shift acts on the int-promoted RAW, so 16384 << 1 = 32768 saturates to 32767 instead
      // of wrapping negative.
      return Normelise(x.RAW << n);
    }

    public static Frac16 operator >>(Frac16 x, int n)
    {
      return Normelise(x.RAW >> n);
    }

    // Logic
    public static bool operator ==(Frac16 x, Frac16 y)
    {
      return x.RAW == y.RAW;
    }

    public static bool operator !=(Frac16 x, Frac16 y)
    {
      return !(x.RAW == y.RAW);
    }

    public static bool operator >(Frac16 x, Frac16 y)
    {
      return x.RAW > y.RAW;
    }

    public static bool operator <(Frac16 x, Frac16 y)
    {
      return x.RAW < y.RAW;
    }

    public static bool operator >=(Frac16 x, Frac16 y)
    {
      return x.RAW >= y.RAW;
    }

    public static bool operator <=(Frac16 x, Frac16 y)
    {
      return x.RAW <= y.RAW;
    }

    public static bool operator true(Frac16 x)
    {
      return x.RAW != 0;
    }

    public static bool operator false(Frac16 x)
    {
      return x.RAW == 0;
    }

    // Conversion
    public static implicit operator Frac16(float x)
    {
      // Bounds are compared in float, so 1.0f exceeds MaxValue (about 0.99997) and throws;
      // in-range input is scaled by 32768 and truncated toward zero.
      if (x > (float)MaxValue)
        throw new OverflowException();
      else if (x < (float)MinValue)
        throw new OverflowException();
      return Normelise((int)(x * 32768f));
     
    }

    public static explicit operator float(Frac16 x)
    {
      return x.RAW / 32768.0f;
    }

    public static implicit operator Frac16(double x)
    {
      return (Frac16)(float)x;
    }

    public static explicit operator double(Frac16 x)
    {
      return (float)x;
    }

    // Other
    public static Frac16 Abs(Frac16 x)
    {
      return Normelise(x.RAW >= 0 ? x.RAW : -x.RAW);
    }

    private static Frac16 Normelise(int x)
    {
      // Any int at or above 32768 becomes 32767 and any below -32768 becomes -32768, so the short
      // cast never wraps.
      if (x >= 32768) x = MaxValue.RAW;
      else if (x < -32768) x = MinValue.RAW;
      return new Frac16((short)x);
    }

    public override bool Equals(object obj)
    {
      return base.Equals(obj);
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    public override string ToString()
    {
      return ((float)this).ToString();
    }

    public string ToString(string format)
    {
      return ((float)this).ToString(format);
    }

    public static Frac16 Parse(string s)
    {
      return (Frac16)float.Parse(s);
    }

    public static bool TryParse(string s, out Frac16 value)
    {
      var ret = false;
      // value stays zero on failure; any exception, including OverflowException for text outside
      // the range, yields false.
      value = (Frac16)0f;

      try
      {
        value = (Frac16)float.Parse(s);
        ret = true;
      }
      catch (Exception)
      {
        //ignored
      }
      

      return ret;
    }

    public static Frac16 ToFrac16(float number)
    {
      if (number > (float)MaxValue)
        return MaxValue;
      if (number < (float)MinValue)
        return MinValue;
      return (Frac16)number;
    }

    public static Frac16 ToFrac16ByScale(float number, float max)
    {
      // A number equal to max maps to exactly 32767/32768 (RAW 32767) and -max to RAW -32767;
      // ratios beyond that clamp in ToFrac16.
      return ToFrac16(number / max * 32767 / 32768);
    }


    public int CompareTo(object obj)
    {
      // Null throws NullReferenceException and a non-Frac16 argument ArgumentException; otherwise
      // the float values are compared, which follows RAW order.
      if (obj == null)
      {
        throw new NullReferenceException();
      }
      if (obj is Frac16)
      {
        var o = (Frac16)obj;
        return ((float)this).CompareTo((float)o);
      }

      throw new ArgumentException("Object is not a Frac16");
    }
  }
}
