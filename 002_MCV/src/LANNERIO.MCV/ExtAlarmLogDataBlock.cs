using LANNERIO.CRC;
using LANNERIO.DataTypes;
using LANNERIO.ModBus;
using System;
using System.IO;
using System.Linq;

namespace LANNERIO.MCV
{
    /// <summary>
    /// Error type
    /// </summary>
    /// <remarks><b>Range</b>: 0 to 105</remarks>
    public struct LogAlarmType_t
    {
        /// <summary>
        /// Alarm identifier byte
        /// </summary>
        public byte data;

        /// <summary>
        /// Error ID to human readable string representation
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string AlarmMessageString;

            // Codes 0 to 15 and 101 to 105 have fixed texts; any other byte value falls to the
            // default branch, which appends the number. Most texts are space-padded to one width
            // so the ToString and ToCSV columns line up. That padding is part of the returned
            // string, so trimming it changes the CSV output.
            switch (data)
            {
                case 0:
                    AlarmMessageString = "Hardware shut down (short circuit / overcurrent)   ";
                    break;
                case 1:
                    AlarmMessageString = "if 1phase U dcbus < 205V, if 3 phase U dcbus < 360V";
                    break;
                case 2:
                    AlarmMessageString = "On 1phase U dcbus > 450V; on 3 phase U dcbus > 800V";
                    break;
                case 3:
                    AlarmMessageString = "Earth fault (TBD)                                  ";
                    break;
                case 4:
                    AlarmMessageString = "Internal HW fault                                  ";
                    break;
                case 5:
                    AlarmMessageString = "Rotor blocked                                      ";
                    break;
                case 6:
                    AlarmMessageString = "Rotor running in wrong direction                   ";
                    break;
                case 7:
                    AlarmMessageString = "Input phase missing\t\t\t\t\t            ";
                    break;
                case 8:
                    AlarmMessageString = "Motor phase error                                  ";
                    break;
                case 9:
                    AlarmMessageString = "Brake chopper warning                              ";
                    break;
                case 10:
                    AlarmMessageString = "Internal temperature > 95°C                        ";
                    break;
                case 11:
                    AlarmMessageString = "Controller not able to run at requested speed      ";
                    break;
                case 12:
                    AlarmMessageString = "U ripple > 50Vpp                                   ";
                    break;
                case 13:
                    AlarmMessageString = "17V under voltage fault                            ";
                    break;
                case 14:
                    AlarmMessageString = "SRQ from GOC (DV-ULH only)                         ";
                    break;
                case 15:
                    AlarmMessageString = "STO triggered\t\t\t                             ";
                    break;
                case 101:
                    AlarmMessageString = "AOC external modbus communication error            ";
                    break;
                case 102:
                    AlarmMessageString = "24V overload                                       ";
                    break;
                case 103:
                    AlarmMessageString = "Motor overheat                                     ";
                    break;
                case 104:
                    AlarmMessageString = "Windmilling error                                  ";
                    break;
                case 105:
                    AlarmMessageString = "Not allowed attempt to store data in EEPROM        ";
                    break;
                default:
                    AlarmMessageString = "Unknown error type :                            " + data.ToString();
                    break;
            }

