/*
 * Nibble wraps a byte restricted to 0..15, and each operator builds its result through the
 * constructor, which throws OverflowException outside that range instead of wrapping or clamping.
 * The implicit conversions from int and byte use the same check, so they can throw too, and Parse
 * reads a byte first and then converts. Comparisons and CompareTo use the stored byte.
 */
using System;

namespace LANNERIO.DataTypes
{
  [Serializable]
  public struct Nibble : IComparable
  {
    /// <summary>
    /// These read the constants declared below; being const, they are fixed at compile time, so
    /// declaration order does not matter.
    /// </summary>
    public static readonly Nibble MaxValue = new Nibble(maxValue);
    public static readonly Nibble MinValue = new Nibble(minValue);
    private const byte maxValue = 15;
    private const byte minValue = 0;
    public byte value; // 4-bit unsigned value

    public Nibble(int x)
    {
      // Both bounds are checked on the int argument, so a negative difference such as 2 - 3 = -1
      // is caught before the byte cast.
      if ((x > maxValue) || (x < minValue))
        throw new OverflowException();
      value = (byte)x;
    }

    // Arithmetic
    public static Nibble operator +(Nibble x, Nibble y)
    {
      return new Nibble(x.value + y.value);
    }

    public static Nibble operator ++(Nibble x)
    {
      // Stepping past 15 throws, as does stepping below 0 in the decrement.
      var ret = new Nibble(x.value + 1);
      x.value = ret.value;
      return ret;
    }

    public static Nibble operator --(Nibble x)
    {
      var ret = new Nibble(x.value - 1);
      x.value = ret.value;
      return ret;
    }

    public static Nibble operator +(Nibble x)
    {
      return new Nibble(x.value);
    }

    public static Nibble operator -(Nibble x, Nibble y)
    {
      return new Nibble(x.value - y.value);
    }

    public static Nibble operator *(Nibble x, Nibble y)
    {
      return new Nibble(x.value * y.value);
    }

    public static Nibble operator /(Nibble x, Nibble y)
    {
      // Integer division truncates, and a zero divisor throws DivideByZeroException before the
      // constructor runs.
      return new Nibble(x.value / y.value);
    }

    public static Nibble operator -(Nibble x)
    {
      // Any nonzero value negates to a negative int and throws; only 0 passes.
      return new Nibble(-x.value);
    }

    public static Nibble operator <<(Nibble x, int n)
    {
      // The shift is on the int-promoted byte, so 8 << 1 = 16 throws rather than dropping the high
      // bit.
      return new Nibble(x.value << n);
    }

    public static Nibble operator >>(Nibble x, int n)
    {
      return new Nibble(x.value >> n);
    }

    // Logic
    public static bool operator ==(Nibble x, Nibble y)
    {
      return (x.value == y.value);
    }

    public static bool operator !=(Nibble x, Nibble y)
    {
      return !(x.value == y.value);
    }

    public static bool operator >(Nibble x, Nibble y)
    {
      return x.value > y.value;
    }

    public static bool operator <(Nibble x, Nibble y)
    {
      return x.value < y.value;
    }

    public static bool operator >=(Nibble x, Nibble y)
    {
      return x.value >= y.value;
    }

    public static bool operator <=(Nibble x, Nibble y)
    {
      return x.value <= y.value;
    }


    public static bool operator true(Nibble x)
    {
      return (x.value != 0);
    }

    public static bool operator false(Nibble x)
    {
      return (x.value == 0);
    }

    // Conversion

    public static implicit operator Nibble(int x)
    {
      return new Nibble(x);
    }

    public static implicit operator int(Nibble x)
    {
      return x.value;
    }

    public static explicit operator float(Nibble x)
    {
      return x.value;
    }

    public static implicit operator Nibble(byte x)
    {
      return new Nibble(x);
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
      return ((int)this).ToString();
    }

    public string ToString(string format)
    {
      return ((int)this).ToString(format);
    }

    public static Nibble Parse(string s)
    {
      // byte.Parse rejects text outside 0..255, and the implicit byte conversion then rejects
      // 16..255 with OverflowException.
      return byte.Parse(s);
    }

    public int CompareTo(object obj)
    {
      // Null throws NullReferenceException and a non-Nibble argument ArgumentException.
      if (obj == null)
      {
        throw new NullReferenceException();
      }
      if (obj is Nibble)
      {
        var o = (Nibble)obj;
        return value.CompareTo(o.value);
      }
      throw new ArgumentException("Object is not a Nibble");
    }
  }
}
