using System;
using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;
using log4net.Core;

namespace LANNERIO.MCV
{
    /// <summary>
    /// MCV Download Tool configuration
    /// </summary>
    [Serializable]
    public struct MCV_Tool_Config_t
    {
        /// <summary>
        /// MODBus host
        /// </summary>
        public PortSetting_t Port;

        /// <summary>
        /// File path/name for logging
        /// </summary>
        public string LoggingFile;

        /// <summary>
        /// Log to file enabled
        /// </summary>
        public bool LoggingEnable;

        /// <summary>
        /// Logging level
        /// </summary>
        public LoggingLevel LoggingLevel;

        /// <summary>
        /// Default parameters
        /// </summary>
        public static MCV_Tool_Config_t GetDefault()
        {
            MCV_Tool_Config_t RetValue;

            // Objects must be initialized before using functions that use anything of this scheme
            RetValue = new MCV_Tool_Config_t();
            RetValue.Port = new PortSetting_t();
            
            RetValue.Port.ComPort = "COM1";
            RetValue.Port.BaudRate = 38400;
            RetValue.Port.parity = Parity.None;
            RetValue.Port.stopBits = StopBits.One;
            RetValue.Port.ModBusID = 54;

            RetValue.LoggingFile = "MCV_Download.log";
            RetValue.LoggingEnable = true;
            // GetLogLevel turns this default into log4net Level.Warn.
            RetValue.LoggingLevel = LoggingLevel.Warning;

            return RetValue;
        }

        /// <summary>
        /// Log level for logging to file option
        /// </summary>
        public static Level GetLogLevel(LoggingLevel LoggingLevel)
        {
            // Maps the tool's own enum onto log4net levels, with Warning becoming Level.Warn. Any
            // value outside these four cases, such as an integer cast to LoggingLevel, throws.
            switch (LoggingLevel)
            {
                case LoggingLevel.Debug:
                    return Level.Debug;
                case LoggingLevel.Info:
                    return Level.Info;
                case LoggingLevel.Warning:
                    return Level.Warn;
                case LoggingLevel.Error:
                    return Level.Error;
                default:
                    throw new Exception("Invalid value for LoggingLevel");
            }
        }

        /// <summary>
        /// Load configuration for MCV Download tool
        /// </summary>
        public static MCV_Tool_Config_t LoadConfig(string filename)
        {
            MCV_Tool_Config_t tConfig;

            // A missing file or malformed XML throws out of this method. Elements absent from the
            // file load as zero values, not as the GetDefault settings.
            using (StreamReader reader = new StreamReader(filename))
            {
                var serializer = new XmlSerializer(typeof(MCV_Tool_Config_t));

                tConfig = (MCV_Tool_Config_t)serializer.Deserialize(reader);
            }

            return tConfig;
        }

        /// <summary>
        /// Save Configuration for MCV download tool
        /// </summary>
        public static void SaveConfig(string filename, MCV_Tool_Config_t config)
        {
            // Overwrites any existing file instead of appending to it.
            using (StreamWriter writer = new StreamWriter(filename))
            {
                var serializer = new XmlSerializer(config.GetType());
                serializer.Serialize(writer, config);
            }
        }
    }
}
