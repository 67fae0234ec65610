/*
 * Stores a grid configuration variant as two uppercase letters packed into a ushort, high byte
 * first, so "AA" is 0x4141 (16705) and "ZZ" is 0x5A5A (23130). Text enters through Parse, which
 * both the string constructor and TryParse call, and leaves through ToString. Comparison, equality
 * and hashing use only RAW. The words Empty and Invalid map to the reserved raw values 0 and
 * 0xFFFF.
 */
using System;
using System.Linq;

namespace LANNERIO.DV.Common
{
    [Serializable]
    public struct GridConfigVariant : IComparable, IComparable<GridConfigVariant>
    {
        public ushort RAW;
        /// <summary>
        /// These initializers parse letter pairs only, which never reads Empty or Invalid, so they
        /// do not depend on the fields declared after them.
        /// </summary>
        public static readonly GridConfigVariant Default = new GridConfigVariant("AA");
        public static readonly GridConfigVariant MinValue = new GridConfigVariant("AA");
        public static readonly GridConfigVariant MaxValue = new GridConfigVariant("ZZ");
        public static readonly GridConfigVariant Empty = new GridConfigVariant(0);
        public static readonly GridConfigVariant Invalid = new GridConfigVariant(0xFFFF);



        public GridConfigVariant(ushort rawValue)
        {
            RAW = rawValue;
        }

        public GridConfigVariant(string s)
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
            // Reserved values are matched first; without this, 0 and 0xFFFF would fail the letter
            // test and print as "0" and "65535".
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
                // Splits RAW back into characters: 0x4142 gives (char)0x41 'A' and (char)0x42 'B',
                // so the result is "AB".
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
            // Both bytes must be codes of 'A' through 'Z'; 0x4100 fails because its low byte is 0.
            return ValidLetter((char)(value >> 8)) && ValidLetter((char)(value & 0xFF));
        }

        private static bool ValidVariant(string value)
        {
            return (value != null && value.Length == 2 && ValidLetter(value[0]) && ValidLetter(value[1]));

        }




        public static bool operator ==(GridConfigVariant a, GridConfigVariant b)
        {
            return a.RAW == b.RAW;
        }


        public static bool operator !=(GridConfigVariant a, GridConfigVariant b)
        {
            return a.RAW != b.RAW;
        }


        public static explicit operator ushort(GridConfigVariant value)
        {
            return value.RAW;
        }


        public static explicit operator GridConfigVariant(ushort value)
        {
            return new GridConfigVariant(value);
        }


        public override int GetHashCode()
        {
            return RAW.GetHashCode();
        }


        public override bool Equals(object obj)
        {
            return (obj is GridConfigVariant) && (this == (GridConfigVariant)obj);
        }


        public static GridConfigVariant Parse(string s)
        {

            ushort variantRaw = 0;
            // Upper-casing first lets "ab", "empty" and "invalid" match the same values as "AB",
            // "EMPTY" and "INVALID".
            s = s.ToUpper();
            if (!ushort.TryParse(s, out variantRaw))
            {
                if (s == "EMPTY")
                {
                    variantRaw = GridConfigVariant.Empty.RAW;
                }
                else if (s == "INVALID")
                {
                    variantRaw = GridConfigVariant.Invalid.RAW;

                }
                else
                {
                    // Anything that is not a ushort, a reserved word or exactly two letters A to Z
                    // throws here, for example "ABC" or "A1".
                    if (!ValidVariant(s))
                    {
                        throw new ArgumentOutOfRangeException();
                    }

                    variantRaw = (ushort)(((s[0] & 0xFF) << 8) + (s[1] & 0xFF));
                }
            }
            return new GridConfigVariant(variantRaw);
        }



        public static bool TryParse(string s, out GridConfigVariant var)
        {
            bool success = false;
            var = GridConfigVariant.Default;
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
        
        public int CompareTo(GridConfigVariant other)
        {
            return this.RAW.CompareTo(other.RAW);
        }

        /// <summary>
        /// Returns the difference of the raw values, which always fits in an int (-65535 to 65535).
        /// It returns -1 for any object that is not a GridConfigVariant, including null.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj is GridConfigVariant)
                return (int)this.RAW - ((GridConfigVariant)obj).RAW;
            else
                return -1;
        }

        #endregion
    }
}
