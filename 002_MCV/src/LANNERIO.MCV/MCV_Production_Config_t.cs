using LANNERIO.DV.Common;
using System;
using System.IO;
using System.Xml.Serialization;

namespace LANNERIO.MCV
{
    /// <summary>
    /// MCV Production Tool configuration
    /// </summary>
    [Serializable]
    public struct MCV_Production_Config_t
    {
        /// <summary>
        /// Controller configuration file
        /// </summary>
        public string ControllerConfigFile;

        /// <summary>
        /// Write controller configuration
        /// </summary>
        public bool ControllerConfigWrite;

        /// <summary>
        /// Motor configuration file
        /// </summary>
        public string[] MotorConfigFiles;

        /// <summary>
        /// Write all motor configurations
        /// </summary>
        public bool MotorConfigWrite;

        /// <summary>
        /// Fan configuration file
        /// </summary>
        public string[] FanConfigFiles;

        /// <summary>
        /// Write fan configuration
        /// </summary>
        public bool FanConfigWrite;

        /// <summary>
        /// Grid configuration file
        /// </summary>
        public string GridConfigFile;

        /// <summary>
        /// Write grid configuration
        /// </summary>
        public bool GridConfigWrite;

        /// <summary>
        /// User configuration file
        /// </summary>
        public string UserConfigFile;

        /// <summary>
        /// Write user configuration
        /// </summary>
        public bool UserConfigWrite;

        /// <summary>
        /// AOC ROM programm file
        /// </summary>
        public string AOC_ProgrammFile;

        /// <summary>
        /// Program AOC
        /// </summary>
        public bool AOC_ProgrammWrite;

        /// <summary>
        /// MOC ROM programm file
        /// </summary>
        public string MOC_ProgrammFile;

        /// <summary>
        /// Program MOC
        /// </summary>
        public bool MOC_ProgrammWrite;

        /// <summary>
        /// GOC ROM programm file
        /// </summary>
        public string GOC_ProgrammFile;

        /// <summary>
        /// Program GOC
        /// </summary>
        public bool GOC_ProgrammWrite;

        /// <summary>
        /// MCV Log file
        /// </summary>
        public string MCV_LogFile;

        /// <summary>
        /// MCV motor variant
        /// </summary>
        public ushort MotorVariant;

        /// <summary>
        /// Set default motor variant after programming.
        /// </summary>
        public bool SetDefaultMotorVariant;

        /// <summary>
        /// MCV fan variant
        /// </summary>
        public ushort FanVariant;

        /// <summary>
        /// Set default fan variant after programming.
        /// </summary>
        public bool SetDefaultFanVariant;

        /// <summary>
        /// Change Modbus ID after programming
        /// </summary>
        public bool ChangeModbusIdAfterProgramming;

        /// <summary>
        /// New MODBus ID
        /// </summary>
        public byte ModbusIdAfterProgramming;

        /// <summary>
        /// Validate controller variant.
        /// </summary>
        public bool ValidateControllerVariant;

        /// <summary>
        /// Controller variant
        /// </summary>
        /// <remarks>
        /// Format of string.
        /// IS-S-SR-CR-PR-FR
        /// 6S-6-69-01-06-01
        /// </remarks>
        public string ControllerVariant;

        /// <summary>
        /// Validate motor variant code before programming.
        /// Check that motor config done for the right series.
        /// (IS-S prefixed controller config vs motor config CapabilityBits).
        /// </summary>
        public bool ValidateMotorVariant;

        /// <summary>
        /// Validate fan variant code before programming.
        /// Check that fan config done for the right series.
        /// (IS-S prefixed controller config vs Fan config CapabilityBits).
        /// </summary>
        public bool ValidateFanVariant;

        /// <summary>
        /// Grid variant
        /// </summary>
        /// <remarks>
        /// Format 2-byte number
        /// </remarks>
        public string GridVariant;

        /// <summary>
        /// Validate grid variant code before programming a wrong grid AC config
        /// </summary>
        public bool ValidateGridVariant;

        /// <summary>
        /// Delete all configurations of all motors
        /// </summary>
        public bool DeleteAllMotorConfig;

