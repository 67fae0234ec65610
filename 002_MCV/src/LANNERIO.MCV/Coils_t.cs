/*
 * Holds a device's coil bits as a bool array whose length comes from MCV for a given version, and
 * exposes them as typed settings. Raw access goes through two indexers, and every typed property
 * (start/stop source, rotation, speed control, analog start voltage, active protocol, protocol
 * autodetection) reads and writes named CoilBits through them. Some coils are honored only from
 * certain Version values or when MCV.HasBACnet reports support. Static helpers turn the enums into
 * display text, convert between Protocol_t and ProtocolAutodetect_t flag sets, and list the flag
 * combinations valid for a version. SetActiveProtocolAndAutodetection and
 * GetActiveProtocolAndAutodetection pack the protocol choice and the autodetection set into one
 * flag value.
 */
using log4net;
using LANNERIO.DataTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LANNERIO.MCV
{
    public class Coils_t
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Coil states indexed by coil number; the constructors fix its length, and only the bool[]
        /// constructor can replace it.
        /// </summary>
        private bool[] data;

        /// <summary>
        /// Set only by the versioned constructors; the parameterless constructor leaves it
        /// unassigned, yet the version-gated properties below compare against it.
        /// </summary>
        public DV.Common.Version_t Version
        {
            get; private set;
        }

        /// <summary>
        /// Returns the internal array itself, so writes through it change this object's coils
        /// directly.
        /// </summary>
        public bool[] Data
        {
            get { return data; }
        }

        /// <summary>
        /// Sized for the largest coil count MCV knows of, so any coil index fits, but Version is
        /// not set.
        /// </summary>
        public Coils_t()
        {
            data = new bool[MCV.GetCoilCountMax()];
        } // constructor coils

        public Coils_t(DV.Common.Version_t version)
        {
            data = new bool[MCV.GetCoilCount(version)];
            this.Version = version;
        } // constructor coils

        /// <summary>
        /// Keeps the caller's array when its length already matches the version's coil count;
        /// otherwise Array.Resize allocates a new array, copying the overlap and padding with false
        /// or truncating.
        /// </summary>
        public Coils_t(DV.Common.Version_t version, bool[] data)
        {
            this.data = data;
            if (this.data.Length != MCV.GetCoilCount(version))
            {
                Array.Resize(ref this.data, MCV.GetCoilCount(version));
            }
            this.Version = version;
        } // constructor coils


        /// <summary>
        /// Unpacks the byte bitmap through the ModBus helper, then passes the result through the
        /// bool[] constructor, which resizes it to the coil count if needed.
        /// </summary>
        public Coils_t(DV.Common.Version_t version, byte[] data)
            : this(version, LANNERIO.ModBus.ByteArrayHelpers.GetBoolArrayFromBitMap(data, 0, MCV.GetCoilCount(version)))
        {
        } // constructor coils


        /// <summary>
        /// Casts the enum to ushort and reuses the int indexer, so the same range rules apply.
        /// </summary>
        public bool this[CoilBits register]
        {
            get
            {
                return this[(ushort)register];
            }

            set
            {
                this[(ushort)register] = value;
            }
        }

        public bool this[int register]
        {
            get
            {
                // Reads past the end return false, so a coil that a shorter, version-sized array
                // lacks reads as off.
                if (register >= this.data.Length)
                {
                    return false;
                }
                return data[register];
            }
            // Writes are not range-checked here, so an index at or beyond the array length throws
            // IndexOutOfRangeException.
            set
            {
                data[register] = value;
            }
        }

        public enum StartStopSource_t
        {
            Digital,
            Analog,
        }

        /// <summary>
        /// A set ANALOG_START_SIGNAL coil means Analog; a cleared one means Digital.
        /// </summary>
        public StartStopSource_t StartStopSource
        {
            get
            {
                if (this[CoilBits.ANALOG_START_SIGNAL])
                {
                    return StartStopSource_t.Analog;
                }
                return StartStopSource_t.Digital;
            }

            set
            {
                this[CoilBits.ANALOG_START_SIGNAL] = (value == StartStopSource_t.Analog);
            }
        }

        public static string StartStopSourceToString(StartStopSource_t r)
        {
            switch (r)
            {
                case StartStopSource_t.Analog:
                    return "Analog input";
                case StartStopSource_t.Digital:
                    return "Digital input";
                default:
                    throw new NotImplementedException();
            }
        }

        public enum RotationDirection_t
        {
            CCW,
            CW,
        }

        /// <summary>
        /// A set ROTATION_DIRECTION coil means CW; a cleared one means CCW.
        /// </summary>
        public RotationDirection_t RotationDirection
        {
            get
            {
                if (this[CoilBits.ROTATION_DIRECTION])
                {
                    return RotationDirection_t.CW;
                }
                return RotationDirection_t.CCW;
            }

            set
            {
                this[CoilBits.ROTATION_DIRECTION] = (value == RotationDirection_t.CW);
            }
        }

        public static string RotationDirectionToString(RotationDirection_t r)
        {
            switch (r)
            {
                case RotationDirection_t.CCW:
                    return "Counter Clockwise";
                case RotationDirection_t.CW:
                    return "Clockwise";
                default:
                    throw new NotImplementedException();
            }
        }

        public enum SpeedControlSource_t
        {
            Protocol,
            Analog,
            Auto,
        }

        public static string SpeedControlSourceToString(SpeedControlSource_t r)
        {
            switch (r)
            {
                case SpeedControlSource_t.Protocol:
                    return "Communication protocol";
                case SpeedControlSource_t.Analog:
                    return "Analog input";
                case SpeedControlSource_t.Auto:
                    return "Autodetect";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Autodetect wins over the analog coil, but only from x200_2_10; for example, both flags
        /// true gives Auto on x200_2_10 or later and Analog on an earlier version.
        /// </summary>
        public static SpeedControlSource_t SpeedControlSourceFromCoils(bool AUTODETECT_CONTROL_MODE, bool CONTROL_ANALOG_INPUT, DV.Common.Version_t Version)
        {
            if ((Version >= DV.Common.Version_t.x200_2_10) && AUTODETECT_CONTROL_MODE)
            {
                return SpeedControlSource_t.Auto;
            }
            else if (CONTROL_ANALOG_INPUT)
            {
                return SpeedControlSource_t.Analog;
            }
            else
            {
                return SpeedControlSource_t.Protocol;
            }
        }

        public SpeedControlSource_t SpeedControlMode
        {
            get
            {
                // On versions before x200_2_10 the AUTODETECT coil is ignored and treated as
                // false.
                bool AUTODETECT_CONTROL_MODE = (Version >= DV.Common.Version_t.x200_2_10) ? (this[CoilBits.AUTODETECT_CONTROL_MODE]) : false;
                bool CONTROL_ANALOG_INPUT = this[CoilBits.CONTROL_ANALOG_INPUT];
                return SpeedControlSourceFromCoils(AUTODETECT_CONTROL_MODE, CONTROL_ANALOG_INPUT, Version);
            }

            set
            {
                // Each mode clears the other coil, so Protocol clears both.
                if (Version >= DV.Common.Version_t.x200_2_10)
                {
                    this[CoilBits.AUTODETECT_CONTROL_MODE] = (value == SpeedControlSource_t.Auto);
                    this[CoilBits.CONTROL_ANALOG_INPUT] = (value == SpeedControlSource_t.Analog);
                }
                else
                {
                    // Older versions have no Auto; setting Auto clears the analog coil, so it
                    // reads back as Protocol.
                    this[CoilBits.CONTROL_ANALOG_INPUT] = (value == SpeedControlSource_t.Analog);
                }
            }
        }


        public enum AnalogStartVoltage_t
        {
            _1V,
            _2V
        }

        public static string AnalogStartVoltageToString(AnalogStartVoltage_t r)
        {
            switch (r)
            {
                case AnalogStartVoltage_t._1V:
                    return "1V";
                case AnalogStartVoltage_t._2V:
                    return "2V";
                default:
                    throw new NotImplementedException();
            }
        }
        public AnalogStartVoltage_t AnalogStartVoltage
        {
            get
            {
                // Before x200_2_3 the value is fixed at 2V and the setter does nothing.
                if (Version >= DV.Common.Version_t.x200_2_3)
                {
                    if (this[CoilBits.START_VOLTAGE_1V])
                    {
                        return AnalogStartVoltage_t._1V;
                    }
                    else
                    {
                        return AnalogStartVoltage_t._2V;
                    }
                }
                else
                {
                    return AnalogStartVoltage_t._2V;
                }
            }

            set
            {
                if (Version >= DV.Common.Version_t.x200_2_3)
                {
                    this[CoilBits.START_VOLTAGE_1V] = (value == AnalogStartVoltage_t._1V);
                }
            }
        }

        public enum Protocol_t : byte
        {
            ModbusOJ,
            ModbusAlternative,
            BACnet,
        }

        public static string ProtocolToString(Protocol_t r)
        {
            switch (r)
            {
                case Protocol_t.ModbusOJ:
                    return "LANNERIO Default";
                case Protocol_t.ModbusAlternative:
                    return "Alternative Modbus";
                case Protocol_t.BACnet:
                    return "BACnet";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Without BACnet support only USE_ALTERNATE_COMMUNICATION_SETTINGS counts; with it, BACnet
        /// is reported only when both coils are set.
        /// </summary>
        public Protocol_t ActiveProtocol
        {
            get
            {
                if (!MCV.HasBACnet(Version))
                {
                    if (this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] == false)
                    {
                        return Protocol_t.ModbusOJ;
                    }
                    else
                    {
                        return Protocol_t.ModbusAlternative;
                    }
                }
                else
                {

                    if ((this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] == false) && (this[CoilBits.BACNET_ENABLE] == false))
                    {
                        return Protocol_t.ModbusOJ;
                    }
                    else if ((this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] == true) && (this[CoilBits.BACNET_ENABLE] == false))
                    {
                        return Protocol_t.ModbusAlternative;
                    }
                    else if ((this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] == false) && (this[CoilBits.BACNET_ENABLE] == true))
                    {
                        // BACNET_ENABLE alone, without the alternate-settings coil, still reads as
                        // the default Modbus protocol.
                        return Protocol_t.ModbusOJ;
                    }
                    else if ((this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] == true) && (this[CoilBits.BACNET_ENABLE] == true))
                    {
                        return Protocol_t.BACnet;
                    }
                    else
                    {
                        return Protocol_t.ModbusOJ;
                    }
                }
            }

            set
            {
                if (!MCV.HasBACnet(Version))
                {
                    // On a version without BACnet, any value other than ModbusOJ, including
                    // BACnet, sets the alternate coil and reads back as ModbusAlternative.
                    if (value == Protocol_t.ModbusOJ)
                    {
                        this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] = false;
                    }
                    else
                    {
                        this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] = true;
                    }
                }
                else
                {
                    switch (value)
                    {
                        case Protocol_t.ModbusOJ:
                            this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] = false;
                            this[CoilBits.BACNET_ENABLE] = false;
                            break;
                        case Protocol_t.ModbusAlternative:
                            this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] = true;
                            this[CoilBits.BACNET_ENABLE] = false;
                            break;
                        case Protocol_t.BACnet:
                            // BACnet needs both coils set, matching the getter's last case.
                            this[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS] = true;
                            this[CoilBits.BACNET_ENABLE] = true;
                            break;
                        default:
                            throw new NotImplementedException("Protocol: " + value.ToString() + " is not implemented");
                    }
                }
            }
        }

        /// <summary>
        /// Bit flags: ModbusOJ = 1, ModbusAlternative = 2, BACnet = 4, Auto_Detect = 8; a value
        /// with two or more bits set means autodetection across those protocols.
        /// </summary>
        [Flags]
        public enum ProtocolAutodetect_t : byte
        {
            None = 0,
            ModbusOJ = 1 << 0,
            ModbusAlternative = 1 << 1,
            BACnet = 1 << 2,
            Auto_Detect = 1 << 3,
        };

        /// <summary>
        /// Accepts only None or a single protocol flag; None maps to ModbusOJ, and any combination
        /// or Auto_Detect throws ArgumentException.
        /// </summary>
        public static Protocol_t ProtocolAutodetectFlagToProtocol(ProtocolAutodetect_t r)
        {
            switch (r)
            {
                case ProtocolAutodetect_t.None:
                case ProtocolAutodetect_t.ModbusOJ:
                    return Protocol_t.ModbusOJ;
                case ProtocolAutodetect_t.ModbusAlternative:
                    return Protocol_t.ModbusAlternative;
                case ProtocolAutodetect_t.BACnet:
                    return Protocol_t.BACnet;
                default:
                    throw new ArgumentException("Unknown protocol:" + r.ToString(), "r");
            }
        }

        public static ProtocolAutodetect_t ProtocolToProtocolAutodetectFlag(Protocol_t r)
        {
            switch (r)
            {
                case Protocol_t.ModbusOJ:
                    return ProtocolAutodetect_t.ModbusOJ;
                case Protocol_t.ModbusAlternative:
                    return ProtocolAutodetect_t.ModbusAlternative;
                case Protocol_t.BACnet:
                    return ProtocolAutodetect_t.BACnet;
                default:
                    throw new ArgumentException("Unknown protocol:" + r.ToString(), "r");
            }
        }

        /// <summary>
        /// Joins the display name of each set protocol flag with ", ", in the order Enum.GetValues
        /// yields them; for example, ModbusOJ | BACnet (5) gives "LANNERIO Default, BACnet". A
        /// value carrying Auto_Detect reaches the throwing default case of
        /// ProtocolAutodetectFlagToProtocol.
        /// </summary>
        public static string ProtocolAutodetectToString(ProtocolAutodetect_t r)
        {
            StringBuilder sb = new StringBuilder();
            bool foundOne = false;

            if (r == ProtocolAutodetect_t.None)
            {
                return "None";
            }

            List<ProtocolAutodetect_t> l = Enum.GetValues(typeof(ProtocolAutodetect_t)).Cast<ProtocolAutodetect_t>().ToList();
            // None is removed because HasFlag(None) is true for every value.
            l.Remove(ProtocolAutodetect_t.None);

            foreach (ProtocolAutodetect_t item in l)
            {
                if (r.HasFlag(item))
                {
                    if (foundOne == true)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(ProtocolToString(ProtocolAutodetectFlagToProtocol(item)));
                    foundOne = true;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every version gets both Modbus flags; BACnet is added only when MCV.HasBACnet is true.
        /// </summary>
        public static ProtocolAutodetect_t GetAvariableProtocolAutodetectModes(DV.Common.Version_t version)
        {
            ProtocolAutodetect_t mask = ProtocolAutodetect_t.ModbusOJ | ProtocolAutodetect_t.ModbusAlternative;
            if (MCV.HasBACnet(version))
            {
                mask |= ProtocolAutodetect_t.BACnet;
            }

            return mask;
        }

        /// <summary>
        /// Walks every raw flag value, masks it to the version's available protocols, and keeps
        /// single protocols plus multi-protocol sets that include ModbusOJ. With mask 3 the result
        /// is ModbusOJ, ModbusAlternative and ModbusOJ | ModbusAlternative. With mask 7 it also
        /// holds BACnet, ModbusOJ | BACnet and all three, while ModbusAlternative | BACnet (6) is
        /// dropped because it lacks ModbusOJ.
        /// </summary>
        public static ProtocolAutodetect_t[] GetListOfCombinationsOfProtocolAutodetectModes(DV.Common.Version_t version)
        {
            List<ProtocolAutodetect_t> l = new List<ProtocolAutodetect_t>();

            // build a list of all posible combinations of protocol autodetect modes for hardware version
            ProtocolAutodetect_t mask = GetAvariableProtocolAutodetectModes(version);

            byte rawMax = (byte)Enum.GetValues(typeof(ProtocolAutodetect_t)).Cast<ProtocolAutodetect_t>().Max();
            // With Auto_Detect (8) as the largest flag, the bound is 16, so i runs 1 to 15; the
            // product is cast to byte, so this holds only while the largest flag is below 1 << 7.
            rawMax = (byte)(rawMax * 2);

            for (ProtocolAutodetect_t i = ProtocolAutodetect_t.ModbusOJ; i < (ProtocolAutodetect_t)rawMax; ++i)
            {
                // The mask never contains Auto_Detect, so masking folds many raw values onto the
                // same few results and removes that bit.
                ProtocolAutodetect_t value = (i & mask);

                if (((!AutoDetectEnable(value)) && (value != ProtocolAutodetect_t.None)) ||
                    (AutoDetectEnable(value) && value.HasFlag(ProtocolAutodetect_t.ModbusOJ)))
                {
                    l.Add(value);
                }
            }

            // Distinct removes the repeats that masking produces.
            return l.Distinct().ToArray();
        }

        /// <summary>
        /// The getter yields either None or at least two flags, never a single protocol; ModbusOJ
        /// is always included when anything is on.
        /// </summary>
        public ProtocolAutodetect_t ProtocolAutodetect
        {
            get
            {
                // Without BACnet, the one AUTO_DETECT_COMMUNICATION coil switches between None and
                // both Modbus protocols.
                if (!MCV.HasBACnet(Version))
                {
                    if (this[CoilBits.AUTO_DETECT_COMMUNICATION] == false)
                    {
                        return ProtocolAutodetect_t.None;
                    }
                    else
                    {
                        return ProtocolAutodetect_t.ModbusOJ | ProtocolAutodetect_t.ModbusAlternative;
                    }
                }
                else
                {
                    if ((this[CoilBits.AUTO_DETECT_COMMUNICATION] == false) && (this[CoilBits.BACNET_AUTODETECT_ENABLE] == false))
                    {
                        return ProtocolAutodetect_t.None;
                    }
                    else if ((this[CoilBits.AUTO_DETECT_COMMUNICATION] == true) && (this[CoilBits.BACNET_AUTODETECT_ENABLE] == false))
                    {
                        return ProtocolAutodetect_t.ModbusOJ | ProtocolAutodetect_t.ModbusAlternative;
                    }
                    else if ((this[CoilBits.AUTO_DETECT_COMMUNICATION] == false) && (this[CoilBits.BACNET_AUTODETECT_ENABLE] == true))
                    {
                        // The BACnet autodetect coil alone means ModbusOJ plus BACnet.
                        return ProtocolAutodetect_t.ModbusOJ | ProtocolAutodetect_t.BACnet;
                    }
                    else if ((this[CoilBits.AUTO_DETECT_COMMUNICATION] == true) && (this[CoilBits.BACNET_AUTODETECT_ENABLE] == true))
                    {
                        return ProtocolAutodetect_t.ModbusOJ | ProtocolAutodetect_t.ModbusAlternative | ProtocolAutodetect_t.BACnet;
                    }
                    else
                    {
                        return ProtocolAutodetect_t.None;
                    }
                }
            }

            set
            {
                // Only the ModbusAlternative and BACnet flags drive the coils; ModbusOJ is implied
                // and never written. For example, ModbusAlternative | BACnet without ModbusOJ is
                // stored as both coils on and reads back as all three.
                if (!MCV.HasBACnet(Version))
                {
                    if (value.HasFlag(ProtocolAutodetect_t.ModbusAlternative))
                    {
                        this[CoilBits.AUTO_DETECT_COMMUNICATION] = true;
                    }
                    else
                    {
                        this[CoilBits.AUTO_DETECT_COMMUNICATION] = false;
                    }
                }
                else
                {
                    // On BACnet-capable versions each coil follows its flag, so a lone BACnet
                    // value sets only BACNET_AUTODETECT_ENABLE and reads back as ModbusOJ |
                    // BACnet.
                    if ((!value.HasFlag(ProtocolAutodetect_t.ModbusAlternative)) && (!value.HasFlag(ProtocolAutodetect_t.BACnet)))
                    {
                        this[CoilBits.AUTO_DETECT_COMMUNICATION] = false;
                        this[CoilBits.BACNET_AUTODETECT_ENABLE] = false;
                    }
                    else if ((value.HasFlag(ProtocolAutodetect_t.ModbusAlternative)) && (!value.HasFlag(ProtocolAutodetect_t.BACnet)))
                    {
                        this[CoilBits.AUTO_DETECT_COMMUNICATION] = true;
                        this[CoilBits.BACNET_AUTODETECT_ENABLE] = false;
                    }
                    else if ((!value.HasFlag(ProtocolAutodetect_t.ModbusAlternative)) && (value.HasFlag(ProtocolAutodetect_t.BACnet)))
                    {
                        this[CoilBits.AUTO_DETECT_COMMUNICATION] = false;
                        this[CoilBits.BACNET_AUTODETECT_ENABLE] = true;
                    }
                    else if ((value.HasFlag(ProtocolAutodetect_t.ModbusAlternative)) && (value.HasFlag(ProtocolAutodetect_t.BACnet)))
                    {
                        this[CoilBits.AUTO_DETECT_COMMUNICATION] = true;
                        this[CoilBits.BACNET_AUTODETECT_ENABLE] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Counts the set bits in the byte value and reports autodetection when more than one is
        /// set. For example, 5 has two bits and gives true, while 4 and 0 give false; Auto_Detect
        /// counts as a bit like the others.
        /// </summary>
        public static Boolean AutoDetectEnable(ProtocolAutodetect_t r)
        {
            int bc = 0;
            for (byte v = (byte)r; v != 0; v >>= 1)
            {
                if ((v & 1) != 0)
                {
                    ++bc;
                }
            }

            return bc > 1;
        }

        public void SetActiveProtocolAndAutodetection(ProtocolAutodetect_t p)
        {
            // Multiple flags only rewrite the autodetect coils, leaving the active-protocol coils
            // as they were.
            if (AutoDetectEnable(p))
            {
                this.ProtocolAutodetect = p;
            }
            else
            {
                // Autodetect is cleared before the single flag is mapped, so a lone Auto_Detect
                // value throws after the coils have already been cleared; None selects ModbusOJ.
                this.ProtocolAutodetect = ProtocolAutodetect_t.None;
                ActiveProtocol = ProtocolAutodetectFlagToProtocol(p);
            }
        }

        /// <summary>
        /// Returns the autodetect set when autodetection is on; otherwise it wraps ActiveProtocol
        /// as one flag. A value written by SetActiveProtocolAndAutodetection reads back this way;
        /// for example, BACnet written on a BACnet version sets both protocol coils and returns
        /// BACnet.
        /// </summary>
        public ProtocolAutodetect_t GetActiveProtocolAndAutodetection()
        {
            if (AutoDetectEnable(ProtocolAutodetect))
            {
                return ProtocolAutodetect;
            }
            else
            {
                // Because the ProtocolAutodetect getter yields None or multiple flags, this branch
                // runs only when autodetection is fully off.
                return ProtocolToProtocolAutodetectFlag(ActiveProtocol);
            }
        }


    } // Coils_t
} // namespace