            return AlarmMessageString;
        }
    }

    /// <summary>
    /// Extended alarm log data block
    /// </summary>
    public struct ExtAlarmLogDataBlock
    {
        /// <summary>
        /// Time of this log entry
        /// </summary>
        public OJTimeStamp timeStamp;

        /// <summary>
        /// Error ID raw data-type
        /// </summary>
        private LogAlarmType_t _alarmID;


        /// <summary>
        /// Error ID
        /// </summary>
        public LogAlarmType_t alarmID;

        /// <summary>
        /// mocState
        /// </summary>
        public byte mocState;

        /// <summary>
        /// Igbt temperature
        /// </summary>
        public short igbtTemp;

        /// <summary>
        /// Motor speed
        /// </summary>
        public short rpm;

        /// <summary>
        /// Phase A currents
        /// </summary>
        public short[] phaseA;

        /// <summary>
        /// Phase B currents
        /// </summary>
        public short[] phaseB;

        /// <summary>
        /// Phase C currents
        /// </summary>
        public short[] phaseC;

        /// <summary>
        /// DC-Link currents
        /// </summary>
        public short[] dCLinkI;

        /// <summary>
        /// DC-Link voltages
        /// </summary>
        public short[] dCLinkU;

        /// <summary>
        /// Phase-to-neutral voltages U1
        /// </summary>
        public short[] phaseL1;

        /// <summary>
        /// Phase-to-neutral voltages U2
        /// </summary>
        public short[] phaseL2;

        /// <summary>
        /// Phase-to-neutral voltages U3
        /// </summary>
        public short[] phaseL3;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="blockData"></param>
        public ExtAlarmLogDataBlock(byte[] blockData)
        {
            if (blockData is null)
            {
                throw new ArgumentNullException();
            }

            // Block layout: bytes 0-3 timestamp, 4 alarm ID, 5 MOC state, 6-7 IGBT temperature,
            // 8-9 RPM, 10-13 not decoded, 14-413 eight arrays of 25 shorts, 414-415 CRC, which
            // makes 416 bytes.
            if (blockData.Length > 416)
            {
                throw new ArgumentException("The data should not be longer than " + 416.ToString() + " bytes");
            }

            // Verify the data integrity through CRC
            if (Modbus.CalculateCrc<ushort>(blockData) != 0)
            {
                // Running the Modbus CRC over the data together with its own trailing two CRC
                // bytes gives zero for an intact block, so any non-zero result means the bytes
                // were altered.
                throw new ArgumentException("Error while checking data integrity (CRC) of the log");
            }

            /* Decode timestamp */
            bool isRelative = false;
            // If the first bit is 1, then the time is considered as relative time only and not altered to some offset
            if ((blockData[0] & 0x80) == 0x80)
            {
                // Bit 7 is cleared in the caller's array, not a copy. This must stay after the CRC
                // check, or the check would run on altered bytes. A second construction from the
                // same array would see the flag already cleared and decode an absolute time.
                isRelative = true;
                // Reset the relative time flag bit
                blockData[0] = (byte)(blockData[0] & 0x7f);
            }

            /* Decode timestamp */
            this.timeStamp = new OJTimeStamp(ByteArrayHelpers.GetUIntArrayFromByte(blockData, 0, 1)[0], isRelative);



            /* Decode alarmID */
            _alarmID.data = blockData[4];
            // The alarm byte passes through the private _alarmID field. LogAlarmType_t is a
            // struct, so alarmID receives its own copy.
            this.alarmID = _alarmID;

            /* Decode mocState */
            this.mocState = blockData[5];

            /* Decode igbtTemp */
            igbtTemp = ByteArrayHelpers.GetShortFromByte(blockData, 6, true);

            /* Decode RPM */
            try
            {
                // Get RPM as short
                rpm = System.Math.Abs(ByteArrayHelpers.GetShortFromByte(blockData, 8, true));
            }
            catch (OverflowException)
            {
                // Max value  RPM   = -32768
                // Min value  RPM   = 32767

                // If short is not enough read as integer and cast to short
                short.TryParse((System.Math.Abs((int)ByteArrayHelpers.GetShortFromByte(blockData, 8, true)) - 1).ToString(), out rpm);
            }

            /* Decode current values from log */
            this.phaseA = ByteArrayHelpers.GetShortArrayFromByte(blockData, 14, 25);
            // Each array starts 50 bytes after the previous one, because it holds 25 samples of 2
            // bytes. For example, phaseA starts at 14 and ends at 63, so phaseB starts at 64.
            this.phaseB = ByteArrayHelpers.GetShortArrayFromByte(blockData, 64, 25);
            this.phaseC = ByteArrayHelpers.GetShortArrayFromByte(blockData, 114, 25);
            this.dCLinkI = ByteArrayHelpers.GetShortArrayFromByte(blockData, 164, 25);
            this.dCLinkU = ByteArrayHelpers.GetShortArrayFromByte(blockData, 214, 25);

            /* Decode PhaseToNeutral voltages */
            this.phaseL1 = ByteArrayHelpers.GetShortArrayFromByte(blockData, 264, 25);
            this.phaseL2 = ByteArrayHelpers.GetShortArrayFromByte(blockData, 314, 25);
            // phaseL3 spans bytes 364 to 413, which leaves bytes 414 and 415 for the CRC at the
            // end of the 416-byte block.
            this.phaseL3 = ByteArrayHelpers.GetShortArrayFromByte(blockData, 364, 25);
        }

        /// <summary>
        /// Convert ExtAlarmLogDataBlock to string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string str = "";
            str += "Time: " + timeStamp.humanTime.ToString() + "\n";
            str += "AlarmId: " + alarmID.ToString() + "\n";
            str += "MOC state: " + mocState.ToString() + "\n";
            str += "Igbt temp: " + igbtTemp.ToString() + "\n";
            // rpm always holds a magnitude from 0 to 32767. The constructor takes the absolute
            // value and maps -32768, whose absolute value does not fit a short, to 32767.
            str += "rpm: " + rpm.ToString() + "\n";

            str += "\nphase A:\n";
            // Only the phaseA samples are listed; the other seven arrays are written only by
            // SaveBinaryFile. A default-constructed block has null arrays, so this loop throws for
            // it.
            foreach (short item in this.phaseA)
            {
                str += " " + item.ToString() + "\n";
            }
            // This must run after every append so that each "\n" becomes the platform line ending.
            // Tabs inside the alarm texts are left as they are.
            str = str.Replace("\n", Environment.NewLine);

            return str;
        }

        /// <summary>
        /// Convert ExtAlarmLogDataBlock to CSV string
        /// Determines how the log will be represented in a CSV file.
        /// </summary>
        /// <returns></returns>
        public string ToCSV()
        {
            // Columns: time, padded alarm text, MOC state, IGBT temperature, rpm, then the 25
            // phaseA samples, all separated by ';'.
            string str = "";
            str += timeStamp.humanTime.ToString();
            str += ";" + alarmID.ToString();
            str += ";" + mocState.ToString();
            str += ";" + igbtTemp.ToString();
            str += ";" + rpm.ToString();
            foreach (short item in this.phaseA)
            {
                str += ";" + item.ToString();
            }
            return str;
        }

        /// <summary>
        ///  Save extended alarm log data block in binary format
        /// </summary>
        /// <param name="fileName"></param>
        public void SaveBinaryFile(string fileName)
        {
            // FileMode.Create replaces an existing file of the same name.
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                // BinaryWriter writes little-endian values. This layout is not the input block:
                // bytes 10-13 and the CRC are dropped. The first field's size follows the declared
                // type of timeStamp.timestamp.
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(timeStamp.timestamp);
                    writer.Write(alarmID.data);
                    writer.Write(mocState);
                    writer.Write(igbtTemp);
                    writer.Write(rpm);

                    // Arrays are written in the same order the constructor decodes them. Readers
                    // of this file depend on that order.
                    foreach (var item in phaseA)
                    {
                        writer.Write(item);
                    }
                    foreach (var item in phaseB)
                    {
                        writer.Write(item);
                    }
                    foreach (var item in phaseC)
                    {
                        writer.Write(item);
                    }
                    foreach (var item in dCLinkI)
                    {
                        writer.Write(item);
                    }
                    foreach (var item in dCLinkU)
                    {
                        writer.Write(item);
                    }
                    foreach (var item in phaseL1)
                    {
                        writer.Write(item);
                    }
                    foreach (var item in phaseL2)
                    {
                        writer.Write(item);
                    }
                    foreach (var item in phaseL3)
                    {
                        writer.Write(item);
                    }
                }
            }
        }
    }
}
