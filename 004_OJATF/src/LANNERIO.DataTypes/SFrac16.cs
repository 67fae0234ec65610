/*
 * Holds a signed number as a 16-bit raw fraction in a Frac16 plus a signed power-of-two exponent,
 * so its numeric value is the fraction as float times 2^scale. Most arithmetic works on the raw
 * and scale fields and then passes through Scale, which raises the raw magnitude to at least
 * 0x4000. Conversion from float chooses the exponent, and ordering, parsing and printing go
 * through float. GetBytes and FromByteArray pack it as three bytes.
 */
using System;
using System.Xml.Serialization;


namespace LANNERIO.DataTypes
{
	[Serializable]
	public struct SFrac16 : IComparable
	{
		/// <summary>
		/// XmlSerializer skips this field; the raw bits travel through the value property and the
		/// exponent through scale.
		/// </summary>
		[XmlIgnore]
		public Frac16 frac16;
		public sbyte scale;

		public short value
		{
			get
			{
				return frac16.RAW;
			}
			set
			{
				frac16.RAW = value;
			}
		}

		public SFrac16(short x, sbyte scale)
		{
			this.frac16.RAW = x;
			this.scale = scale;
		}

		#region Operators
		/// <summary>
		/// Aligns exponents by shifting the smaller-scaled operand right by the difference plus one
		/// and the other by one, giving the short sum headroom at scale max+1. Math.Min keeps shift
		/// counts of 32 or more from being masked into small shifts. Example: raw 0x4000 scale 2
		/// plus raw 0x4000 scale 0 gives 0x2000 + 0x0800 = 0x2800 at scale 3, which Scale turns
		/// into 0x5000 at scale 2.
		/// </summary>
		public static SFrac16 operator +(SFrac16 x, SFrac16 y)
		{
			int diff = x.scale - y.scale;
			if (diff > 0)
			{
				x.value = (short)((x.value >> 1) + (y.value >> Math.Min(diff + 1, 31)));
				x.scale = (sbyte)(x.scale + 1);
			}
			else
			{
				x.value = (short)((x.value >> Math.Min(-diff + 1, 31)) + (y.value >> 1));
				x.scale = (sbyte)(y.scale + 1);
			}
			return Scale(x);
		}

		public static SFrac16 operator ++(SFrac16 x)
		{
			x = x + 1;
			return Scale(x);
		}

		public static SFrac16 operator --(SFrac16 x)
		{
			x = x - 1;
			return Scale(x);
		}

		public static SFrac16 operator +(SFrac16 x)
		{
			x.frac16 = +x.frac16;
			return Scale(x);
		}

		/// <summary>
		/// Same alignment as addition, with the shifted operands subtracted.
		/// </summary>
		public static SFrac16 operator -(SFrac16 x, SFrac16 y)
		{
			int diff = x.scale - y.scale;
			if (diff > 0)
			{
				x.value = (short)((x.value >> 1) - (y.value >> Math.Min(diff + 1, 31)));
				x.scale = (sbyte)(x.scale + 1);
			}
			else
			{
				x.value = (short)((x.value >> Math.Min(-diff + 1, 31)) - (y.value >> 1));
				x.scale = (sbyte)(y.scale + 1);
			}
			return Scale(x);
		}

		/// <summary>
		/// Fractions multiply through Frac16's operator while exponents add, since each factor is
		/// fraction times a power of two.
		/// </summary>
		public static SFrac16 operator *(SFrac16 x, SFrac16 y)
		{
			x.frac16 = x.frac16 * y.frac16;
			x.scale = (sbyte)(x.scale + y.scale);
			return Scale(x);
		}

		public static SFrac16 operator /(SFrac16 x, SFrac16 y)
		{
			// The dividend is halved before dividing, and the exponent gains one to compensate.
			x.frac16 = (x.frac16 >> 1) / y.frac16;
			x.scale = (sbyte)(x.scale - y.scale + 1);
			return Scale(x);
		}

		public static SFrac16 operator -(SFrac16 x)
		{
			x.frac16 = -x.frac16;
			return Scale(x);
		}

		public static bool operator ==(SFrac16 x, SFrac16 y)
		{
			// Compares stored fields, so one number held as different raw and scale pairs is
			// unequal here, while < and > compare through float.
			return (x.frac16 == y.frac16 && x.scale == y.scale);
		}

		public static bool operator !=(SFrac16 x, SFrac16 y)
		{
			return (x.frac16 != y.frac16 || x.scale != y.scale);
		}

		public static bool operator >(SFrac16 x, SFrac16 y)
		{
			SFrac16 xs = Scale(x);
			SFrac16 ys = Scale(y);
			return ((float)xs > (float)ys);
		}

		public static bool operator <(SFrac16 x, SFrac16 y)
		{
			SFrac16 xs = Scale(x);
			SFrac16 ys = Scale(y);
			return ((float)xs < (float)ys);
		}

		public static bool operator >=(SFrac16 x, SFrac16 y)
		{
			// >= is defined as not <, and <= as not >.
			return (x < y) ? false : true;
		}

		public static bool operator <=(SFrac16 x, SFrac16 y)
		{
			return (x > y) ? false : true;
		}

		public static bool operator true(SFrac16 x)
		{
			return (x.value != 0) ? true : false;
		}

		public static bool operator false(SFrac16 x)
		{
			return (x.value == 0) ? true : false;
		}

		public static implicit operator SFrac16(short x) // Implicit conversion is allowed
		{
			return (SFrac16)(float)x;
		}

