/*
 * Holds a two-letter configuration variant packed into one 16-bit value, with the first letter's
 * code in the high byte and the second in the low byte, so "AB" becomes 0x4142 (16706). Parse and
 * the string constructor turn text into that value, and ToString turns it back. Equality, hashing
 * and ordering all work on the raw number alone. Raw 0 and 0xFFFF are reserved for Empty and
 * Invalid.
 */
using System;
using System.Linq;

namespace LANNERIO.DV.Common
{
    [Serializable]
	public struct ControllerConfigVariant : IComparable, IComparable<ControllerConfigVariant>
	{
		/// <summary>
		/// Packed value. Any ushort can be stored, and a value whose two bytes are not both
		/// 'A'..'Z' prints as a plain number.
		/// </summary>
		public ushort RAW;
		public static readonly ControllerConfigVariant Default = new ControllerConfigVariant("AA");
		public static readonly ControllerConfigVariant MinValue = new ControllerConfigVariant("AA");
		/// <summary>
		/// "ZZ" packs to 0x5A5A (23130), so in ordering Empty (0) sorts below MinValue and Invalid
		/// (0xFFFF) above MaxValue.
		/// </summary>
		public static readonly ControllerConfigVariant MaxValue = new ControllerConfigVariant("ZZ");
		public static readonly ControllerConfigVariant Empty = new ControllerConfigVariant(0);
		public static readonly ControllerConfigVariant Invalid = new ControllerConfigVariant(0xFFFF);



		public ControllerConfigVariant(ushort rawValue)
		{
			RAW = rawValue;
		}

		public ControllerConfigVariant(string s)
		{
			RAW = Parse(s).RAW;
		}


		public string ToStringFilename()
		{
			return ToString();
		}

		public string ToStringLong()
		{
			return String.Format("{0}", ToString());
		}

		public override string ToString()
		{
			string letter = "";
			if(RAW == Empty.RAW)
			{
				letter = "Empty";
			}
			else if (RAW == Invalid.RAW)
			{
				letter = "Invalid";
			}

			else if (!ValidLetter(RAW))
			{
				letter = RAW.ToString();
			}
			else
			{
				letter = string.Concat(((char)(RAW >> 8)).ToString(), ((char)(RAW & 0xFF)).ToString());
			}

			return letter;
		}



		private static bool ValidLetter(char c)
		{
			return c >= 'A' && c <= 'Z';
		}



		private static bool ValidLetter(ushort value)
		{
			return ValidLetter((char)(value >> 8)) && ValidLetter((char)(value & 0xFF));
		}

		private static bool ValidVariant(string value)
		{
			return (value != null && value.Length == 2 && ValidLetter(value[0]) && ValidLetter(value[1]));

		}




		public static bool operator ==(ControllerConfigVariant a, ControllerConfigVariant b)
		{
			return a.RAW == b.RAW;
		}


		public static bool operator !=(ControllerConfigVariant a, ControllerConfigVariant b)
		{
			return a.RAW != b.RAW;
		}


		public static explicit operator ushort(ControllerConfigVariant value)
		{
			return value.RAW;
		}


		public static explicit operator ControllerConfigVariant(ushort value)
		{
			return new ControllerConfigVariant(value);
		}


		public override int GetHashCode()
		{
			return RAW.GetHashCode();
		}


		public override bool Equals(object obj)
		{
			return (obj is ControllerConfigVariant) && (this == (ControllerConfigVariant)obj);
		}


		public static ControllerConfigVariant Parse(string s)
		{

			ushort variantRaw = 0;
			s = s.ToUpper();
			// Numeric text is tried first, so "16706" yields the same value as "AB", and "12"
			// yields raw 12, which ToString prints back as "12".
			if (!ushort.TryParse(s, out variantRaw))
			{
				if (s == "EMPTY")
				{
					variantRaw = ControllerConfigVariant.Empty.RAW;
				}
				else if (s == "INVALID")
				{
					variantRaw = ControllerConfigVariant.Invalid.RAW;

				}
				else
				{
					if (!ValidVariant(s))
					{
						throw new ArgumentOutOfRangeException();
					}

					// The masks keep only the low byte of each char, and ValidVariant has already
					// limited both chars to 'A'..'Z'. So 'A','B' give (0x41 << 8) + 0x42.
					variantRaw = (ushort)(((s[0] & 0xFF) << 8) + (s[1] & 0xFF));
				}
			}
			return new ControllerConfigVariant(variantRaw);
		}



		public static bool TryParse(string s, out ControllerConfigVariant var)
		{
			bool success = false;
			// Default is what the out parameter holds whenever parsing fails or the input is null
			// or empty.
			var = ControllerConfigVariant.Default;
			if (s != null && s.Length != 0)
			{
				try
				{
					var = Parse(s);
					success = true;
				}
				catch
				{
					success = false;
				}
			}
			return success;
		}
		#region IComparable
		
		public int CompareTo(ControllerConfigVariant other)
		{
			return this.RAW.CompareTo(other.RAW);
		}

		public int CompareTo(Object obj)
		{
			if (obj is ControllerConfigVariant)
				return (int)this.RAW - ((ControllerConfigVariant)obj).RAW;
			else
				return -1;
		}

		#endregion
	}
}
