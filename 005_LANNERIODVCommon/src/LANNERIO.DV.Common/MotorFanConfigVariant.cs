/*
 * Wraps a motor and fan configuration variant as a plain 16-bit number with two reserved markers,
 * 0xFFFD for Empty and 0xFFFF for Invalid. Parse accepts decimal text or the words EMPTY and
 * INVALID in any case. ToString prints numbers as five zero-padded digits or the marker names.
 * Equality, hashing and ordering compare RAW only.
 */
using System;

namespace LANNERIO.DV.Common
{
    [Serializable]
    public struct MotorFanConfigVariant : IComparable, IComparable<MotorFanConfigVariant>
    {
        public ushort RAW;
        public static readonly MotorFanConfigVariant Default = new MotorFanConfigVariant(0);
        public static readonly MotorFanConfigVariant MinValue = new MotorFanConfigVariant(0);
        /// <summary>
        /// 0xFFFE (65534) is the largest ordinary value. Empty (65533) lies below it, so in
        /// ordering Empty falls between MinValue and MaxValue.
        /// </summary>
        public static readonly MotorFanConfigVariant MaxValue = new MotorFanConfigVariant(0xFFFE);
        public static readonly MotorFanConfigVariant Invalid = new MotorFanConfigVariant(0xFFFF);
        public static readonly MotorFanConfigVariant Empty = new MotorFanConfigVariant(0xFFFD);



        public MotorFanConfigVariant(ushort rawValue)
        {
            RAW = rawValue;
        }


        public override string ToString()
        {
            if (RAW == Empty.RAW)
            {
                return "Empty";
            }
            else  if (RAW == Invalid.RAW)
            {
                return "Invalid";
            }
            // Pads to five digits, so RAW 42 prints as "00042"; five digits hold any ushort up to
            // 65535.
            return RAW.ToString("00000");
        }


        public string ToStringFilename()
        {
            return ToString();
        }

        public string ToStringLong()
        {
            return String.Format("{0}", ToString());
        }

        public static bool operator ==(MotorFanConfigVariant a, MotorFanConfigVariant b)
        {
            return a.RAW == b.RAW;
        }


        public static bool operator !=(MotorFanConfigVariant a, MotorFanConfigVariant b)
        {
            return a.RAW != b.RAW;
        }


        public static explicit operator ushort(MotorFanConfigVariant value)
        {
            return value.RAW;
        }


        public static explicit operator MotorFanConfigVariant(ushort value)
        {
            return new MotorFanConfigVariant(value);
        }


        public override int GetHashCode()
        {
            return RAW.GetHashCode();
        }


        public override bool Equals(object obj)
        {
            return (obj is MotorFanConfigVariant) && (this == (MotorFanConfigVariant)obj);
        }


        public static MotorFanConfigVariant Parse(string s)
        {
            
            ushort variantRaw = 0;
            s = s.ToUpper();
            // Numbers are tried before the words, so "65533" parses to the same value as "EMPTY"
            // and prints back as "Empty". Negative or non-numeric text other than the two words
            // throws.
            if (!ushort.TryParse(s, out variantRaw))
            {
                if (s == "INVALID")
                {
                    variantRaw = MotorFanConfigVariant.Invalid.RAW;
                }
                else if (s == "EMPTY")
                {
                    variantRaw = MotorFanConfigVariant.Empty.RAW;
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            return new MotorFanConfigVariant(variantRaw);
        }


        
       public static bool TryParse(string s, out MotorFanConfigVariant var)
        {
            bool success = false;
           // Default (0) is what a failed, null or empty parse leaves in the out parameter, so
           // callers must check the return value to tell it apart from a parsed "0".
           var =   MotorFanConfigVariant.Default;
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
        
        /// <summary>
        /// Orders by raw number, so Empty and Invalid sort after the ordinary values 0 through
        /// 65532.
        /// </summary>
        public int CompareTo(MotorFanConfigVariant other)
        {
            return this.RAW.CompareTo(other.RAW);
        }

        public int CompareTo(Object obj)
        {
            if (obj is MotorFanConfigVariant)
                return (int)this.RAW - ((MotorFanConfigVariant)obj).RAW;
            else
                return -1;
        }

        #endregion
    }
}