		/// <summary>
		/// Throws OverflowException outside MinValue..MaxValue. Zero keeps scale 0. A value beyond
		/// Frac16's range is halved with scale incremented until it fits, and a smaller one is
		/// doubled with scale decremented while doubling still fits.
		/// </summary>
		public static implicit operator SFrac16(float x)
		{
			SFrac16 sfrac16 = new SFrac16(0, 0);
			if (x > (float)MaxValue || x < (float)MinValue) throw new OverflowException();
			if (x != 0.0)
				if (x > (float)Frac16.MaxValue || x < (float)Frac16.MinValue)
					while (x > (float)Frac16.MaxValue || x < (float)Frac16.MinValue)
					{
						sfrac16.scale++;
						x /= 2;
					}
				else
				{
					var canDouble = (x * 2) <= (float)Frac16.MaxValue && (x * 2) >= (float)Frac16.MinValue;
					while (canDouble)
					{
						sfrac16.scale--;
						x *= 2;
						canDouble = (x * 2) <= (float)Frac16.MaxValue && (x * 2) >= (float)Frac16.MinValue;
					}
				}

			sfrac16.frac16 = (Frac16)x;
			return sfrac16;
		}

		public static implicit operator SFrac16(double x) // Implicit conversion is allowed
		{
			return (SFrac16)(float)x;
		}

		public static implicit operator SFrac16(Frac16 x) // Implicit conversion is allowed
		{
			return new SFrac16(x.RAW, 0);
		}

		public static explicit operator Frac16(SFrac16 x) // Warning of possible overflow of data type
		{
			return (Frac16)(float)x;
		}

		public static explicit operator float(SFrac16 x) // Warning of possible overflow of data type
		{
			return (float)((float)x.frac16 * Math.Pow(2, x.scale));
		}

		public static explicit operator double(SFrac16 x) // Warning of possible overflow of data type
		{
			return (float)x;
		}
		#endregion

		public static SFrac16 Abs(SFrac16 x)
		{
			return (x >= (SFrac16)0) ? x : -x;
		}

		/// <summary>
		/// Reads three bytes at offset: the raw fraction as two bytes in the chosen order, then the
		/// exponent as a signed byte. Three zero bytes decode to the value one.
		/// </summary>
		public static SFrac16 FromByteArray(byte[] bytes, int offset, bool isBigEndian = true)
		{
			SFrac16 sfrac16;
			if (isBigEndian)
			{
				if (bytes[offset] == 0 && bytes[offset + 1] == 0 && bytes[offset + 2] == 0)
					sfrac16 = (SFrac16)1;
				else
					sfrac16 = new SFrac16((short)(((int)bytes[offset] << 8) | ((int)bytes[offset + 1])), (sbyte)bytes[offset + 2]);
			}
			else
			{
				if (bytes[offset] == 0 && bytes[offset + 1] == 0 && bytes[offset + 2] == 0)
					sfrac16 = (SFrac16)1;
				else
					sfrac16 = new SFrac16((short)(((int)bytes[offset + 1] << 8) | ((int)bytes[offset])), (sbyte)bytes[offset + 2]);
			}
			return sfrac16;
		}

		/// <summary>
		/// Writes the layout FromByteArray reads: two raw bytes in the chosen order, then the
		/// exponent as a byte.
		/// </summary>
		public static byte[] GetBytes(SFrac16 x, bool isBigEndian = true)
		{
			byte[] bytes = new byte[3];
			if (isBigEndian)
			{
				bytes[0] = (byte)((x.value >> 8) & 0xFF);
				bytes[1] = (byte)((x.value) & 0xFF);
				bytes[2] = (byte)(x.scale);
			}
			else
			{
				bytes[0] = (byte)((x.value) & 0xFF);
				bytes[1] = (byte)((x.value >> 8) & 0xFF);
				bytes[2] = (byte)(x.scale);
			}
			return bytes;
		}

		/// <summary>
		/// Shifts the raw value left, lowering scale by one per step, until its magnitude reaches
		/// 0x4000; zero is returned unchanged. Example: raw 0x1000 at scale 3 becomes 0x4000 at
		/// scale 1.
		/// </summary>
		public static SFrac16 Scale(SFrac16 x)
		{
			if (x.value != 0)
			{
				while (Math.Abs((int)x.value) < 0x4000)
				{
					x.value = (short)(x.value << 1);
					x.scale = (sbyte)(x.scale - 1);
					if (x.value == 0)
					{
						x.scale = 0;
						break;
					}
				}
			}
			return x;
		}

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
			return ((float)this).ToString();
		}

		public string ToString(string format)
		{
			return ((float)this).ToString(format);
		}
		#endregion

		public static SFrac16 Parse(string s)
		{
			return (SFrac16)float.Parse(s);
		}

		public static bool TryParse(string s, out SFrac16 value)
		{
			// Any exception from float.Parse or the range check yields false with value zero.
			bool result = false;
			value = 0;
			try
			{
				value = (SFrac16)float.Parse(s);
				result = true;
			}
			catch
			{
			}
			return result;
		}

		public int CompareTo(object obj)
		{
			// SFrac16 values compare as floats; null and other types throw.
			if (obj == null)
				throw new NullReferenceException();
			else if (obj is SFrac16)
			{
				SFrac16 sfrac16 = (SFrac16)obj;
				return ((float)this).CompareTo((float)sfrac16);
			}
			else
				throw new ArgumentException("Object is not a SFrac16");
		}

		public static readonly SFrac16 Epsilon = new SFrac16(1, -128);
		public static readonly SFrac16 MaxValue = new SFrac16(Int16.MaxValue, 127);
		public static readonly SFrac16 MinValue = new SFrac16(Int16.MinValue, 127);
	}
}
