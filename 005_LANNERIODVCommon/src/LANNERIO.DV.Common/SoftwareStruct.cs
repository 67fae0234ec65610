/*
 * Describes firmware images through hardware-type flag masks, product numbers, MCU kinds, packed
 * version numbers and user-config variants, plus SoftwareStruct, which turns an image file name
 * into product number, variant, MCU, hardware mask and version. SoftwareStruct.Parse strips a
 * known ending, reads a four-digit product number and a one-character variant, and looks up MCU
 * and hardware mask in a static compatibility table. It then reads a three-digit version, or marks
 * a bare build name as a version-0 debug build. The same table answers FindMatching,
 * IsValidSoftware and IsValidBootloader by filtering its rows on product, variant, MCU, hardware
 * bits and an inclusive bootloader version range. Version_t and Version3_t pack versions as
 * decimal digits in a ushort and treat low values as debug builds.
 */
namespace LANNERIO.DV.Common
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// Bit masks: single-bit members name one board type, and the All_/ALL_/HW_ members are unions
    /// of them. H1 and H1x share bit 8, so they are the same value. SoftwareStruct tests these
    /// masks with HasFlag, so a table row matches when its mask holds every bit of the requested
    /// type.
    /// </summary>
    [System.Flags]
    public enum HWType :int
    {
        Unknown            =   0,
      
        H0_modbus_analog   =   1,
        H0_modbus          =   2,
        H0_Constant_Speed  =   4,
        H1                 =   8,
        H1x                =   8,
        H3                 =  16,
        H4                 =  32,
        H5                 =  64,
        DVI_3_5kW          = 128,
        DVI_8kW            = 256,
        IOM                = 512,
        HMI_3_5            =1024,
        ULH                =2048,
        H1B                =4096,
        VCH1212_PE          =8192,

        /// <summary>
        /// All_H1 is H1B (4096) plus H1 (8), which is 4104. ALL_DRHX adds H1 to the three H0 bits,
        /// giving 15.
        /// </summary>
        All_H1             = 4096 + 8,
        All_H0             = 1 + 2 + 4,
        ALL_DRHX           = 1+2+4+8,
        ALL_DVI_3_5kW      = DVI_3_5kW,
        All_DV             =  All_H1 + H3 + H4 + H5,                      // 4216
        All_DVI            =                          DVI_3_5kW+DVI_8kW,  // 384
        All_ULH            = ULH,                                         // 2048

        All_DV_DVI         = All_DV+All_DVI,                              // 4600
        All_DV_DVI_ULH     = All_DV+All_DVI+All_ULH,

        HW_BOB2            = 16384,
        HW_BOB3            = 32768,
        HW_BOB4            = 65536,
        HW_ALL             = HW_BOB2+HW_BOB3+HW_BOB4,
        Driver             = 131072,
        Pump               = 262144,
        Grid               = 524288,
    }

    /// <summary>
    /// Four-digit numbers that open a software file name. Several names share a value: DV and DC
    /// are both 1014, and EVO, EVO_HMI, GRID_GHREEN and GRID_FUJI alias other members, so these
    /// names cannot be told apart once stored.
    /// </summary>
    public enum ProductNumbers :int
    {
        NON       =   0,
        VCH1212   = 1009,
        DV        = 1014,
        DC        = 1014,
        DV_HMI    = 1024,
        DRHX      = 1034,
        DVI       = 1040,
        ULH       = 1042,
        MLU       = 1048,
        EVO       = DV,
        EVO_HMI   = DV_HMI,
        GRID_GHREEN = MLU,
        GRID_FUJI = ULH
    }

    /// <summary>
    /// Member names are used as text. GetMCUFromString looks for them inside a file name and
    /// ToStringFilenameBuild appends them, so renaming a member changes which names parse and how
    /// names are formatted.
    /// </summary>
    public enum MCU:int
    {
        None       = 0,

        MOC        = 1,
        AOC        = 2,
        GOC        = 3,
        IOM        = 4,
        HMI        = 5,
        VCH        = 6
    }

    public enum BootloaderProductId : ushort
    {
        DV=54,
        VCH_HMI35=243,
        DV_HMI35=244,
        OJ2AIR_HMI35=65,
        DHX_H0_Analog = 79, 
        DHX_H0_Mod = 78, 
        VCH_1212 = 74,
        DHX_H1 = 75,
    }

    public struct VariantConfigInfo_t
    {
        public ushort Variant { get; set; }
        public ushort Version { get; set; }
    }

    /// <summary>
    /// Packs a three-part version as decimal digits in one ushort, xxyyzz read as xx.yy.zz. For
    /// example, 12345 shows as 1.23.45 and as the file name text 12345. Values below 10000, that is
    /// major 0, count as debug versions.
    /// </summary>
    [Serializable]
    public struct Version3_t
    {
        public static readonly Version3_t Default  = new Version3_t(0);      //Default
        public static readonly Version3_t MinValue = new Version3_t(0);
        public static readonly Version3_t MaxValue = new Version3_t(65535);
        public ushort RAW;

        public bool IsDebugVersion
        {
            get { return GetIsDebugVersion(this); }
        }

        public Version3_t(ushort ver)
        {
            RAW = ver;
        }

        public string ToStringFilename()
        {
            return ToStringFilename(RAW);
        }

        public override string ToString()
        {
            return ToString(RAW);
        }

        public static implicit operator Version3_t(ushort value)
        {
            return new Version3_t(value);
        }

        public static implicit operator ushort(Version3_t value)
        {
            return value.RAW;
        }

        /// <summary>
        /// The only syntax check is for at least one dot. Every dot is then deleted and the digits
        /// are read, so "1.23.45" gives 12345 and so does "12.345". A total above 65535 or
        /// non-digit text makes ushort.Parse throw.
        /// </summary>
        public static Version3_t Parse(string s) //      0 * 00.00 <= x <= 99 * 99.99
        {
            if(s.Contains(".") == false)
            {
                throw new System.ArgumentException();
            }

            s = s.Replace(".", "");

            return new Version3_t(ushort.Parse(s));
        }

        /// <summary>
        /// Any exception from Parse, including one for a null argument, is swallowed and reported
        /// as false, with ver set to 0.
        /// </summary>
        public static bool TryParse(string s, out Version3_t ver)
        {
            try
            {
                ver = Parse(s);

                return true;
            }
            catch
            {
            }

            ver = default(Version3_t);

            return false;
        }

        public static string ToStringFilename(ushort var)
        {
            return var.ToString("00000");
        }

        public static string ToString(ushort var)                  // xx.yy.zz
        {
            // Integer division splits the decimal digits: 12345 gives major 1, minor 23 and build
            // 45, and minor and build are padded to two digits.
            var major = var / 10000;
            var minor = (var % 10000) / 100;
            var build = var % 100;

            return String.Format("{0}.{1:D2}.{2:D2}",major,minor,build);
        }

        public static bool GetIsDebugVersion(Version3_t ver)
        {
            return ((ushort)ver) < 10000;
        }

        /// <summary>
        /// Any debug version ranks above any release version. Otherwise the raw difference is
        /// returned: a=5 (debug) against b=10203 gives 1, and 10203 against 10105 gives 98. The
        /// subtraction is done on ints, so it cannot wrap.
        /// </summary>
        public static int CompareDebugVSRelease(Version3_t a, Version3_t b)
        {
            var comp_val = 0;

            if (a.IsDebugVersion == true && b.IsDebugVersion == false)
            {
                comp_val = 1;
            }
            else if (a.IsDebugVersion == false && b.IsDebugVersion == true)
            {
                comp_val = -1;
            }
            else
            {
                comp_val = ((ushort)a - (ushort)b);
            }

            return comp_val;
        }

        /// <summary>
        /// Inclusive at both bounds.
        /// </summary>
        public bool inRange(Version3_t min, Version3_t max)
        {
            return (ushort)this >= (ushort)min && (ushort)this <= (ushort)max;
        }
    }

    /// <summary>
    /// Packs a two-part version xx.yy as decimal digits in a ushort: 214 reads as 2.14, with file
    /// name text "214". Values below 100, that is major 0, count as debug versions. The named
    /// constants are raw values, and several share a value (203, 207, 210, 216). Bootloader ranges
    /// in SoftwareStruct use the same packing, so 200..299 spans 2.00 to 2.99.
    /// </summary>
    [Serializable]
    public struct Version_t : System.Collections.IComparer, IComparable
    {
        public static readonly Version_t Default    = new Version_t(0);      //Default        
        public static readonly Version_t MinValue   = new Version_t(0);
        public static readonly Version_t MaxValue   = new Version_t(65535);

        public static readonly Version_t ver000     = new Version_t(0);
        public static readonly Version_t V_2022     = new Version_t(202);
        public static readonly Version_t V_2030     = new Version_t(203);
        public static readonly Version_t ver203     = new Version_t(203);
        public static readonly Version_t x200_2_3   = new Version_t(203);
        public static readonly Version_t V_2060     = new Version_t(206);
        public static readonly Version_t V_2074     = new Version_t(207);
        public static readonly Version_t ver207     = new Version_t(207);
        public static readonly Version_t V_2080     = new Version_t(208);
        public static readonly Version_t x200_2_10  = new Version_t(210);
        public static readonly Version_t AcSio0A    = new Version_t(210);
        public static readonly Version_t AcSio0D    = new Version_t(213);
        public static readonly Version_t v216       = new Version_t(216);
        public static readonly Version_t V_2160     = new Version_t(216);
        public static readonly Version_t V_2500     = new Version_t(250);
        public static readonly Version_t V_2510     = new Version_t(251);
        public static readonly Version_t V_2990     = new Version_t(299);
        public static readonly Version_t V_4000     = new Version_t(400);

        public ushort RAW;

        public bool IsDebugVersion
        {
            get { return GetIsDebugVersion(this); }
        }

        public Version_t(ushort ver)
        {
            RAW = ver;            
        }

        public string ToStringFilename()
        {
            return ToStringFilename(RAW);
        }

        public override string ToString()
        {
            return ToString(RAW);
        }

        public static implicit operator Version_t(ushort value)
        {
            return new Version_t(value);
        }

        public static implicit operator ushort(Version_t value)
        {
            return value.RAW;
        }

        /// <summary>
        /// At least one dot is required, and then all dots are removed: "2.14" gives 214, "2.1.4"
        /// also gives 214, and "2" alone throws ArgumentException.
        /// </summary>
        public static Version_t Parse(string s) //      0 <= x <= 99 * 99.99
        {
            if (s.Contains(".") == false)
            {
                throw new System.ArgumentException();
            }

            s = s.Replace(".", "");

            return new Version_t(ushort.Parse(s));
        }

        /// <summary>
        /// Every exception is swallowed, including one for a null argument, and false is returned
        /// with ver set to 0.
        /// </summary>
        public static bool TryParse(string s, out Version_t ver)
        {
            try
            {
                ver = Parse(s);
                
                return true;
            }
            catch
            {
            }

            ver = default(Version_t);

            return false;
        }

        /// <summary>
        /// Pads to three digits, so 5 gives "005"; values of 1000 or more produce more digits.
        /// </summary>
        public static string ToStringFilename(ushort var)
        {
            return var.ToString("000");
        }

        public static string ToString(ushort var) // xx.yy
        {
            // For example, 214 gives "2.14" and 5 gives "0.05".
            return string.Format("{0}.{1:D2}", var / 100, var % 100);
        }

        public static bool GetIsDebugVersion(Version_t ver)
        {
            return ((ushort)ver) < 100;
        }

        /// <summary>
        /// A debug version (below 100) sorts above any release, so 50 against 214 gives 1. Between
        /// two versions of the same kind the raw difference is returned, so 214 against 207 gives
        /// 7. SoftwareStruct.CompareTo uses this as its last tie-breaker.
        /// </summary>
        public static int CompareThreadingDebugVersionHigher(Version_t a, Version_t b)
        {
            var comp_val = 0;

            if (a.IsDebugVersion == true && b.IsDebugVersion == false)
            {
                comp_val = 1;
            }
            else if (a.IsDebugVersion == false && b.IsDebugVersion == true)
            {
                comp_val = -1;
            }
            else
            {
                comp_val = ((ushort)a - (ushort)b);
            }

            return comp_val;
        }

        /// <summary>
        /// Plain raw-value ordering without the debug rule. The unboxing cast throws if x is null
        /// or is not a Version_t.
        /// </summary>
        public int CompareTo(object x)
        {
            var a = (Version_t)x;
            return this.RAW.CompareTo((ushort)a);
        }

        /// <summary>
        /// Compares x with y by raw value; the instance's own value plays no part.
        /// </summary>
        public int Compare(object x, object y)
        {
            var a = (Version_t)x;
            var b = (Version_t)y;

            return a.RAW.CompareTo((ushort)b);
        }

        /// <summary>
        /// Inclusive at both ends; SoftwareStruct uses this for every bootloader version check.
        /// </summary>
        public static bool InRange(Version_t value, Version_t min, Version_t max)
        {
            return (ushort)value >= (ushort)min && (ushort)value <= (ushort)max;
        }

        public bool InRange(Version_t min, Version_t max)
        {
            return InRange(this, min, max);
        }
    }

    /// <summary>
    /// Wraps a raw variant number: 0 means Empty, 65535 means Invalid, and 1..65534 are ordinary
    /// variants. It displays as five digits or as a two-letter code, and Parse reads either form
    /// back.
    /// </summary>
    [Serializable]
    public struct UserConfigVariant : IComparable, IComparable<UserConfigVariant>
    {
        private const string empty_string = "Empty";
        private const string invalid_string = "Invalid";

        /// <summary>
        /// Default and MinValue are both raw 1, which ToStringFilename shows as "UA".
        /// </summary>
        public static readonly UserConfigVariant Default = new UserConfigVariant(1);    //Minimal 'A'
        public static readonly UserConfigVariant MinValue = new UserConfigVariant(1);   //Minimal 'A'
        public static readonly UserConfigVariant MaxValue = new UserConfigVariant(65534);
        public static readonly UserConfigVariant Invalid = new UserConfigVariant(UInt16.MaxValue);
        public static readonly UserConfigVariant Empty = new UserConfigVariant(0);

        public UInt16 RAW;

        public UserConfigVariant(ushort rawValue)
        {
            RAW = rawValue;
        }

        /// <summary>
        /// Ordinary values are zero-padded, so 27 gives "00027".
        /// </summary>
        public override string ToString()
        {
            if (RAW == Empty.RAW)
            {
                return empty_string;
            }
            else if (RAW == Invalid.RAW)
            {
                return invalid_string;
            }
            else
            {
                return RAW.ToString("00000");
            }
        }

        /// <summary>
        /// Writes RAW-1 in base 26, with the first letter counted from 'U' and the second from 'A':
        /// 1 gives "UA", 26 gives "UZ", 27 gives "VA" and 156 gives "ZZ". Only 1..156 yield letters
        /// that Parse accepts back; other values produce characters outside U..Z and A..Z.
        /// </summary>
        public string ToStringFilename()
        {
            var c1 = (char)((RAW-1) / 26 + 0x55); //UX + UZ
            var c2 = (char)((RAW-1) % 26 + 0x41); //AX + AZ

            return c1.ToString() + c2.ToString();
        }

        /// <summary>
        /// For example, 27 gives "00027 (VA)".
        /// </summary>
        public string ToStringLong()
        {
            return string.Format("{0} ({1})", ToString(), ToStringFilename());
        }

        /// <summary>
        /// upper selects the narrower U..Z range used for the first letter; otherwise any capital
        /// letter is allowed.
        /// </summary>
        private static bool ValidLetter(char c, bool upper)
        {
            if (upper)
            {
                return (c >= 'U') && (c <= 'Z');
            }
            else
            {
                return (c >= 'A') && (c <= 'Z');
            }
        }

        /// <summary>
        /// Checks a packed pair, with the high byte as the first letter and the low byte as the
        /// second.
        /// </summary>
        private static bool ValidLetter(ushort value)
        {
            return ValidLetter((char)(value >> 8), upper: true) && ValidLetter((char)(value & 0xFF), upper: false);
        }

        private static bool ValidFilenameVariant(string value)
        {
            return value != null && value.Length == 2 && ValidLetter(value[0], upper: true) && ValidLetter(value[1], upper: false);
        }

        public static bool operator ==(UserConfigVariant a, UserConfigVariant b)
        {
            return (a.RAW == b.RAW);
        }

        public static bool operator !=(UserConfigVariant a, UserConfigVariant b)
        {
            return !(a.RAW == b.RAW);
        }

        public static explicit operator ushort(UserConfigVariant value)
        {
            return value.RAW;
        }

        public static explicit operator UserConfigVariant(ushort value)
        {
            return new UserConfigVariant(value);
        }

        public override int GetHashCode()
        {
            return RAW.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is UserConfigVariant && this == (UserConfigVariant)obj;
        }

        /// <summary>
        /// The text is upper-cased first, so "invalid", "empty" and "va" are all accepted, and a
        /// null s throws at that step. Any other text throws ArgumentOutOfRangeException.
        /// </summary>
        public static UserConfigVariant Parse(string s)
        {
            ushort variantRaw = 0;
            s = s.ToUpper();
            // A decimal number is taken directly as the raw value. A number above 65535 fails this
            // parse and then falls through to the word and letter checks, which throw.
            if(UInt16.TryParse(s, out variantRaw) == false)
            {
                if (s == invalid_string.ToUpper())
                {
                    variantRaw = Invalid.RAW;
                }
                else if (s == empty_string.ToUpper())
                {
                    variantRaw = Empty.RAW;
                }
                else if (ValidFilenameVariant(s))
                {
                    // Inverts ToStringFilename: "VA" gives 1*26 + 1 = 27.
                    var hi_part = s[0] - 0x55;              // 'U' - 0x55
                    var lo_part = s[1] - 0x41 + 1;          // 'A' - 0x41 + 1
                    variantRaw = (ushort)(hi_part * 26 + lo_part);
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }
            }

            return new UserConfigVariant(variantRaw);
        }

        /// <summary>
        /// Null or empty text returns false without calling Parse. On any failure var stays Default
        /// (raw 1), not Empty.
        /// </summary>
        public static bool TryParse(string s, out UserConfigVariant var)
        {
            bool valid = false;
            var = Default;

            if (s != null && s.Length>0)
            {
                try
                {
                    var = Parse(s);
                    valid = true;
                }
                catch
                {
                    valid = false;
                }
            }

            return valid;
        }

        public int CompareTo(UserConfigVariant other)
        {
            return RAW.CompareTo(other.RAW);
        }

        /// <summary>
        /// Returns the raw difference, so 27 against 1 gives 26, and returns -1 for null or any
        /// other type.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is UserConfigVariant)
            {
                return RAW - ((UserConfigVariant)obj).RAW;
            }
            return -1;
        }
    }

    public enum ConfigType_t : byte
    {
        Unknown = 0,
        MotorConfig = 1,
        FanConfig   = 2,
        ControllerConfig = 3,
        UserConfig = 4, 
        RotorConfig = 5,
        GridConfig = 6,
        CompressorConfig = 7,
        KeyPadSWUpdateConfig = 8,
        MotorConfig_ACAsync = 9,
        User2 = 10,
        Reserved = 11,
        Invalid = 12,
    }

    /// <summary>
    /// Describes one firmware image. Instances built by Parse carry the file name, product,
    /// variant, MCU, hardware mask and version, and the rows of SoftwareMatrix use the same type to
    /// hold the compatibility table.
    /// </summary>
    public class SoftwareStruct : System.IComparable
    {
        /// <summary>
        /// Each row ties a product number and variant letter to one MCU, a hardware mask and an
        /// inclusive bootloader range; rows with MinValue..MaxValue accept any bootloader. Each
        /// product/variant pair occurs in only one row, which GetMCU and GetHWtype rely on when
        /// they return the first hit.
        /// </summary>
        private static readonly SoftwareStruct[] SoftwareMatrix = new SoftwareStruct[]
        {
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV, Variant ="A", MCU=MCU.AOC, HWType = HWType.All_DV, minBootloaderVer = 200, maxBootloaderVer = 299},
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV, Variant ="B", MCU=MCU.MOC, HWType=HWType.All_DV, minBootloaderVer = 100, maxBootloaderVer = 199},
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV, Variant ="E", MCU=MCU.AOC, HWType=HWType.All_DV, minBootloaderVer = 200, maxBootloaderVer = 299},
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV, Variant ="F", MCU=MCU.MOC, HWType=HWType.All_DV, minBootloaderVer = 200, maxBootloaderVer = 299},
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV, Variant ="I", MCU=MCU.MOC, HWType=HWType.All_DV, minBootloaderVer = 300, maxBootloaderVer = 399},
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV, Variant ="C", MCU=MCU.IOM, HWType=HWType.IOM, minBootloaderVer = Version_t.MinValue, maxBootloaderVer = Version_t.MaxValue},
            new SoftwareStruct(){ProductNumber = ProductNumbers.ULH, Variant ="A", MCU=MCU.AOC, HWType=HWType.ULH, minBootloaderVer = 200, maxBootloaderVer = 299},
            new SoftwareStruct(){ProductNumber = ProductNumbers.ULH, Variant ="B", MCU=MCU.MOC, HWType=HWType.ULH, minBootloaderVer = 100, maxBootloaderVer = 199},
            new SoftwareStruct(){ProductNumber = ProductNumbers.ULH, Variant ="G", MCU=MCU.GOC, HWType=HWType.ULH, minBootloaderVer = Version_t.MinValue, maxBootloaderVer = Version_t.MaxValue},
            new SoftwareStruct(){ProductNumber = ProductNumbers.DRHX, Variant ="A", MCU=MCU.AOC, HWType = HWType.All_DV,                                     minBootloaderVer = Version_t.MinValue, maxBootloaderVer = Version_t.MaxValue},   //All Products
            new SoftwareStruct(){ProductNumber = ProductNumbers.DRHX, Variant ="B", MCU=MCU.MOC, HWType = HWType.All_H1,                                     minBootloaderVer = 100, maxBootloaderVer = 299},   //H1 original
            new SoftwareStruct(){ProductNumber = ProductNumbers.DRHX, Variant ="C", MCU=MCU.AOC, HWType = HWType.H0_modbus_analog | HWType.H0_Constant_Speed, minBootloaderVer = Version_t.MinValue, maxBootloaderVer = Version_t.MaxValue},   //H0 mod analog
            new SoftwareStruct(){ProductNumber = ProductNumbers.DRHX, Variant ="D", MCU=MCU.MOC, HWType = HWType.All_H0,                                     minBootloaderVer = 100, maxBootloaderVer = 299},   //H0 Original
            new SoftwareStruct(){ProductNumber = ProductNumbers.DRHX, Variant ="F", MCU=MCU.MOC, HWType = HWType.All_H0,                                     minBootloaderVer = 300, maxBootloaderVer = 399},   //H1 mod
            new SoftwareStruct(){ProductNumber = ProductNumbers.DVI,  Variant ="A", MCU=MCU.AOC, HWType = HWType.DVI_3_5kW,                                  minBootloaderVer = 100, maxBootloaderVer = 199},   //All Boards
            new SoftwareStruct(){ProductNumber = ProductNumbers.DVI,  Variant ="B", MCU=MCU.MOC, HWType = HWType.DVI_3_5kW,                                  minBootloaderVer = 100, maxBootloaderVer = 199},   //All Boards
            new SoftwareStruct(){ProductNumber = ProductNumbers.DVI,  Variant ="F", MCU=MCU.MOC, HWType = HWType.DVI_3_5kW,                                  minBootloaderVer = 200, maxBootloaderVer = 299},   //All Boards
            new SoftwareStruct(){ProductNumber = ProductNumbers.DVI, Variant ="J",  MCU = MCU.MOC, HWType = HWType.DVI_3_5kW,                                  minBootloaderVer = 400, maxBootloaderVer = 499},   //All Boards
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV_HMI, Variant="P",MCU=MCU.HMI, HWType = HWType.HMI_3_5,                                     minBootloaderVer = Version_t.MinValue, maxBootloaderVer = Version_t.MaxValue},   //All Products
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV_HMI, Variant="Q",MCU=MCU.HMI, HWType = HWType.HMI_3_5,                                     minBootloaderVer = Version_t.MinValue, maxBootloaderVer = Version_t.MaxValue},   //All Products
            new SoftwareStruct(){ProductNumber = ProductNumbers.MLU, Variant="A",MCU=MCU.AOC, HWType = HWType.All_DV,                                         minBootloaderVer = 400, maxBootloaderVer = 499},   //All Boards
            new SoftwareStruct(){ProductNumber = ProductNumbers.MLU, Variant="J",MCU=MCU.MOC, HWType = HWType.All_DV,                                         minBootloaderVer = 400, maxBootloaderVer = 499},   //All Boards
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV,  Variant ="G", MCU=MCU.AOC, HWType=HWType.All_DV, minBootloaderVer = 100, maxBootloaderVer = 199},
            new SoftwareStruct(){ProductNumber = ProductNumbers.DV,  Variant ="H", MCU=MCU.MOC, HWType=HWType.All_DV, minBootloaderVer = 100, maxBootloaderVer = 199},
            new SoftwareStruct(){ProductNumber = ProductNumbers.VCH1212, Variant = "C",  MCU = MCU.VCH, HWType = HWType.VCH1212_PE,                                      minBootloaderVer = Version_t.MinValue, maxBootloaderVer = Version_t.MaxValue},   //All Boards            
    };
        private string[] _Data;
        /// <summary>
        /// Loaded from FileName on first read and then kept; FileName is the name as passed to
        /// Parse, before normalising. Setting null makes the next read load the file again.
        /// </summary>
        public string[] Data
        {
            get
            {
                if (_Data == null)
                {
                    _Data = CommonFunction.ReadAllLines(FileName);
                }

                return _Data;
            }
            set
            {
                _Data = value;
            }
        }

        public string FileName { get; private set; }
        public HWType HWType { get; private set; }
        public MCU MCU { get; private set; }
        public ProductNumbers ProductNumber { get; private set; }
        public string Variant { get; private set; }
        public Version_t minBootloaderVer { get; private set; }
        public Version_t maxBootloaderVer { get; private set; }
        public Version_t Version { get; private set; }            //xxyy, yy in 00..99, xx in 00..99
        public bool DebugBuild { get; private set; }

        public Product GetProduct()
        {
            return Product.GetProduct(this.ProductNumber, this.Variant);
        }

        /// <summary>
        /// A row matches when every argument agrees. HasFlag requires the row's mask to contain all
        /// bits of hwType, so H3 (16) matches All_DV (4216), and Unknown (0) matches every row.
        /// Variant comparison is case-sensitive string equality.
        /// </summary>
        public static List<SoftwareStruct> FindMatching(ProductNumbers productNumber, string variant, MCU mcu, HWType hwType, Version_t bootLoaderVersion)
        {
            return SoftwareMatrix.Where(ss => productNumber == ss.ProductNumber &&
                                              variant == ss.Variant &&
                                              mcu == ss.MCU &&
                                              (ss.HWType).HasFlag(hwType) &&
                                              bootLoaderVersion.InRange(ss.minBootloaderVer, ss.maxBootloaderVer)).ToList();
        }
        /// <summary>
        /// Same filter as above without the bootloader range check.
        /// </summary>
        public static List<SoftwareStruct> FindMatching( ProductNumbers productNumber, string variant, MCU mcu, HWType hwType)
        {
            return SoftwareMatrix.Where( ss =>  productNumber==ss.ProductNumber &&
                                                variant==ss.Variant &&
                                                mcu==ss.MCU&&
                                                (ss.HWType).HasFlag(hwType) ).ToList();
        }
        /// <summary>
        /// Only an unambiguous match counts. With exactly one row, that row's MCU, hardware mask
        /// and bootloader bounds are copied into this instance, replacing the passed hwType with
        /// the row's full mask. Zero or several rows leave the instance unchanged and return false.
        /// </summary>
        public bool FindMatching(MCU mcu, HWType hwType, Version_t bootLoaderVersion)
        {
            var list = FindMatching(this.ProductNumber, this.Variant, mcu, hwType, bootLoaderVersion);
            if( list.Count == 1)
            {
                this.MCU = list[0].MCU;
                this.HWType = list[0].HWType;
                this.minBootloaderVer = list[0].minBootloaderVer;
                this.maxBootloaderVer = list[0].maxBootloaderVer;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Same as above but ignoring the bootloader range.
        /// </summary>
        public bool FindMatching(MCU mcu, HWType hwType)
        {
            var list = FindMatching(this.ProductNumber, this.Variant, mcu, hwType);
            if (list.Count == 1)
            {
                this.MCU = list[0].MCU;
                this.HWType = list[0].HWType;
                this.minBootloaderVer = list[0].minBootloaderVer;
                this.maxBootloaderVer = list[0].maxBootloaderVer;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns None when no row has the pair, for example for the "_" variant.
        /// </summary>
        private static MCU GetMCU(ProductNumbers productNumber, string variant)
        {
            foreach (var s in SoftwareMatrix)
            {
                if (s.ProductNumber == productNumber && s.Variant == variant)
                {
                    return s.MCU;
                }
            }
            return MCU.None;
        }

        /// <summary>
        /// Upper-cases the name and keeps every MCU whose name appears in it, None included. A
        /// single hit is returned; zero or several hits give None. For "1009_VCH" only VCH appears,
        /// so VCH is returned.
        /// </summary>
        private static MCU GetMCUFromString(string mcu)
        {
            mcu = mcu.ToUpper();
            var mcu_list = new List<MCU>();
            mcu_list.AddRange((MCU[])Enum.GetValues(typeof(MCU)));
            mcu_list = mcu_list.Where(m => mcu.Contains(m.ToString().ToUpper())).ToList();

            return mcu_list.Count == 1 ? mcu_list[0] : MCU.None;
        }

        private static HWType GetHWtype(ProductNumbers productNumber, string variant)
        {
            foreach (var s in SoftwareMatrix)
            {
                if (s.ProductNumber == productNumber && s.Variant == variant)
                {
                    return s.HWType;
                }
            }
            return HWType.Unknown;
        }

        /// <summary>
        /// Any exception from Parse, such as one for a bad name or an unknown ending, gives false
        /// with config set to null.
        /// </summary>
        public static bool TryParse(string fileName, out SoftwareStruct config)
        {
            try
            {
                config = Parse(fileName);
                return true;
            }
            catch
            {
            }
            config = null;
            return false;
        }

        public static SoftwareStruct Parse(string fileName)
        {
            var config = new SoftwareStruct();
            // The caller's original text is kept so that Data later reads the file by that name.
            config.FileName = fileName;         

            fileName = CommonFunction.GetNormalizedFileName(fileName);

            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            if (fileName.Length == 0)
            {
                throw new ArgumentException("Empty fileName is not allowed", "fileName");
            }

            // The three _XXX_MOC endings are tested before the general .APP.S one because they
            // also end in .APP.S. The 0000 format has no effect on a string argument, so the
            // remaining prefix is kept and "000" is appended as version digits. For example,
            // "1014E_DC_MOC.APP.S" becomes "1014E000", which parses as version 0 and therefore as
            // a debug build.
            if(fileName.EndsWith("_DHX_MOC.APP.S"))
            {
                fileName = fileName.Substring(0, fileName.Length - ("_DHX_MOC.APP.S".Length));
                fileName = string.Format("{0:0000}{1}", fileName, "000");
            }
            else if(fileName.EndsWith("_MCV_MOC.APP.S"))
            {
                fileName = fileName.Substring(0, fileName.Length - ("_MCV_MOC.APP.S".Length));
                fileName = string.Format("{0:0000}{1}", fileName, "000");
            }
            else if(fileName.EndsWith("_DC_MOC.APP.S"))
            {
                fileName = fileName.Substring(0, fileName.Length - ("_DC_MOC.APP.S".Length));
                fileName = string.Format("{0:0000}{1}", fileName, "000");
            }
            else if (fileName.EndsWith(".APP.S"))
            {
                // Removes the six characters of ".APP.S", so "1014E214.APP.S" becomes "1014E214".
                fileName = fileName.Substring(0, fileName.Length - 6);
            }
            else if (fileName.EndsWith(".APP.SREC"))
            {
                fileName = fileName.Substring(0, fileName.Length - 9);
            }
            else if(fileName.Equals("1024P.SREC"))
            {
                fileName = fileName.Substring(0, fileName.Length - 5); //THIS IS FOR 1024P for debug only.
                config.DebugBuild = true;
            }
            else
            {
                throw new Exception("Invalid filename ending");
            }

            // The first four characters must be digits. Any number is accepted and cast, even one
            // that no ProductNumbers member names. The fifth character is the variant.
            config.ProductNumber = (ProductNumbers)int.Parse(fileName.Substring(0, 4));
            config.Variant = fileName[4].ToString();

            // An underscore in the variant position means the name has no variant letter, so the
            // MCU is inferred from MCU names in the text. The hardware lookup for "_" finds no row
            // and gives Unknown.
            if (config.Variant != "_")
            {
                config.MCU = GetMCU(config.ProductNumber, config.Variant);
            }
            else
            {
                config.MCU = GetMCUFromString(fileName); //filename can be 1009_xxxx //1014_xxxx
            }
            
            config.HWType = GetHWtype(config.ProductNumber, config.Variant);

            // A name equal to its build name, such as "1024P" or "1014E_AOC", has no version
            // digits and is treated as a version-0 debug build. Otherwise underscores are removed
            // and the three characters after the variant are the version, so "1014E214" gives 214.
            if(fileName == config.ToStringFilenameBuild())
            {
                config.Version = 0;
                config.DebugBuild = true;
            }
            else
            {
                fileName = fileName.Replace("_", "");
                var file_version  = fileName.Substring(5, 3);
                config.Version = ushort.Parse(file_version);
            }

            // A build is debug if its name already marked it so or if its version is below 100.
            config.DebugBuild = config.DebugBuild || config.Version.IsDebugVersion;
            return config;
        }

        /// <summary>
        /// For example, 1014, "E" and 214 give "1014E214", and version 5 gives "1014E005".
        /// </summary>
        public string ToStringFilename()
        {
            return string.Format("{0:0000}{1}{2}", (int)this.ProductNumber, this.Variant, this.Version.ToStringFilename());
        }

        public string ToStringFilenameBuild()
        {
            return SoftwareStruct.ToStringFilenameBuild(this.ProductNumber, this.Variant, this.MCU);
        }

        /// <summary>
        /// HMI names have no MCU suffix, so 1024 with "P" gives "1024P"; all others append the MCU
        /// name, as in "1014E_AOC".
        /// </summary>
        public static string ToStringFilenameBuild(ProductNumbers productNumbers, string variant, MCU mcu)
        {
            if(mcu == MCU.HMI)
            {
                return string.Format("{0:0000}{1}", (int)productNumbers, variant);
            }
            else
            {
                return string.Format("{0:0000}{1}_{2}", (int)productNumbers, variant, mcu);
            }
        }

        public override string ToString()
        {
            return this.ToStringFilename();
        }

        public string ToStringLong()
        {
            // Prefixes the MCU name when it is known, for example "AOC 1014E214".
            return (MCU)!=MCU.None? this.MCU + " " + this.ToString(): this.ToString();

        }

        public string ToStringUser(string separator = " ")
        {
            return "" +
                   "Hardware : " + this.HWType + separator +
                   "MCU : " + this.MCU + separator +
                   "Product number : " + this.ProductNumber + separator +
                   "Variant : " + this.Variant + separator + 
                   "Version : "+this.Version+separator;

        }

        /// <summary>
        /// Orders by the product's hardware type first, using Unknown when GetProduct returns null,
        /// then by MCU enum value, then by version with debug versions sorted above releases. Null
        /// compares as smaller (the method returns 1), and an object of another type throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;
            SoftwareStruct other = obj as SoftwareStruct;

            if (other != null)
            {
                var vers = Version_t.CompareThreadingDebugVersionHigher(Version, other.Version);
                var produc = GetProduct();
                var hw = (produc?.HwType ?? HWType.Unknown).CompareTo(other.GetProduct()?.HwType ?? HWType.Unknown);
                var mcu = MCU.CompareTo(other.MCU);
                if (hw != 0)
                {
                    return hw;
                }
                if (mcu != 0)
                {
                    return mcu;
                }

                return vers;
            }
            else
                throw new ArgumentException("Object is not a SoftwareStruct");

        }

        /// <summary>
        /// Requires both a successful Parse and a product lookup that is not null. Null or empty
        /// names return false before any parsing.
        /// </summary>
        public static bool IsSoftware(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                return false;
            }

            fileName = CommonFunction.GetNormalizedFileName(fileName);
            SoftwareStruct config;

            if (TryParse(fileName, out config) && config.GetProduct()!=null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when some table row has this product, variant and MCU and its bootloader range
        /// contains BootloadVer; hardware type is not checked.
        /// </summary>
        public static bool IsValidSoftware(ProductNumbers productNumber, MCU mcu, Version_t BootloadVer, string variant)
        {
            return SoftwareMatrix.Any(i => i.ProductNumber == productNumber &&
                                           i.Variant == variant &&
                                            BootloadVer.InRange(i.minBootloaderVer, i.maxBootloaderVer) &&
                                            (i.MCU == mcu));
        }

        /// <summary>
        /// Only AOC and MOC rows count. For DVI with bootloader 300, the rows span 100..199,
        /// 200..299 and 400..499, so the result is false; for DV with 150, row B (100..199) makes
        /// it true.
        /// </summary>
        public static bool IsValidBootloader(ProductNumbers productNumber, Version_t BootloadVer)
        {
            return SoftwareMatrix.Any(i => i.ProductNumber == productNumber && BootloadVer.InRange(i.minBootloaderVer, i.maxBootloaderVer) && (i.MCU == MCU.AOC || i.MCU == MCU.MOC));
        }
    }
}