        /// <summary>
        /// Delete all configurations of all fans
        /// </summary>
        public bool DeleteAllFanConfig;

        /// <summary>
        /// Default parameters
        /// </summary>
        public static MCV_Production_Config_t GetDefault()
        {
            // Constructing the struct zeroes every field, so any field not assigned below keeps
            // null, false or 0. GridVariant and ValidateGridVariant are two such fields.
            MCV_Production_Config_t RetValue = new MCV_Production_Config_t();

            // Every write, program, set-default, validate and delete flag defaults to false, so a
            // default configuration only names files and each action has to be switched on
            // explicitly.
            RetValue.ControllerConfigFile = "EC_Controller_Config.ccf";
            RetValue.ControllerConfigWrite = false;
            // Motor and fan files are arrays. The default lists a single file for each, and
            // XmlSerializer writes each array entry as its own element.
            RetValue.MotorConfigFiles = new string[] { "EC_Motor_Config.mcf" };
            RetValue.MotorConfigWrite = false;
            RetValue.FanConfigFiles = new string[] { "EC_Fan_Config.fcf" };
            RetValue.FanConfigWrite = false;
            RetValue.UserConfigFile = "MCV_User_Config.udf";
            RetValue.UserConfigWrite = false;
            RetValue.GridConfigFile = "EC_Grid_Config.gcf";
            RetValue.GridConfigWrite = false;

            // These ROM file entries are bare file names with no directory part.
            RetValue.AOC_ProgrammFile = "1014A_MCV_AOC_015.s";
            RetValue.AOC_ProgrammWrite = false;
            RetValue.MOC_ProgrammFile = "1014B_MOC_033.s";
            RetValue.MOC_ProgrammWrite = false;
            RetValue.GOC_ProgrammFile = "1042G_GOC_043.s";
            RetValue.GOC_ProgrammWrite = false;

            RetValue.MCV_LogFile = "Drive_Log.clf";

            RetValue.MotorVariant = 0;
            RetValue.SetDefaultMotorVariant = false;
            RetValue.ValidateMotorVariant = false;
            RetValue.FanVariant = 0;
            RetValue.SetDefaultFanVariant = false;
            RetValue.ValidateFanVariant = false;
            // ID 0 goes with a false ChangeModbusIdAfterProgramming. Enabling the change without
            // also setting an ID leaves it at 0.
            RetValue.ModbusIdAfterProgramming = 0;
            RetValue.ChangeModbusIdAfterProgramming = false;
            RetValue.ValidateControllerVariant = false;

            RetValue.DeleteAllMotorConfig = false;
            RetValue.DeleteAllFanConfig = false;

            // ControllerVariant is filled from the file-name text of the Invalid enum member
            // rather than being left null.
            ControllerConfigVariant controllerConfigVariant = ControllerConfigVariant.Invalid;
            RetValue.ControllerVariant = controllerConfigVariant.ToStringFilename();

            return RetValue;
        }

        /// <summary>
        /// Load configuration for MCV Production tool
        /// </summary>
        public static MCV_Production_Config_t LoadConfig(string filename)
        {
            MCV_Production_Config_t tConfig;

            // StreamReader throws if the file is missing, and malformed XML makes Deserialize
            // throw InvalidOperationException; neither is caught here. Elements absent from the
            // file come back as null, false or 0, not as GetDefault values, because the serializer
            // starts from a zeroed struct.
            using (StreamReader reader = new StreamReader(filename))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MCV_Production_Config_t));

                tConfig = (MCV_Production_Config_t)serializer.Deserialize(reader);
            }

            return tConfig;
        }

        /// <summary>
        /// Save Configuration for MCV production tool
        /// </summary>
        public static void SaveConfig(string filename, MCV_Production_Config_t config)
        {
            // StreamWriter creates the file or overwrites an existing one; it never appends.
            using (StreamWriter writer = new StreamWriter(filename))
            {
                // For a struct, GetType is always MCV_Production_Config_t, the same type
                // LoadConfig reads back. XmlSerializer writes only public fields; the Serializable
                // attribute plays no part here.
                XmlSerializer serializer = new XmlSerializer(config.GetType());
                serializer.Serialize(writer, config);
            }
        }
    }
}
