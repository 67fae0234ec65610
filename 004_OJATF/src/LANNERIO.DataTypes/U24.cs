/*
 * Holds an unsigned 24-bit integer in an int field. The constructor rejects anything outside
 * 0..16,777,215 with OverflowException. Every operator computes in int and rebuilds through that
 * constructor, so out-of-range results throw rather than wrap. Comparisons, conversions and
 * CompareTo use the int directly.
 */
using System;


namespace LANNERIO.DataTypes
{
	[Serializable]
	public struct U24 : IComparable
	{
		// 24bit range: 0 to 16,777,215
		const int maxValue = 16777215;
		const int minValue = 0;
		public int value;

		public U24(int x)
		{
			if (x > maxValue || x < minValue) throw new OverflowException();
			value = x;
		}

		#region Operators
		/// <summary>
		/// Example: MaxValue + 1 sums to 16,777,216 in int and throws.
		/// </summary>
		public static U24 operator +(U24 x, U24 y)
		{
			return new U24(x.value + y.value);
		}

		public static U24 operator ++(U24 x)
		{
			// Increments a copy's field, then range-checks it; for MaxValue this throws.
			return new U24(++x.value);
		}

		public static U24 operator --(U24 x)
		{
			return new U24(--x.value);
		}

		public static U24 operator +(U24 x)
		{
			return new U24(x.value);
		}

		public static U24 operator -(U24 x, U24 y)
		{
			return new U24(x.value - y.value);
		}

		public static U24 operator *(U24 x, U24 y)
		{
			return new U24(x.value * y.value);
		}

		/// <summary>
		/// Division truncates; a zero divisor throws DivideByZeroException from int division.
		/// </summary>
		public static U24 operator /(U24 x, U24 y)
		{
			return new U24(x.value / y.value);
		}

		/// <summary>
		/// Only zero survives negation; any positive value becomes negative and throws.
		/// </summary>
		public static U24 operator -(U24 x)
		{
			return new U24(-(x.value));
		}

		/// <summary>
		/// Shifts in int before the range check, so 0x800000 &lt;&lt; 1 gives 0x1000000 and throws.
		/// </summary>
		public static U24 operator <<(U24 x, int n)
		{
			return new U24(x.value << n);
		}

		public static U24 operator >>(U24 x, int n)
		{
			return new U24(x.value >> n);
		}

		public static bool operator ==(U24 x, U24 y)
		{
			return (x.value == y.value) ? true : false;
		}

		public static bool operator !=(U24 x, U24 y)
		{
			return !(x.value == y.value) ? true : false;
		}

		public static bool operator >(U24 x, U24 y)
		{
			return (x.value > y.value) ? true : false;
		}

		public static bool operator <(U24 x, U24 y)
		{
			return (x.value < y.value) ? true : false;
		}

		public static bool operator >=(U24 x, U24 y)
		{
			return (x.value >= y.value) ? true : false;
		}

		public static bool operator <=(U24 x, U24 y)
		{
			return (x.value <= y.value) ? true : false;
		}

		public static bool operator true(U24 x)
		{
			return (x.value != 0) ? true : false;
		}

		public static bool operator false(U24 x)
		{
			return (x.value == 0) ? true : false;
		}

		/// <summary>
		/// Still range-checks, so assigning -1 throws at the assignment.
		/// </summary>
		public static implicit operator U24(int x) // Implicit conversion is allowed
		{
			return new U24(x);
		}

		public static implicit operator int(U24 x) // Implicit conversion is allowed
		{
			return x.value;
		}

		public static explicit operator float(U24 x) // Warning of possible overflow of data type
		{
			return (float)x.value;
		}
		#endregion

		#region Overrides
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
		#endregion

		public static U24 Parse(string s)
		{
			return (U24)int.Parse(s);
		}

		public int CompareTo(object obj)
		{
			// null throws NullReferenceException, and other types throw ArgumentException.
			if (obj == null)
				throw new NullReferenceException();
			else if (obj is U24)
			{
				U24 u24 = (U24)obj;
				return this.value.CompareTo(u24.value);
			}
			else
				throw new ArgumentException("Object is not a U24");
		}

		public static readonly U24 MaxValue = new U24(maxValue);
		public static readonly U24 MinValue = new U24(minValue);
	}
}
