/*
 * Drives one device over a serial Modbus link, shared through the lazily created modbusPort field,
 * for reading logs, writing configuration blocks, setting variants, scanning for devices and
 * flashing firmware. Most operations come in pairs: a bare method that assumes the port is already
 * open and ready, and an _OpenClose wrapper that opens the port, optionally runs Preamble and
 * GetMCV_Version, runs the bare method through SerialPortRun and closes again. SerialPortRun turns
 * timeout, Modbus, package and unsupported-response exceptions into error status events and a
 * false result, and rethrows anything else. CompatibleVersion, set by GetMCV_Version, decides how
 * many coils and registers block reads cover and which version-gated registers are touched.
 * Progress and errors go to log4net and to the StatusUpdate event, and cancellation comes from
 * Dispose or the BackgroundWorker.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using LANNERIO.DV.Common;
using LANNERIO.ModBus;

namespace LANNERIO.MCV
{
    /// <summary>
    /// Holds at most one ModBusPort at a time in modbusPort, built from config.Port on the first
    /// SerialPortOpen and reused afterwards; each _OpenClose call closes it again but keeps the
    /// instance, so settings changed on it persist until a method such as ProgramAPP_OpenClose
    /// copies them back from config.Port.
    /// </summary>
    public class MCV : IDisposable
    {
        /// <summary>
        /// Payload of StatusUpdate: Text is the message, Prc a percentage (the count overload of
        /// OnStatusUpdate yields 0..100 for counts within max), and Error marks messages that were
        /// also written with log.Error.
        /// </summary>
        public class StatusUpdateEventArgs : EventArgs
        {
            public string Text { get; private set; }
            public int Prc { get; private set; }
            public bool Error { get; private set; }
            public StatusUpdateEventArgs() : this("", 0, false) { }
            public StatusUpdateEventArgs(string s, int prc, bool error)
            {
                Text = s;
                Prc = prc;
                Error = error;
            }
        }
        /// <summary>
        /// Raised synchronously on the calling thread, which is the worker thread when a
        /// BackgroundWorker drives this class, so UI subscribers must marshal to their own thread.
        /// </summary>
        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;
        private void OnStatusUpdate(string s, int prc = 0, bool error = false)
        {
            // The handler list is copied to a local first so that a subscriber removed between the
            // null check and the call cannot make the invocation hit null.
            var save = StatusUpdate;
            if (!error)
                log.Info(s);
            else
                log.Error(s);
            if (save != null)
                save(this, new StatusUpdateEventArgs(s, prc, error));
        }
        private void OnStatusUpdate(string s, int count, int max, bool error)
        {
            if (max == 0)
            {
                max = 1;
            }
            OnStatusUpdate(s, count * 100 / max, error);
        }
        /// <summary>
        /// One static logger named after the declaring type, shared by all instances; every status
        /// message also passes through it.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Null until the first successful construction in SerialPortOpen, and reset to null only
        /// when ModBusFindDevice_OpenClose meets an unexpected exception; the bare (non-_OpenClose)
        /// methods dereference it without a check, so they need an open port.
        /// </summary>
        private volatile ModBusPort modbusPort;
        /// <summary>
        /// Optional; when set, its CancellationPending is folded into the private
        /// CancellationPending property that every polling loop checks.
        /// </summary>
        private volatile BackgroundWorker worker;
        private MCV_Tool_Config_t config;
        /// <summary>
        /// Set by Dispose so loops stop even when no BackgroundWorker was supplied; nothing in this
        /// class sets it back to false.
        /// </summary>
        private volatile bool _CancellationPending;
        private bool CancellationPending
        {
            // True when either Dispose asked to stop or the worker has a pending cancellation; the
            // setter only touches the local flag, never the worker.
            get { return _CancellationPending | (worker != null && worker.CancellationPending); }
            set { _CancellationPending = value; }
        }

        /// <summary>
        /// Seconds ProgramHMI_OpenClose keeps trying to reach the HMI bootloader before giving up.
        /// </summary>
        private int HMI_Connect_Timeout = 10;
        /// <summary>
        /// Seconds to wait after MOC programming, used by ProgramAPP_OpenClose and again by
        /// RunProductionConfigFile before AOC programming; multiplied by 1000 where it feeds
        /// Thread.Sleep.
        /// </summary>
        private int MOC_WaitAfterProgramming = 5;
        /// <summary>
        /// Same role as MOC_WaitAfterProgramming, applied after GOC programming.
        /// </summary>
        private int GOC_WaitAfterProgramming = 5;
        private readonly CheckMethod[] checkmethod = new CheckMethod[] { CheckMethod.ReadFirstCoil, CheckMethod.ReadFirstStat, CheckMethod.ReadFirstHolding, CheckMethod.ReadFirstInput };
        /// <summary>
        /// Values written to HoldingRegister.Password by SetPassword to unlock a command group; the
        /// members after BOOTLOADER have no explicit value, so C# numbers them one above the
        /// previous member, CONTROLLER_CONFIG being BOOTLOADER + 1 and so on up to GRID_CONFIG.
        /// </summary>
        private enum PASSWORDS : ushort
        {
            NONE = 0,
            TIME_SET = 0x1010,
            BOOTLOADER_VARIANT_J = 0xB00A,
            BOOTLOADER_VARIANT_I = 0xB00B,
            BOOTLOADER_VARIANT_F = 0xB00C,
            BOOTLOADER = 0xB00D,
            CONTROLLER_CONFIG,
            USER_CONFIG,
            LOG_DATA,
            CONFIG_LOG,
            MOTOR_CONFIG,
            FAN_CONFIG,
            GRID_CONFIG
        }
        public static readonly int MaxMotorConfigCount = 40;
        public static readonly int MaxFanConfigCount = 36;
        /// <summary>
        /// Only stores the settings and the worker; no port is opened here. WriteConfigTimeOut
        /// starts at 1500 ms, the lowest read timeout used while config blocks are written or
        /// variant lists read.
        /// </summary>
        public MCV(MCV_Tool_Config_t config, BackgroundWorker worker)
        {
            this.config = config;
            this.worker = worker;
            WriteConfigTimeOut = 1500;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true, sets the cancellation flag first so running loops such as Preamble,
        /// ProgramAPP or device searches stop at their next check, then closes the port after
        /// clearing the password; with false nothing happens.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CancellationPending = true;
                SerialPortClose();
            }
        }

        #region/////////////// ICONNECTION-IF ///////////////////
        /// <summary>
        /// Needs an open, prepared port and a CompatibleVersion already read (GetLog_OpenClose uses
        /// the GetVersion mode for this); the log block is fetched with one LOG_READ command and
        /// the power and over-voltage values are added only for versions that have them, older
        /// drives keep 0.
        /// </summary>
        public LogData GetLog()
        {
            OnStatusUpdate("Reading log...");

            byte[] logData = new byte[0];
            ushort[] power;
            float totalPowerConsumption = 0;
            ushort overVoltageCount = 0;

            SetPassword(PASSWORDS.LOG_DATA);
            logData = modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.LOG_READ);
            if (CompatibleVersion >= (Version_t)207)
            {
                // Total consumption spans three consecutive input registers that
                // InputRegister_t.GetTotalPowerConsumtion combines into one float; only versions
                // 207 and later have them.
                power = this.ReadInputRegister(InputRegister.TOTAL_POWER_CONSUMPTION_Wh, 3);
                totalPowerConsumption = InputRegister_t.GetTotalPowerConsumtion(power[0], power[1], power[2]);
            }
            if (CompatibleVersion >= (Version_t)208)
            {
                overVoltageCount = ReadInputRegister(InputRegister.OVER_VOLTAGE_COUNT);
            }
            return new LogData(logData, totalPowerConsumption, overVoltageCount, CompatibleVersion);
        }

        public LogDataEvent GetEventLog()
        {
            OnStatusUpdate("Reading event log...");

            byte[] logData = new byte[0];

            SetPassword(PASSWORDS.CONFIG_LOG);
            logData = modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.LOG_READ_EVENT);
            return new LogDataEvent(logData);
        }

        public LogDataVibration GetVibrationLog()
        {
            OnStatusUpdate("Reading vibration log...");

            byte[] logData = new byte[0];

            SetPassword(PASSWORDS.CONFIG_LOG);
            logData = modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.LOG_READ_VIBRATION);
            return new LogDataVibration(logData);
        }

        /// <summary>
        /// Fetches the extended alarm log block by block: request 0 first, then for j = 1..17
        /// request j and j + 0x40, so 35 requests in the order 0, 1, 0x41, 2, 0x42, ..., 17, 0x51;
        /// the first byte of every response is dropped and the rest appended in that order.
        /// </summary>
        public byte[] GetExtAlarmLog()
        {
            OnStatusUpdate("Reading extended alarm log...");

            byte command = 0;

            // writeThrough skips the read-back comparison, so the LOG_DATA password is written
            // again before every single request instead of only when the register differs.
            SetPassword(PASSWORDS.LOG_DATA, true);
            var response = modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.LOG_READ_EXT_ALARM, command);
            // Skip(1) removes the leading byte of the response; an empty response simply
            // contributes nothing.
            var data = response.Skip(1).ToArray();
            for (int j = 1; j < 18; j++)
            {
                SetPassword(PASSWORDS.LOG_DATA, true);
                command = (byte)j;
                response = modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.LOG_READ_EXT_ALARM, command);
                data = Combine(data, response.Skip(1).ToArray());

                SetPassword(PASSWORDS.LOG_DATA, true);
                command = (byte)(j + 0x40);
                response = modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.LOG_READ_EXT_ALARM, command);
                data = Combine(data, response.Skip(1).ToArray());

                // Progress after each pair of requests, for example j = 9 gives 900 / 18 = 50
                // percent; it never reaches 100 inside the loop.
                OnStatusUpdate("Reading extended alarm log...", j * 100 / 18);
            }
            return data;
        }

        /// <summary>
        /// Opens the port, runs Preamble and version detection, calls GetLog and closes; on failure
        /// LogData holds the placeholder that SerialPortOpenRunClose creates before connecting, not
        /// device data.
        /// </summary>
        public bool GetLog_OpenClose(out LogData LogData)
        {
            OnStatusUpdate("Read log");

            var ret = SerialPortOpenRunClose(GetLog, out LogData, ConnectMode.OpenPortPreableGetVersion);
            if (ret)
            {
                OnStatusUpdate("Log retrieval success: true");
            }
            return ret;
        }

        public bool GetEventLog_OpenClose(out LogDataEvent logDataEvent)
        {
            OnStatusUpdate("Read event log");

            return SerialPortOpenRunClose(GetEventLog, out logDataEvent, ConnectMode.OpenPortPreableGetVersion);
        }

        public bool GetVibrationLog_OpenClose(out LogDataVibration logDataVibration)
        {
            OnStatusUpdate("Read vibration log");

            var ret = SerialPortOpenRunClose(GetVibrationLog, out logDataVibration, ConnectMode.OpenPortPreableGetVersion);
            if (ret)
            {
                OnStatusUpdate("Event and vibration log retrieval success: true");
            }
            return ret;
        }

        public bool GetExtAlarmLog_OpenClose(out LogDataExtAlarm logDataExtAlarm)
        {
            OnStatusUpdate("Read extended alarm log");

            byte[] extAlarmLog;
            var ret = SerialPortOpenRunClose(GetExtAlarmLog, out extAlarmLog, ConnectMode.OpenPortPreableGetVersion);
            // Built even when the read failed, in which case extAlarmLog is the zero-length array
            // placeholder from SerialPortOpenRunClose.
            logDataExtAlarm = new LogDataExtAlarm(extAlarmLog);
            if (ret)
            {
                OnStatusUpdate("Extended Alarm retrieval success: true");
            }
            return ret;
        }

        /// <summary>
        /// Password before the status message and the command; the bare clear methods expect an
        /// open port with Preamble already done.
        /// </summary>
        public void ClearLog()
        {
            SetPassword(PASSWORDS.LOG_DATA);

            OnStatusUpdate("Clear log", 25);

            modbusPort.OJWriteCommand(OJ_SUB_cmd.LOG_CLEAR);
        }

        /// <summary>
        /// Both clear commands run under one CONFIG_LOG password, event log first, then vibration
        /// log.
        /// </summary>
        public void ClearEventAndVibrLog()
        {
            OnStatusUpdate("Clear log", 25);

            SetPassword(PASSWORDS.CONFIG_LOG);
            modbusPort.OJWriteCommand(OJ_SUB_cmd.LOG_EVENT_CLEAR);
            modbusPort.OJWriteCommand(OJ_SUB_cmd.LOG_VIBRATION_CLEAR);
        }

        public void ClearExtAlarmLog()
        {
            OnStatusUpdate("Clear log", 25);

            SetPassword(PASSWORDS.LOG_DATA);
            modbusPort.OJWriteCommand(OJ_SUB_cmd.LOG_EXT_ALARM_CLEAR);
        }

        /// <summary>
        /// Clearing does not depend on CompatibleVersion, so the connection skips the version read.
        /// </summary>
        public bool ClearLog_OpenClose()
        {
            return SerialPortOpenRunClose(ClearLog, ConnectMode.OpenPortPreable);
        }

        public bool ClearEventAndVibLog_OpenClose()
        {
            return SerialPortOpenRunClose(ClearEventAndVibrLog, ConnectMode.OpenPortPreable);
        }

        public bool ClearExtAlarmLog_OpenClose()
        {
            return SerialPortOpenRunClose(ClearExtAlarmLog, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// A single coil write with no password, expecting an open port.
        /// </summary>
        public void ClearTotalPowerConsumption()
        {
            modbusPort.WriteSingleCoil((ushort)CoilBits.CLEAR_POWER_LOG, true);
        }

        public bool ClearTotalPowerConsumption_OpenClose()
        {
            return SerialPortOpenRunClose(ClearTotalPowerConsumption, ConnectMode.OpenPortPreable);
        }
        /// <summary>
        /// Returns a new array of both lengths with first followed by second, for example lengths 3
        /// and 2 give 5 bytes with second starting at index 3; byte arrays make BlockCopy's byte
        /// offsets equal to element indexes.
        /// </summary>
        public static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }
        #endregion

        #region/////////////// CONFIG ///////////////////
        /// <summary>
        /// Lower bound in milliseconds for the read timeout during config writes and list reads; a
        /// larger timeout already on the port is kept.
        /// </summary>
        public int WriteConfigTimeOut { get; set; }
        /// <summary>
        /// A separate settable property; port settings are read from the config field passed to the
        /// constructor, not from this property.
        /// </summary>
        public MCV_Tool_Config_t Config { get; set; }
        /// <summary>
        /// Read fresh from config on every access, so a changed config.Port affects
        /// SerialPortOpen's port checks and ModBusFindDevice_OpenClose's first search id at once,
        /// while an existing modbusPort keeps its own settings.
        /// </summary>
        private PortSetting_t port { get { return config.Port; } }
        /// <summary>
        /// File.ReadAllLines exceptions are not caught here and reach the caller.
        /// </summary>
        public bool ProgramHMI_OpenClose(string filename, BootloaderProductId[] validHW_IDs)
        {
            bool ret = false;

            OnStatusUpdate("Read file : " + filename);
            string[] data = File.ReadAllLines(filename);
            OnStatusUpdate("Start programing of HMI");
            ret = ProgramHMI_OpenClose(data, validHW_IDs);

            OnStatusUpdate("Programing of HMI successful : " + ret, 0, !ret);
            return ret;
        }
        /// <summary>
        /// Converts the S-record lines, then on an opened port switches to 115200 baud, one stop
        /// bit, no parity, 200 ms timeout and slave 248, and polls until HMI_Connect_Timeout runs
        /// out: read input register 1 as the hardware id, reject ids not in validHW_IDs (null
        /// accepts any), then call ProgramingStart; once connected, ProgramAPP writes the image
        /// with up to 20 tries on the first record.
        /// </summary>
        public bool ProgramHMI_OpenClose(string[] rawData, BootloaderProductId[] validHW_IDs)
        {
            bool ret = false;
            byte[][] data = new byte[0][];

            OnStatusUpdate("Convert sRecorde file");
            // Only InvalidDataCode.None continues; InvalidData, FileToLong and any other code end
            // up as error messages below without touching the port.
            var checkFile = ModBusPort.ConvertSRecordToNewFormat(rawData, out data);
            if (checkFile == ModBusPort.InvalidDataCode.None)
            {
                if (SerialPortOpen())
                {
                    ModBusPortConfig lconfig = modbusPort.ModBusPortConfig;
                    lconfig.BaudRate = 115200;
                    lconfig.StopBits = StopBits.One;
                    lconfig.Parity = Parity.None;
                    lconfig.ReadTimeout = 200;
                    lconfig.ModBusSlaveAddress = 248;
                    modbusPort.ModBusPortConfig = lconfig;
                    // The deadline is taken in UTC so local clock changes do not stretch or
                    // shorten the connection window.
                    DateTime timeOut = DateTime.UtcNow.AddSeconds(HMI_Connect_Timeout);
                    bool connected = false;
                    do
                    {
                        OnStatusUpdate(string.Format("Connecting to HMI bootloader {0:0.0}s before timeout", (timeOut - DateTime.UtcNow).TotalSeconds));
                        ushort hwId = 0;
                        // SerialPortRun turns a timeout into false, so a silent bootloader just
                        // leads to another pass of the loop; the read timeout is the only pause
                        // between passes.
                        if (SerialPortRun(modbusPort.ReadInputRegister, (ushort)1, out hwId))
                        {

                            // Check hardwired HW ID
                            if ((validHW_IDs != null) && (!validHW_IDs.Contains((BootloaderProductId)hwId)))
                            {
                                OnStatusUpdate("Invalid HMI Download", 0, true);
                                ret = false;
                                break;
                            }

                            // Only a successful start request counts as connected; a failed one
                            // loops again while time remains.
                            if (SerialPortRun(modbusPort.ProgramingStart, 20))
                            {
                                connected = true;
                            }
                        }

                    } while (timeOut > DateTime.UtcNow && !connected && !CancellationPending);
                    // connected stays false after a hardware id mismatch, a timeout or a
                    // cancellation, and all three return false.
                    if (connected)
                    {
                        ret = ProgramAPP(data, 20, true);
                    }
                    else
                    {
                        ret = false;
                    }

                }
                // Restores address, baud rate, parity and stop bits from config.Port whether or
                // not programming ran, because the bootloader settings above were written onto the
                // shared port instance.
                if (modbusPort != null)
                {
                    modbusPort.ModBusSlaveAddress = config.Port.ModBusID;
                    modbusPort.BaudRate = config.Port.BaudRate;
                    modbusPort.Parity = config.Port.parity;
                    modbusPort.StopBits = config.Port.stopBits;
                }

                if (ret)
                {
                    OnStatusUpdate("Ready");
                }
                // Closes without the ClearPassword write that a default SerialPortClose would
                // send.
                SerialPortClose(false);
            }
            else if (checkFile == ModBusPort.InvalidDataCode.InvalidData)
            {
                OnStatusUpdate("Invalid data", 0, true);
            }
            else if (checkFile == ModBusPort.InvalidDataCode.FileToLong)
            {
                OnStatusUpdate("This file is to long", 0, true);
            }
            else
            {
                OnStatusUpdate("Unknown error : Device ProgramHMI", 0, true);
            }

            return ret;

        }

        /// <summary>
        /// modbusIdAfterPrograming is handed to ProgramAPP_OpenClose, where values from 1 to 255
        /// become the slave address after programming and anything else keeps config.Port.ModBusID.
        /// </summary>
        public bool ProgramAOC_OpenClose(string filename, int modbusIdAfterPrograming)
        {

            OnStatusUpdate("Read file : " + filename);
            string[] data = File.ReadAllLines(filename);
            OnStatusUpdate("Start programing of AOC");
            return ProgramAPP_OpenClose(data, MCU.AOC, modbusIdAfterPrograming);
        }

        /// <summary>
        /// Polls for a bootloader at 38400 baud, one stop bit, no parity and slave 248 for up to
        /// timeoutSecs seconds; it counts as reached once the file name parses into a
        /// SoftwareStruct and SoftwareStruct.IsValidBootloader accepts that product number with the
        /// version read from input register 0, after which the file is flashed as an AOC
        /// application.
        /// </summary>
        public bool ProgramBootloader_OpenClose(string filename, int modbusIdAfterPrograming, int timeoutSecs)
        {
            bool ret = false;

            if (SerialPortOpen())
            {
                ModBusPortConfig lconfig = modbusPort.ModBusPortConfig;
                lconfig.BaudRate = 38400;
                lconfig.StopBits = StopBits.One;
                lconfig.Parity = Parity.None;
                lconfig.ReadTimeout = 200;
                lconfig.ModBusSlaveAddress = 248;
                modbusPort.ModBusPortConfig = lconfig;
                DateTime timeOut = DateTime.UtcNow.AddSeconds(timeoutSecs);
                bool connected = false;
                do
                {
                    OnStatusUpdate(string.Format("Connecting to bootloader {0:0.0}s before timeout", (timeOut - DateTime.UtcNow).TotalSeconds));
                    ushort bootloaderVersion = 0;
                    ushort product = 0;
                    // A failed read leaves bootloaderVersion at 0, and the version check then
                    // decides the pass with that value.
                    SerialPortRun(modbusPort.ReadInputRegister, (ushort)0, out bootloaderVersion);
                    SerialPortRun(modbusPort.ReadInputRegister, (ushort)1, out product);
                    Version_t ver = new Version_t(bootloaderVersion);
                    SoftwareStruct fileID = default(SoftwareStruct);
                    if ((SoftwareStruct.TryParse(filename, out fileID))&&(SoftwareStruct.IsValidBootloader(fileID.ProductNumber,ver)))
                    {
                        connected = true;
                    }
                } while (timeOut > DateTime.UtcNow && !connected  && !CancellationPending);

                // On success the port stays open with bootloader settings; ProgramAPP_OpenClose
                // reuses it and restores config.Port settings itself at its end.
                if (connected)
                {
                    OnStatusUpdate("Read file : " + filename);
                    string[] data = File.ReadAllLines(filename);
                    OnStatusUpdate("Start programing of AOC");
                    ret = ProgramAPP_OpenClose(data, MCU.AOC, modbusIdAfterPrograming);
                }
                else
                {
                    // Without a bootloader answer the settings from config.Port are put back and
                    // the port is closed directly, without clearing the password.
                    modbusPort.ModBusSlaveAddress = config.Port.ModBusID;
                    modbusPort.BaudRate = config.Port.BaudRate;
                    modbusPort.Parity = config.Port.parity;
                    modbusPort.StopBits = config.Port.stopBits;
                    modbusPort.Close();
                }
            }
            return ret;
        }


        /// <summary>
        /// -1 keeps the configured slave address after programming, since ProgramAPP_OpenClose only
        /// applies ids from 1 to 255.
        /// </summary>
        public bool ProgramMOC_OpenClose(string filename)
        {
            bool ret = false;
            OnStatusUpdate("Read file : " + filename);
            string[] data = File.ReadAllLines(filename);
            OnStatusUpdate("Start programing of MOC");

            // Returns false for S-record conversion errors, a port that does not open, a failed
            // jump to the bootloader or a failed write.
            ret = ProgramAPP_OpenClose(data, MCU.MOC, -1);
            OnStatusUpdate("Programing of MOC successful : " + ret);
            return ret;
        }

        public bool ProgramGOC_OpenClose(string filename)
        {
            bool ret = false;
            OnStatusUpdate("Read file : " + filename);
            string[] data = File.ReadAllLines(filename);
            OnStatusUpdate("Start programing of GOC");

            ret = ProgramAPP_OpenClose(data, MCU.GOC, -1);
            OnStatusUpdate("Programing of GOC successful : " + ret, 0, !ret);

            return ret;
        }

        /// <summary>
        /// Files of 0x100 (256) bytes or more are rejected with InvalidDataException before any
        /// traffic, so a 255-byte file passes and a 256-byte one throws.
        /// </summary>
        public bool SendConfigController_OpenClose(string filename)
        {
            OnStatusUpdate("Send controller config");

            if ((new FileInfo(filename)).Length >= 0x100L) { throw new InvalidDataException("The config file is to long"); }
            OnStatusUpdate("Read file : " + filename);
            byte[] data = File.ReadAllBytes(filename);
            return SendConfigController_OpenClose(data);
        }

        /// <summary>
        /// Opens the port, runs Preamble and makes up to three attempts, each selecting the
        /// controller password, hardware location 0 (the AOC location in GetHardwareLocationNumber)
        /// and then writing the block; cancellation stops further attempts and the port is closed
        /// in every path.
        /// </summary>
        public bool SendConfigController_OpenClose(byte[] data)
        {
            bool ret = false;
            log.Info("Send controller config");

            if (SerialPortOpen())
            {
                if (Preamble())
                {
                    try
                    {
                        int i = 0;
                        // i is incremented before comparing, so attempts run for i = 0, 1 and 2,
                        // three in total, stopping early on success or cancellation.
                        do
                        {
                            ret = SerialPortRun(() =>
                                      {

                                          // Three retries cover the password and location set-up,
                                          // then Retries drops to 1 so a failed block write
                                          // surfaces to SerialPortRun after one try and the outer
                                          // loop repeats the whole sequence; Retries stays at 1
                                          // afterwards.
                                          modbusPort.Retries = 3;
                                          SetPassword(PASSWORDS.CONTROLLER_CONFIG);
                                          SetHardwareLocation(0);
                                          modbusPort.Retries = 1;
                                          ModBusSendConfig(data, OJ_SUB_cmd.CONFIG_CONTROLLER_WRITE);
                                      });
                        } while (++i < 3 && !ret && !CancellationPending);
                    }
                    finally
                    {
                        SerialPortClose();
                    }
                }
            }

            // This second close covers the paths where the port did not open or Preamble failed,
            // which never enter the try/finally above.
            SerialPortClose();
            OnStatusUpdate("Send controller config successful : " + ret, 0, !ret);
            if (ret)
            {
                OnStatusUpdate("Ready");
            }
            return ret;
        }

        public bool GetControllerConfig_OpenClose(out byte[] data)
        {
            return SerialPortOpenRunClose(() =>
            {
                SetPassword(PASSWORDS.CONTROLLER_CONFIG);
                OnStatusUpdate("Read controller config");
                byte[] configData = modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.CONFIG_CONTROLLER_READ);
                OnStatusUpdate("Ready");
                return configData;
            }, out data, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// A failed read leaves rawVariant at its default of 0, and that value is stored in variant
        /// anyway, so callers must check the return value.
        /// </summary>
        public bool GetControllerConfigVariant_OpenClose(out ControllerConfigVariant variant)
        {
            ushort rawVariant;
            bool success = SerialPortOpenRunClose(ReadInputRegister, InputRegister.CONTROLLER_CONFIG_VARIANT, out rawVariant, ConnectMode.OpenPortPreable);
            variant.RAW = rawVariant;
            return success;
        }

        public bool ValidateControllerVariant_OpenClose(string variant)
        {
            ControllerConfigVariant deviceVariant = ControllerConfigVariant.Invalid;
            var variantToValidate = new ControllerConfigVariant(variant);
            bool success = false;
            OnStatusUpdate("Validating controller variant");
            success = GetControllerConfigVariant_OpenClose(out deviceVariant);
            // Passes only if the read succeeded, the device reports something other than Invalid,
            // and it equals the variant parsed from the given string.
            success = success && deviceVariant != ControllerConfigVariant.Invalid &&  (deviceVariant == variantToValidate);
            OnStatusUpdate("Validating successful : " + success, 0, !success);
            log.Debug("Controller variant. Device:'" + deviceVariant.ToString() + "' To validate:'" + variantToValidate.ToString() + "'");

            return success;
        }

        /// <summary>
        /// Checks and reads every file before sending anything, so one file of 256 bytes or more
        /// throws with nothing written; the blocks are then sent one connection each, stopping at
        /// the first failure or on cancellation, and an empty list returns true.
        /// </summary>
        public bool SendConfigMotor_OpenClose(string[] filelist)
        {
            bool success = false;
            var datalist = new byte[filelist.Length][];
            for (int i = 0; i < filelist.Length; i++)
            {
                if ((new FileInfo(filelist[i])).Length >= 0x100L) { throw new InvalidDataException("The config file is to long"); }
                OnStatusUpdate("Open file : " + filelist[i]);
                datalist[i] = File.ReadAllBytes(filelist[i]);
            }

            success = true;
            for (int i = 0; i < datalist.Length && success && !CancellationPending; i++)
            {
                OnStatusUpdate("Send config file : " + filelist[i]);
                success = SendConfigMotor_OpenClose(datalist[i]);
            }
            return success;
        }

        /// <summary>
        /// Same sequence as the controller write with the motor password and write command; unlike
        /// that loop, this one does not check cancellation between its three attempts.
        /// </summary>
        public bool SendConfigMotor_OpenClose(byte[] data)
        {
            bool ret = false;
            log.Info("Send motor config");

            if (SerialPortOpen())
            {
                if (Preamble())
                {
                    try
                    {
                        int i = 0;
                        do
                        {
                            ret = SerialPortRun(() =>
                                      {
                                          modbusPort.Retries = 3;
                                          SetPassword(PASSWORDS.MOTOR_CONFIG);
                                          SetHardwareLocation(0);
                                          modbusPort.Retries = 1;
                                          ModBusSendConfig(data, OJ_SUB_cmd.CONFIG_MOTOR_WRITE);
                                      });
                        } while (++i < 3 && !ret);
                    }
                    finally
                    {
                        SerialPortClose();
                    }
                }
            }
            SerialPortClose();
            log.Info("Send motor config successful : " + ret);

            return ret;
        }


        /// <summary>
        /// The device answers with a variant number; DeleteMotorConfig_OpenClose compares it with
        /// the requested one to tell whether that variant existed.
        /// </summary>
        public ushort DeleteMotorConfig(ushort variant)
        {
            SetPassword(PASSWORDS.MOTOR_CONFIG);
            return modbusPort.OJWriteUShort<ushort>(OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ONE, variant);
        }

        public bool DeleteMotorConfig_OpenClose(ushort variant)
        {
            bool ret = false;
            OnStatusUpdate("Delete motor Config", 33);
            ushort variantResponse = 0;
            ret = SerialPortOpenRunClose(DeleteMotorConfig, variant, out variantResponse, ConnectMode.OpenPortPreable);
            // A successful exchange whose answer differs from the requested variant is turned into
            // a failure with an error message.
            if (ret && variantResponse != variant)
            {
                OnStatusUpdate("Motor variant do not exists : " + variant.ToString(), 0, true);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// One command removes every stored motor configuration under the motor password.
        /// </summary>
        public void DeleteMotorConfigAll()
        {
            SetPassword(PASSWORDS.MOTOR_CONFIG);
            modbusPort.OJWriteCommand(OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ALL);
        }

        public bool DeleteMotorConfigAll_OpenClose()
        {
            OnStatusUpdate("Delete all motor configs");
            return SerialPortOpenRunClose(DeleteMotorConfigAll, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// Answers with an array of variant and version pairs built by GetConfigList, or a
        /// zero-length array when the connection fails.
        /// </summary>
        public bool GetMotorConfigList_OpenClose(out VariantConfigInfo_t[] varianList)
        {
            return GetConfigList_OpenClose(OJ_SUB_cmd.CONFIG_MOTOR_LIST_GET, PASSWORDS.MOTOR_CONFIG, out varianList);
        }

        public byte[] GetMotorConfig()
        {
            OnStatusUpdate("Read motor config");
            SetPassword(PASSWORDS.MOTOR_CONFIG);
            return modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.CONFIG_MOTOR_READ);
        }

        public bool GetMotorConfig_OpenClose(out byte[] data)
        {
            return SerialPortOpenRunClose(GetMotorConfig, out data, ConnectMode.OpenPortPreable);
        }
        /// <summary>
        /// The variant goes into the MotorCfg holding register without a password;
        /// MotorFanConfigVariant only formats it for the status text.
        /// </summary>
        public void SetMotorVariant(ushort variant)
        {
            OnStatusUpdate("Set motor variant:" + (new MotorFanConfigVariant(variant)).ToString());
            this.WriteSingleRegister(HoldingRegister.MotorCfg, variant);
        }

        public bool SetMotorVariant_OpenClose(ushort variant)
        {
            return SerialPortOpenRunClose(SetMotorVariant, variant, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// Reads MOTOR_CONFIG_VARIANT back from the input registers and requires exact equality
        /// with the expected raw value; the debug log shows both values.
        /// </summary>
        public bool ValidateMotorVariant_OpenClose(ushort validatingVar)
        {
            bool success = false;

            OnStatusUpdate("Validating motor variant");
            ushort deviceVar;
            success = SerialPortOpenRunClose(() => ReadInputRegister(InputRegister.MOTOR_CONFIG_VARIANT), out deviceVar, ConnectMode.OpenPortPreable);
            success = success && deviceVar == validatingVar;
            OnStatusUpdate("Validating successful : " + success, 0, !success);
            log.Debug("Motor variant. Device: '" + new MotorFanConfigVariant(deviceVar).ToString()
                + "' To validate:'" + new MotorFanConfigVariant(validatingVar).ToString() + "'");

            return success;
        }

        /// <summary>
        /// Like the motor list overload: everything is read and length-checked first, then each
        /// block is sent over its own connection until one fails or cancellation is requested.
        /// </summary>
        public bool SendConfigFan_OpenClose(string[] filelist)
        {
            var datalist = new byte[filelist.Length][];
            for (int i = 0; i < filelist.Length; i++)
            {
                if ((new FileInfo(filelist[i])).Length >= 0x100L) { throw new InvalidDataException("The file is to long"); }
                OnStatusUpdate("Open file : " + filelist[i]);
                datalist[i] = File.ReadAllBytes(filelist[i]);
            }

            bool success = false;
            success = true;
            for (int i = 0; i < datalist.Length && success && !CancellationPending; i++)
            {
                OnStatusUpdate("Send config file : " + filelist[i]);
                success = SendConfigFan_OpenClose(datalist[i]);
            }
            return success;
        }
        /// <summary>
        /// Fan blocks use the FAN_CONFIG password and the CONFIG_LOAD_WRITE command, location 0 and
        /// three attempts without a cancellation check.
        /// </summary>
        public bool SendConfigFan_OpenClose(byte[] data)
        {
            bool ret = false;
            log.Info("Send fan config");
            if (SerialPortOpen())
            {
                if (Preamble())
                {
                    try
                    {
                        int i = 0;
                        do
                        {
                            ret = SerialPortRun(() =>
                                     {
                                         modbusPort.Retries = 3;
                                         SetPassword(PASSWORDS.FAN_CONFIG);
                                         SetHardwareLocation(0);
                                         modbusPort.Retries = 1;
                                         ModBusSendConfig(data, OJ_SUB_cmd.CONFIG_LOAD_WRITE);
                                     });
                        } while (++i < 3 && !ret);
                    }
                    finally
                    {
                        SerialPortClose();
                    }
                }
            }
            SerialPortClose();
            OnStatusUpdate("Send fan config successful : " + ret, 0, !ret);
            if (ret)
            {
                OnStatusUpdate("Ready");
            }
            return ret;
        }

        /// <summary>
        /// Returns the variant number the device reports after the delete;
        /// DeleteFanConfig_OpenClose treats a different answer as a missing variant.
        /// </summary>
        public ushort DeleteFanConfig(ushort variant)
        {
            SetPassword(PASSWORDS.FAN_CONFIG);
            return modbusPort.OJWriteUShort<ushort>(OJ_SUB_cmd.CONFIG_LOAD_DELETE_ONE, variant);
        }

        public bool DeleteFanConfig_OpenClose(ushort variant)
        {
            bool ret = false;
            ushort variantResponse = 0;
            OnStatusUpdate("Delete fan config", 33);
            ret = SerialPortOpenRunClose(DeleteFanConfig, variant, out variantResponse, ConnectMode.OpenPortPreable);
            if (ret && variantResponse != variant)
            {
                OnStatusUpdate("Fan variant does not exists : " + variant.ToString(), 0, true);
                ret = false;
            }

            return ret;
        }

        public void DeleteFanConfigAll()
        {
            SetPassword(PASSWORDS.FAN_CONFIG);
            modbusPort.OJWriteCommand(OJ_SUB_cmd.CONFIG_LOAD_DELETE_ALL);
        }

        public bool DeleteFanConfigAll_OpenClose()
        {
            OnStatusUpdate("Delete all fan configs", 33);
            return SerialPortOpenRunClose(DeleteFanConfigAll, ConnectMode.OpenPortPreable);
        }

        public bool GetFanConfigList_OpenClose(out VariantConfigInfo_t[] varianList)
        {
            return GetConfigList_OpenClose(OJ_SUB_cmd.CONFIG_LOAD_LIST_GET, PASSWORDS.FAN_CONFIG, out varianList);
        }

        public byte[] GetFanConfig()
        {
            SetPassword(PASSWORDS.FAN_CONFIG);
            return modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.CONFIG_LOAD_READ);
        }

        public bool GetFanConfig_OpenClose(out byte[] data)
        {
            OnStatusUpdate("Read fan config");
            return SerialPortOpenRunClose(GetFanConfig, out data, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// Written into the FanConfig holding register without a password, on an already open port.
        /// </summary>
        public void SetFanVariant(ushort variant)
        {
            this.WriteSingleRegister(HoldingRegister.FanConfig, variant);

        }
        public bool SetFanVariant_OpenClose(ushort variant)
        {
            OnStatusUpdate("Set Fan Variant : " + variant.ToString());
            return SerialPortOpenRunClose(SetFanVariant, variant, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// Compares the FAN_CONFIG_VARIANT input register with the expected raw value; a failed
        /// read counts as a mismatch.
        /// </summary>
        public bool ValidateFanVariant_OpenClose(ushort validatingVar)
        {
            bool success = false;

            OnStatusUpdate("Validating fan variant");
            ushort deviceVar;

            success = SerialPortOpenRunClose(() => ReadInputRegister(InputRegister.FAN_CONFIG_VARIANT), out deviceVar, ConnectMode.OpenPortPreable);
            success = success && deviceVar == validatingVar;
            OnStatusUpdate("Validating successful : " + success, 0, !success);
            log.Debug("Fan variant. Device: '" + new MotorFanConfigVariant(deviceVar).ToString()
                + "' To validate:'" + new MotorFanConfigVariant(validatingVar).ToString() + "'");

            return success;
        }

        /// <summary>
        /// Files of 256 bytes or more throw InvalidDataException before the port is touched.
        /// </summary>
        public bool SendConfigGrid_OpenClose(string filename)
        {
            var data = new byte[filename.Length];
            for (int i = 0; i < filename.Length; i++)
            {
                if ((new FileInfo(filename)).Length >= 0x100L) { throw new InvalidDataException("The file is to long"); }
                OnStatusUpdate("Open file : " + filename);
                data = File.ReadAllBytes(filename);
            }
            OnStatusUpdate("Send config file : " + filename);
            return SendConfigGrid_OpenClose(data);
        }
        /// <summary>
        /// Grid blocks use the GRID_CONFIG password and CONFIG_GRID_WRITE, with the same
        /// three-attempt, location-0 pattern as motor and fan writes.
        /// </summary>
        public bool SendConfigGrid_OpenClose(byte[] data)
        {
            bool ret = false;
            log.Info("Send grid config");

            if (SerialPortOpen())
            {
                if (Preamble())
                {
                    try
                    {
                        int i = 0;
                        do
                        {
                            ret = SerialPortRun(() =>
                                      {

                                          modbusPort.Retries = 3;
                                          SetPassword(PASSWORDS.GRID_CONFIG);
                                          SetHardwareLocation(0);
                                          modbusPort.Retries = 1;

                                          ModBusSendConfig(data, OJ_SUB_cmd.CONFIG_GRID_WRITE);

                                      });
                        } while (++i < 3 && !ret);
                    }
                    finally
                    {
                        SerialPortClose();
                    }
                }
            }

            SerialPortClose();
            OnStatusUpdate("Send grid config successful : " + ret);
            if (ret)
            {
                OnStatusUpdate("Ready");
            }
            return ret;
        }

        /// <summary>
        /// Grid variants are parsed and compared as ControllerConfigVariant, the same type used for
        /// controller variants.
        /// </summary>
        public bool ValidateGridVariant_OpenClose(string variant)
        {
            ControllerConfigVariant deviceVariant = ControllerConfigVariant.Invalid;
            var variantToValidate = new ControllerConfigVariant(variant);
            bool success = false;
            OnStatusUpdate("Validating controller variant");
            success = GetGridConfigVariant_OpenClose(out deviceVariant);
            success = success && deviceVariant != ControllerConfigVariant.Invalid && (deviceVariant == variantToValidate);
            OnStatusUpdate("Validating successful : " + success, 0, !success);
            log.Debug("Grid variant. Device:'" + deviceVariant.ToString() + "' To validate:'" + variantToValidate.ToString() + "'");

            return success;
        }

        public byte[] GetGridConfig()
        {
            SetPassword(PASSWORDS.GRID_CONFIG);
            return modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.CONFIG_GRID_READ);
        }

        public bool GetGridConfig_OpenClose(out byte[] data)
        {
            OnStatusUpdate("Read grid config");
            return SerialPortOpenRunClose(GetGridConfig, out data, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// As with the controller variant, a failed read stores 0 in variant and only the return
        /// value tells the caller.
        /// </summary>
        public bool GetGridConfigVariant_OpenClose(out ControllerConfigVariant variant)
        {
            ushort rawVariant;
            bool success = SerialPortOpenRunClose(ReadInputRegister, InputRegister.GRID_CONFIG_VARIANT, out rawVariant, ConnectMode.OpenPortPreable);
            variant.RAW = rawVariant;
            return success;
        }

        /// <summary>
        /// The file size check runs before the port is opened; files of 256 bytes or more throw.
        /// </summary>
        public bool SendConfigUser_OpenClose(string fileName, bool clearPassword, bool ignoreVerificationError)
        {
            OnStatusUpdate("Send user config");
            if ((new FileInfo(fileName)).Length >= 0x100L) { throw new InvalidDataException("The file is to long"); }
            OnStatusUpdate("Open file : " + fileName);
            byte[] data = File.ReadAllBytes(fileName);
            return SendConfigUser_OpenClose(data, clearPassword, ignoreVerificationError);
        }

        /// <summary>
        /// Refuses a block of only zero bytes, which also covers a zero-length array because All is
        /// true on an empty sequence; otherwise up to three attempts write the user password and
        /// the block, and clearPassword decides whether closing clears the password register.
        /// </summary>
        public bool SendConfigUser_OpenClose(byte[] data, bool clearPassword, bool ignoreVerificationError)
        {

            bool success = false;
            log.Info("Send user config");

            // The early return happens before the port is opened, so no status event with the
            // error flag is raised, only a log warning.
            if (data.All(b => b == 0))
            {
                log.Warn("It is forbidden to download an all zero user config");
                return false;
            }

            if (SerialPortOpen())
            {

                if (Preamble())
                {
                    try
                    {

                        int i = 0;
                        do
                        {
                            // The result of SerialPortRun is ignored here; success is set inside
                            // the lambda only, so a timeout or Modbus error reported by
                            // SerialPortRun just leads to the next attempt.
                            SerialPortRun(() =>
                            {

                                modbusPort.Retries = 3;
                                SetPassword(PASSWORDS.USER_CONFIG);
                                OnStatusUpdate("Send user config");

                                modbusPort.Retries = 1;
                                try
                                {

                                    ModBusSendConfig(data, OJ_SUB_cmd.CONFIG_USER_WRITE);
                                    success = true;

                                }
                                catch (ModbusException mex)
                                {
                                    // With ignoreVerificationError set, a Modbus error that
                                    // belongs to the user config write command and has 0 in the
                                    // fourth response byte counts as success; every other error is
                                    // rethrown for SerialPortRun to report.
                                    if (ignoreVerificationError && mex.MBCommand == MB_cmd.OJ_SUB_CMD && mex.MB_OJ_Sub_Command == OJ_SUB_cmd.CONFIG_USER_WRITE && mex.Response[3] == 0)
                                    {
                                        success = true;
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }


                            });
                        } while (++i < 3 && !success);

                    }
                    finally
                    {
                        // clearPassword false keeps the user password in the register when the
                        // port closes.
                        SerialPortClose(clearPassword);
                    }
                }
            }
            SerialPortClose(clearPassword);
            OnStatusUpdate("Send user config successful : " + success, 0, !success);
            if (success)
            {
                OnStatusUpdate("Ready");
            }
            return success;
        }

        public byte[] GetUserConfig()
        {
            SetPassword(PASSWORDS.USER_CONFIG);
            return modbusPort.OJWriteCommand<byte[]>(OJ_SUB_cmd.CONFIG_USER_READ);
        }

        public bool GetUserConfig_OpenClose(out byte[] data)
        {
            OnStatusUpdate("Read user config", 33);
            return SerialPortOpenRunClose(GetUserConfig, out data, ConnectMode.OpenPortPreable);
        }
        /// <summary>
        /// Runs the production steps in a fixed order, each opening and closing the port itself:
        /// optional controller variant check, MOC, GOC and AOC firmware, the Modbus id change,
        /// controller config, deletions, motor, fan, grid and user configs, then default variants
        /// and variant checks. Every step after the first failure is skipped because each is
        /// guarded by ret, except the Modbus id change, which runs regardless.
        /// </summary>
        public bool RunProductionConfigFile(MCV_Production_Config_t prodConfig, int DelayAfterUserConfig)
        {
            SoftwareStruct mocStruct = default(SoftwareStruct), gocStruct = default(SoftwareStruct);
            bool ret = true;
            InputRegister_t inputRegisterData = null;

            // The input registers are read once before any flashing, so the AOC unlock decision
            // further down uses the firmware version that was running before this run began.
            if (prodConfig.MOC_ProgrammWrite || prodConfig.AOC_ProgrammWrite || prodConfig.GOC_ProgrammWrite)
            {
                GetInputRegister_OpenClose(out inputRegisterData);

                // A boot version of 0 is taken as a bad read and triggers a single second read;
                // the second result is used even if it is still 0.
                if ((ushort)inputRegisterData.MOC_BootVersion == 0)
                {
                    log.Debug("Something went wrong with reading data from the drive.\nReading data again.");
                    GetInputRegister_OpenClose(out inputRegisterData);
                }
            }

            // -1 means keep the configured id; .Value is used later and is never null because both
            // branches give an int.
            int? modbusIdAfterPrograming = prodConfig.ChangeModbusIdAfterProgramming ? prodConfig.ModbusIdAfterProgramming : -1;

            if (prodConfig.ValidateControllerVariant && ret)
            {
                ret = ValidateControllerVariant_OpenClose(prodConfig.ControllerVariant);
            }

            // The MOC image is accepted only if the file name parses, names the MOC, has product
            // number 1014, 1048 or 1042, and SoftwareStruct.IsValidSoftware accepts it for the
            // boot version just read; any exception in this step is logged and turns into failure.
            if (prodConfig.MOC_ProgrammWrite && ret)
            {
                try
                {
                    InputRegister_t readingInputRegisterData;
                    GetInputRegister_OpenClose(out readingInputRegisterData);

                    if ((ushort)readingInputRegisterData.MOC_BootVersion == 0)
                    {
                        log.Debug("Something went wrong with reading data from the drive.\nReading data again.");
                        GetInputRegister_OpenClose(out readingInputRegisterData);
                    }

                    if (SoftwareStruct.TryParse(prodConfig.MOC_ProgrammFile, out mocStruct))
                    {
                        if ((mocStruct.MCU == MCU.MOC)
                            && (((int)mocStruct.ProductNumber == 1014) || ((int)mocStruct.ProductNumber == 1048) || ((int)mocStruct.ProductNumber == 1042))
                            && SoftwareStruct.IsValidSoftware(mocStruct.ProductNumber, mocStruct.MCU, readingInputRegisterData.MOC_BootVersion, mocStruct.Variant))
                        {
                            // unlock firmware
                            if (readingInputRegisterData.MOC_SW_Version >= ((Version_t)219))
                            {
                                // Firmware from version 219 on can be locked; the FIRMWARE_LOCKED
                                // coil is cleared over its own connection before programming.
                                WriteSingleCoil_OpenClose(CoilBits.FIRMWARE_LOCKED, false);
                                OnStatusUpdate("Unlock Firmware");
                            }

                            ret = ProgramMOC_OpenClose(prodConfig.MOC_ProgrammFile);
                        }
                        else
                        {
                            ret = false;
                            log.Debug("This is not a valid MOC firmware software variant!");
                        }
                    }
                    else
                    {
                        ret = false;
                    }

                }
                catch (Exception ex)
                {
                    ret = false;
                    log.Debug(ex);
                }
            }

            //GOC_programming
            if (prodConfig.GOC_ProgrammWrite && ret)
            {
                try
                {
                    // A file name that does not parse fails the step silently, without a log line.
                    if (SoftwareStruct.TryParse(prodConfig.GOC_ProgrammFile, out gocStruct))
                    {
                        // GOC images must name the GOC and carry product number 1042.
                        if (((int)gocStruct.ProductNumber == 1042) && (gocStruct.MCU == MCU.GOC))
                        {
                            ret = ProgramGOC_OpenClose(prodConfig.GOC_ProgrammFile);
                        }
                        else
                        {
                            ret = false;
                            log.Debug("This is not a valid GOC firmware software variant!");
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }
                catch (Exception ex)
                {
                    ret = false;
                    log.Debug(ex);
                }

            }

            // When the MOC and GOC were flashed in this run, the AOC step first waits their
            // configured times, 5 s each by default, on top of the wait ProgramAPP_OpenClose
            // already did after each of them.
            if ((prodConfig.AOC_ProgrammWrite) && ret)
            {
                if (prodConfig.MOC_ProgrammWrite)
                {
                    log.Debug(MOC_WaitAfterProgramming.ToString() + " second delay");
                    Thread.Sleep(MOC_WaitAfterProgramming * 1000);
                }

                if (prodConfig.GOC_ProgrammWrite)
                {
                    log.Debug(GOC_WaitAfterProgramming.ToString() + " second delay");
                    Thread.Sleep(GOC_WaitAfterProgramming * 1000);
                }

                // unlock firmware
                if (inputRegisterData.AOC_SW_Version >= ((Version_t)219))
                {
                    // Uses inputRegisterData from the first read, which is always filled here
                    // because AOC programming also triggered that read.
                    WriteSingleCoil_OpenClose(CoilBits.FIRMWARE_LOCKED, false);
                    OnStatusUpdate("Unlock Firmware");
                }
                // A new Modbus id is applied to the port by ProgramAPP_OpenClose at the end of AOC
                // programming; the 200 ms sleep follows whether programming worked or not.
                ret = ProgramAOC_OpenClose(prodConfig.AOC_ProgrammFile, modbusIdAfterPrograming.Value);
                Thread.Sleep(200);
            }
            // config.Port is updated so later SerialPortOpen port checks, device searches and
            // settings restores use the new id.
            if (prodConfig.ChangeModbusIdAfterProgramming)
            {
                config.Port.ModBusID = prodConfig.ModbusIdAfterProgramming;
            }

            // Each config step below reads its files itself, so a missing file throws out of this
            // method instead of returning false.
            if (prodConfig.ControllerConfigWrite && ret)
            {
                ret = SendConfigController_OpenClose(prodConfig.ControllerConfigFile);
            }
            if (prodConfig.DeleteAllMotorConfig && ret)
            {
                ret = DeleteMotorConfigAll_OpenClose();
                Thread.Sleep(200);
            }
            if (prodConfig.DeleteAllFanConfig && ret)
            {
                ret = DeleteFanConfigAll_OpenClose();
                Thread.Sleep(200);
            }
            // Motor configs are written after the optional delete-all steps, so the device keeps
            // only the files given here.
            if (prodConfig.MotorConfigWrite && ret)
            {
                ret = SendConfigMotor_OpenClose(prodConfig.MotorConfigFiles);
            }
            if (prodConfig.FanConfigWrite && ret)
            {
                ret = SendConfigFan_OpenClose(prodConfig.FanConfigFiles);
            }
            if (prodConfig.GridConfigWrite && ret)
            {
                ret = SendConfigGrid_OpenClose(prodConfig.GridConfigFile);
            }

            if (prodConfig.UserConfigWrite && ret)
            {
                // We can to get an verification error if oven one are overridden with factory settings
                ret = SendConfigUser_OpenClose(prodConfig.UserConfigFile, false, true);
            }
            // DelayAfterUserConfig is in milliseconds and applies only when a user config was
            // written and a variant step follows.
            if ((prodConfig.UserConfigWrite &&
                 (prodConfig.SetDefaultMotorVariant ||
                  prodConfig.SetDefaultFanVariant ||
                  prodConfig.ValidateMotorVariant ||
                  prodConfig.ValidateFanVariant ||
                  prodConfig.ValidateGridVariant)) && ret)
            {
                Thread.Sleep(DelayAfterUserConfig);
            }
            // Default variants are set before they are validated, so each validation checks the
            // value just written.
            if (prodConfig.SetDefaultMotorVariant && ret)
            {
                //This needs a change in the controllertype (verification error)
                ret = SetMotorVariant_OpenClose(prodConfig.MotorVariant);
            }
            if (prodConfig.SetDefaultFanVariant && ret)
            {
                ret = SetFanVariant_OpenClose(prodConfig.FanVariant);
            }
            if (prodConfig.ValidateMotorVariant && ret)
            {
                ret = ValidateMotorVariant_OpenClose(prodConfig.MotorVariant);
            }
            if (prodConfig.ValidateFanVariant && ret)
            {
                ret = ValidateFanVariant_OpenClose(prodConfig.FanVariant);
            }
            if (prodConfig.ValidateGridVariant && ret)
            {
                ret = ValidateGridVariant_OpenClose(prodConfig.GridVariant);
            }
            // True only when every requested step succeeded; with no step requested it stays true.
            return ret;
        }

        /// <summary>
        /// Works on an already open, versioned port: writes only the fields the caller flagged,
        /// then reads back input registers, state bits, three holding registers, and coils into the
        /// same object and clears its flags; on failure operateData is replaced by SerialPortRun's
        /// placeholder.
        /// </summary>
        public bool Operate(ref OperateData_t operateData)
        {
            ushort[] holdingRegisterData;
            bool ret = false;
            // Rebuilt with CompatibleVersion so the data object matches the register layout of the
            // connected drive.
            operateData = new OperateData_t(CompatibleVersion, operateData);
            if (SerialPortRun(opData =>
                              {
                                  OnStatusUpdate("Set data");

                                  if (opData.On_OffDataToSet)
                                      WriteSingleCoil(CoilBits.MOTOR_ON_OFF, opData.On_Off);

                                  if (opData.PrcSetDataToSet)
                                      WriteSingleRegister(HoldingRegister.PrcSet, opData.PrcSet);

                                  if (opData.ResetAlarmDataToSet)
                                      WriteSingleCoil(CoilBits.RESET_ALARM, opData.ResetAlarm);

                                  if (opData.ConstantDCurrentDataToSet)
                                      WriteSingleRegister(HoldingRegister.Prc_Holding_Torque, opData.ConstantDCurrent_RAW);

                                  OnStatusUpdate("Read input-registers");
                                  opData.InputRegister = ReadInputRegister();

                                  OnStatusUpdate("Read status-bits");
                                  opData.Status = ReadStateBits();

                                  OnStatusUpdate("Read holding-registers");
                                  // Three holding registers from PrcSet are read in one request
                                  // and taken in order as PrcSet, MinRPM and MaxRPM, so those
                                  // three must stay adjacent.
                                  holdingRegisterData = ReadHoldingRegister(HoldingRegister.PrcSet, 3);
                                  opData.PrcSet = holdingRegisterData[0];
                                  opData.MinRPM = holdingRegisterData[1];
                                  opData.MaxRPM = holdingRegisterData[2];

                                  OnStatusUpdate("Read coils-bits");

                                  opData.On_Off = ReadCoilBits(CoilBits.MOTOR_ON_OFF);
                                  opData.Control_10V_Input = ReadCoilBits(CoilBits.CONTROL_ANALOG_INPUT);
                                  opData.FiremodeActive = ReadCoilBits(CoilBits.FIRE_MODE_ACTIVE);
                                  // These coils exist only from versions 210 and 213; older drives
                                  // leave the fields as the caller set them.
                                  if (CompatibleVersion >= (Version_t)210)
                                  {
                                      opData.AutoDetectControlMode = ReadCoilBits(CoilBits.AUTODETECT_CONTROL_MODE);
                                  }
                                  if (CompatibleVersion >= (Version_t)213)
                                  {
                                      opData.HMIManualOverrride = ReadCoilBits(CoilBits.HMI_MANUAL_OVERRRIDE);
                                  }
                                  opData.ResetDataSetFlag();
                                  opData.ResetUserHasChangedDataFlag();
                                  return opData;
                              }, operateData, out operateData))
            {
                ret = true;
                OnStatusUpdate("Ready");
            }
            return ret;
        }

        /// <summary>
        /// Copies a configuration snapshot to the drive one coil and one register at a time: common
        /// coils with their version gates, common registers, drive-type specific registers,
        /// registers added in 213 and 400; the port must be open and CompatibleVersion read.
        /// </summary>
        public void SetConfigure(HoldingRegister_t holdReg, Coils_t coil, HoldingRegister_t.DriveTypeEnum driveType)
        {
            OnStatusUpdate("Set registers");

            // Each write takes the value from the snapshot at that offset, so the snapshot must
            // contain every entry the version gates below allow.
            WriteSingleCoil(coil, CoilBits.MOTOR_SINGLE_PHASE);
            WriteSingleCoil(coil, CoilBits.CONTROL_ANALOG_INPUT);
            WriteSingleCoil(coil, CoilBits.ROTATION_DIRECTION);
            WriteSingleCoil(coil, CoilBits.ANALOG_START_SIGNAL);
            WriteSingleCoil(coil, CoilBits.INVERSE_ANALOG_SPEED_INPUT);
            WriteSingleCoil(coil, CoilBits.ALLOW_USING_FIELD_WEAKENING);
            if (CompatibleVersion >= (Version_t)203)
            {
                WriteSingleCoil(coil, CoilBits.CONFIG_3x230V);
                WriteSingleCoil(coil, CoilBits.START_VOLTAGE_1V);
            }
            if (CompatibleVersion >= (Version_t)205)
            {
                WriteSingleCoil(coil, CoilBits.VERY_HIGH_SWITCH_FREQUENCY);
            }
            if (CompatibleVersion >= (Version_t)210)
            {
                WriteSingleCoil(coil, CoilBits.AUTODETECT_CONTROL_MODE);
            }

            WriteSingleRegister(holdReg, HoldingRegister.Drive_Type);
            WriteSingleRegister(holdReg, HoldingRegister.MOTOR_PHASES);
            WriteSingleRegister(holdReg, HoldingRegister.MinRpm);
            WriteSingleRegister(holdReg, HoldingRegister.MaxRpm);
            WriteSingleRegister(holdReg, HoldingRegister.SwitchMode);
            WriteSingleRegister(holdReg, HoldingRegister.DigIn1Cfg);
            WriteSingleRegister(holdReg, HoldingRegister.DigIn2Cfg);
            WriteSingleRegister(holdReg, HoldingRegister.DigOutCfg);
            WriteSingleRegister(holdReg, HoldingRegister.IOM_DigIn3Cfg);
            WriteSingleRegister(holdReg, HoldingRegister.IOM_DigIn4Cfg);
            WriteSingleRegister(holdReg, HoldingRegister.IOM_IO_OPTION_1_Cfg);
            WriteSingleRegister(holdReg, HoldingRegister.IOM_IO_OPTION_2_Cfg);
            WriteSingleRegister(holdReg, HoldingRegister.IOM_AnalogIn2Cfg);
            WriteSingleRegister(holdReg, HoldingRegister.ThermistorThreshold);
            WriteSingleRegister(holdReg, HoldingRegister.MaxWindmillingTime);
            WriteSingleRegister(holdReg, HoldingRegister.CONSTANT_DC_MODE);
            WriteSingleRegister(holdReg, HoldingRegister.IOM_AnalogOut1Cfg);
            WriteSingleRegister(holdReg, HoldingRegister.CALIBRATION_VALUE);
            WriteSingleRegister(holdReg, HoldingRegister.RampUpTime);
            WriteSingleRegister(holdReg, HoldingRegister.RampDownTime);
            WriteSingleRegister(holdReg, HoldingRegister.START_DELAY);
            WriteSingleRegister(holdReg, HoldingRegister.Max_I_Out);

            // Both AC drive types get the boost, tacho and encoder registers when their versions
            // allow; only open loop gets the sensor and voltage registers, and only PM closed loop
            // gets the motor and fan variant registers.
            if (driveType == HoldingRegister_t.DriveTypeEnum.AC_ClosedLoop || driveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop)
            {
                if (CompatibleVersion >= (Version_t)210)
                {
                    WriteSingleRegister(holdReg, HoldingRegister.BOOST_I_OUT);
                }
                if (CompatibleVersion >= (Version_t)213)
                {
                    WriteSingleRegister(holdReg, HoldingRegister.TACHO_SENSOR_TYPE);
                }
                if (CompatibleVersion >= (Version_t)250)
                {
                    WriteSingleRegister(holdReg, HoldingRegister.Encoder_Config);
                }
            }

            if (driveType == HoldingRegister_t.DriveTypeEnum.AC_OpenLoop)
            {
                WriteSingleRegister(holdReg, HoldingRegister.SENSOR_FILTER);
                WriteSingleRegister(holdReg, HoldingRegister.SENSOR_THRESHOLD);
                WriteSingleRegister(holdReg, HoldingRegister.VOLTAGE_MODE);
            }

            if (driveType == HoldingRegister_t.DriveTypeEnum.PM_ClosedLoop)
            {
                WriteSingleRegister(holdReg, HoldingRegister.MotorCfg);
                WriteSingleRegister(holdReg, HoldingRegister.FanConfig);

            }
            // From version 213 on the speed limits are written again alongside their
            // counter-clockwise counterparts and the jump frequency bands.
            if (CompatibleVersion >= (Version_t)213)
            {
                WriteSingleCoil(coil, CoilBits.CONTROL_ON_OFF_AI_2);
                WriteSingleCoil(coil, CoilBits.INVERT_AO_1);
                WriteSingleCoil(coil, CoilBits.INVERT_AO_2);
                WriteSingleCoil(coil, CoilBits.FIRE_MODE_POLARITY);
                WriteSingleRegister(holdReg, HoldingRegister.ANALOG_OUT_1_SOURCE_2);
                WriteSingleRegister(holdReg, HoldingRegister.ANALOG_OUT_2_SOURCE_2);
                WriteSingleRegister(holdReg, HoldingRegister.MaxRpm);
                WriteSingleRegister(holdReg, HoldingRegister.MAX_SPEED_COUNTER_CLOCKWISE);
                WriteSingleRegister(holdReg, HoldingRegister.MinRpm);
                WriteSingleRegister(holdReg, HoldingRegister.MIN_SPEED_COUNTER_CLOCKWISE);
                WriteSingleRegister(holdReg, HoldingRegister.Jumping_Frequency_Low_1);
                WriteSingleRegister(holdReg, HoldingRegister.Jumping_Frequency_High_1);
                WriteSingleRegister(holdReg, HoldingRegister.Jumping_Frequency_Low_2);
                WriteSingleRegister(holdReg, HoldingRegister.Jumping_Frequency_High_2);
                WriteSingleRegister(holdReg, HoldingRegister.Jumping_Frequency_Low_3);
                WriteSingleRegister(holdReg, HoldingRegister.Jumping_Frequency_High_3);
            }
            if (CompatibleVersion >= (Version_t)400)
            {
                WriteSingleRegister(holdReg, HoldingRegister.AnalogInHWConfig);
                WriteSingleRegister(holdReg, HoldingRegister.AnalogInFunct);
                WriteSingleRegister(holdReg, HoldingRegister.AnalogOutConfigNew);
                WriteSingleRegister(holdReg, HoldingRegister.MOTOR_DIRECTION_SWITCH_RAMPUP_DELAY_MODE);
                WriteSingleRegister(holdReg, HoldingRegister.MOTOR_DIRECTION_SWITCH_RAMPUP_RAMPDOWN_TIME);
                WriteSingleRegister(holdReg, HoldingRegister.MOTOR_DIRECTION_SWITCH_STOP_TIME);
            }
        }

        public bool SetConfigure_OpenClose(HoldingRegister_t holdReg, Coils_t coil, HoldingRegister_t.DriveTypeEnum type)
        {
            return SerialPortOpenRunClose(SetConfigure, holdReg, coil, type, ConnectMode.OpenPortPreableGetVersion);
        }

        /// <summary>
        /// Tries slave ids in the order: the configured id, 52 to 57, 248, then 1, 2, ... up to
        /// 248; the first candidate uses a full Preamble with a 1000 ms timeout and all others a 20
        /// ms probe, stopping on the first answer, cancellation or a port access error.
        /// </summary>
        public bool ModBusFindDevice_OpenClose(out byte modBusId)
        {
            bool success = false;
            bool comError = false;
            const byte EndId = 248;
            // The list may contain the configured id twice, and 248 is tried again at the end of
            // the sequential scan.
            var searchIds = new byte[] { port.ModBusID, 52, 53, 54, 55, 56, 57, 248 };
            byte SearchStep = 0;

            modBusId = 0;
            if (SerialPortOpen())


            {
                while (!success && !CancellationPending && !comError)
                {
                    //Try last known ModBusId --> 52, 53, 54, 55, 56, 57
                    if (SearchStep < searchIds.Length)
                    {
                        // SearchStep runs 0..7 over this list, so after the first candidate it is
                        // 1 and only that first probe gets the slow, full check.
                        modBusId = searchIds[SearchStep++];
                    }
                    else if (SearchStep == searchIds.Length)
                    {
                        // SearchStep equal to the list length marks the switch to the sequential
                        // scan; the increment makes the next pass use the branch below.
                        modBusId = 1;
                        SearchStep++;

                    }

                    //If ModBusId has not found and not at max ID --> 63, 64, 65, 66, .......(Next ModBusID)
                    else if (modBusId < EndId)
                    {
                        // Sequential ids 1, 2, 3, ...; once 248 has been tried the else branch
                        // ends the search.
                        modBusId++;
                    }
                    //If at MAX ID and not found --> Exit
                    else
                    {
                        success = false;
                        break;
                    }

                    try
                    {
                        // IsDevicePresent restores the port's previous address, so a found id is
                        // only passed back through modBusId and not left on the port.
                        if (IsDevicePresent(modBusId, SearchStep > 1))
                        {

                            success = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Protocol-level failures mean no device at this id and the search goes
                        // on.
                        if (ex is TimeoutException || ex is ModbusException || ex is PackageException || ex is NotImplementedException)
                        {
                            success = false;
                        }
                        else if (ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is IOException)
                        {
                            // Errors from the serial port itself stop the search because no
                            // further id could be reached.
                            success = false;
                            comError = true;
                            OnStatusUpdate("Can not access ComPort : " + modbusPort.PortName, 0, true);
                            log.Debug("ModBusFindDevice: exception", ex);
                            modbusPort.Close();
                        }
                        else
                        {
                            // Any other exception closes the port, drops the instance so the next
                            // SerialPortOpen builds a new one, and is rethrown.
                            log.Debug("ModBusFindDevice: unknown exception", ex);
                            SerialPortClose();
                            modbusPort = null;
                            throw;
                        }
                    }
                }
            }
            else
            {
                comError = true;
            }
            if (!comError)
            {
                if (success)
                {
                    OnStatusUpdate("Found device at : " + modBusId.ToString());
                }
                else
                {
                    OnStatusUpdate("Could not find any device", 0, true);
                }
            }
            // Closing also clears the password on whichever address the port holds.
            SerialPortClose();
            return success;
        }
        private void SetDriveType(ushort driveType)
        {
            OnStatusUpdate("Set drive type : " + driveType.ToString());
            WriteSingleRegister(HoldingRegister.Drive_Type, driveType);

        }
        public bool SetDriveType_OpenClose(ushort driveType)
        {
            return SerialPortOpenRunClose(SetDriveType, driveType, ConnectMode.OpenPortPreable);
        }
        /// <summary>
        /// Changes the drive's communication settings on an open, versioned port, switching
        /// modbusPort along so the later writes still reach the drive; the current coils are read
        /// first because the auto-detect handling below compares against them.
        /// </summary>
        public void SetDeviceComunication(HoldingRegister_t holdReg, Coils_t coils)
        {
            Coils_t oCoils = ReadCoilBits();
            HoldingRegister_t oholdReg = ReadHoldingRegister();
            WriteSingleRegister(holdReg, HoldingRegister.ModbusID);
            // When the drive does not auto-detect its protocol, the port follows the new id at
            // once; an id of 0 falls back to 0x36.
            if (oCoils.ProtocolAutodetect == Coils_t.ProtocolAutodetect_t.None)
            {
                if ((byte)holdReg[HoldingRegister.ModbusID] != 0)
                {
                    modbusPort.ModBusSlaveAddress = (byte)holdReg[HoldingRegister.ModbusID];
                }
                else
                {
                    modbusPort.ModBusSlaveAddress = 0x36;
                }
            }
            // Baud rate, parity and stop bits are stored on the drive while the port keeps its
            // current settings; the port changes only at the end of this method.
            WriteSingleRegister(holdReg, HoldingRegister.BaudRate);
            WriteSingleRegister(holdReg, HoldingRegister.Parity);
            WriteSingleRegister(holdReg, HoldingRegister.StopBits);

            //Write no reply to write single coil
            //Two consecutive write single coils have timing problems
            WriteSingleCoil(coils, CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS);

            // BACnet coils and registers exist from version 250 and are gated on the version
            // stored in each snapshot, not on CompatibleVersion.
            if (HasBACnet(coils.Version))
            {
                WriteSingleCoil(coils, CoilBits.BACNET_ENABLE);
                WriteSingleCoil(coils, CoilBits.BACNET_AUTODETECT_ENABLE);
            }

            if (HasBACnet(holdReg.Version))
            {
                WriteSingleRegister(holdReg, HoldingRegister.BACNET_MODBUS_BAUDRATE);
                WriteSingleRegister(holdReg, HoldingRegister.BACnetDeviceObjectInstanceLOW);
                WriteSingleRegister(holdReg, HoldingRegister.BACnetMAC);
                WriteSingleRegister(holdReg, HoldingRegister.BACnetMaxMaster);
            }

            // A timeout is tolerated only when this write actually changes auto-detection, since
            // the device may switch mode before it answers; if the value stays the same, the
            // timeout is rethrown.
            try
            {
                WriteSingleCoil(coils, CoilBits.AUTO_DETECT_COMMUNICATION);
            }
            catch (TimeoutException)
            {
                //Expected behavior
                if (oCoils[CoilBits.AUTO_DETECT_COMMUNICATION] == coils[CoilBits.AUTO_DETECT_COMMUNICATION])
                    throw;
            }
            // With auto-detection off in the new settings, the port is rebuilt from the OJDefault
            // settings, taking id, baud rate, stop bits and parity from the snapshot when the
            // alternate settings coil is set and only a non-zero id otherwise.
            if (coils.ProtocolAutodetect == Coils_t.ProtocolAutodetect_t.None)
            {
                ModBusPortConfig lconfig = ModBusPortConfig.OJDefault;
                if (coils[CoilBits.USE_ALTERNATE_COMMUNICATION_SETTINGS])
                {
                    if (holdReg[HoldingRegister.ModbusID] != 0)
                    {
                        lconfig.ModBusSlaveAddress = (byte)holdReg[HoldingRegister.ModbusID];
                    }
                    lconfig.BaudRate = holdReg.Baudrate;
                    lconfig.StopBits = holdReg.StopBit;
                    lconfig.Parity = holdReg.Parity;
                }
                else
                {
                    if (holdReg[HoldingRegister.ModbusID] != 0)
                    {
                        lconfig.ModBusSlaveAddress = (byte)holdReg[HoldingRegister.ModbusID];
                    }
                }
                modbusPort.ModBusPortConfig = lconfig;
            }
        }

        public bool SetDeviceComunication_OpenClose(HoldingRegister_t holdReg, Coils_t coils)
        {
            return SerialPortOpenRunClose(SetDeviceComunication, holdReg, coils, ConnectMode.OpenPortPreableGetVersion);
        }

        public bool GetProductId_OpenClose(out ProductID productId)
        {
            return SerialPortOpenRunClose(modbusPort.GetProductId, out productId, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// Writes the caller's password without reading back, sets the product id, then writes 0x42
        /// as a password and sets bit 8 of holding register 0x1001 by read-modify-write, for
        /// example 0x0005 becomes 0x0105, and clears the password at the end.
        /// </summary>
        public void SetProductId(ProductID productId, ushort password)
        {
            SetPassword((PASSWORDS)password, true);
            modbusPort.SetProductId(productId, password);
            SetPassword((PASSWORDS)0x42, true);
            // The other bits of the register are kept; only bit 8 is forced on.
            ushort vTaskSettings = modbusPort.ReadHoldingRegister(0x1001);
            vTaskSettings |= (ushort)1 << 8;
            modbusPort.WriteSingleRegister(0x1001, vTaskSettings);
            ClearPassword();
        }

        public bool SetProductId_OpenClose(ProductID productId, ushort password)
        {
            return SerialPortOpenRunClose(SetProductId, productId, password, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// Sends the current local time as whole seconds since the fixed reference date in the
        /// code, split into two 16-bit registers, then arms and triggers the time set under the
        /// TIME_SET password; up to three attempts, stopping early on cancellation.
        /// </summary>
        public bool SetCurrentTime_OpenClose()
        {
            bool ret = false;
            log.Info("Send current time");


            // Ticks are 100 ns units, so dividing by 10,000,000 gives whole seconds, truncated to
            // a 32-bit unsigned count.
            uint countsOfSeconds = (uint)((DateTime.Now - new DateTime(2000, 1, 1, 0, 0, 0)).Ticks / 10000000L);
            ushort[] time = new ushort[2];
            // Low word first, for example 0x12345678 seconds give time[0] = 0x5678 and time[1] =
            // 0x1234.
            time[0] = (ushort)(countsOfSeconds & 0x0000FFFF);
            time[1] = (ushort)((countsOfSeconds >> 16) & 0x0000FFFF);

            if (SerialPortOpen())
            {
                if (Preamble())
                {
                    try
                    {

                        int i = 0;
                        do
                        {
                            ret = SerialPortRun(() =>
                            {
                                modbusPort.Retries = 1;
                                // Both offset registers are written before the password and the
                                // trigger coil, so the trigger always sees a complete value.
                                WriteSingleRegister(HoldingRegister.SetTimeOffsetLow, time[0]);
                                WriteSingleRegister(HoldingRegister.SetTimeOffsetHigh, time[1]);

                                modbusPort.Retries = 3;
                                SetPassword(PASSWORDS.TIME_SET);

                                modbusPort.Retries = 1;
                                WriteSingleCoil(CoilBits.SET_MOC_TIME, true);

                            });
                        } while (++i < 3 && !ret && !CancellationPending);
                    }
                    finally
                    {
                        SerialPortClose();
                    }
                }
            }
            SerialPortClose();
            OnStatusUpdate("Set current time successful : " + ret, 0, !ret);
            return ret;
        }

        /// <summary>
        /// Probes one slave id with the port's address and timeout swapped temporarily and always
        /// restored in finally: in fast mode a 20 ms read of two input registers from address 0,
        /// otherwise a Preamble at 1000 ms followed by the same read. Read exceptions propagate to
        /// the caller, while a false result means Preamble failed.
        /// </summary>
        public bool IsDevicePresent(byte modBusId, bool fastDetect = false)
        {
            bool found = false;
            int ReadTimeoutSave = modbusPort.ReadTimeout;
            byte mbSlaveAddressSave = modbusPort.ModBusSlaveAddress;
            try
            {
                modbusPort.ModBusSlaveAddress = modBusId;
                if (fastDetect)
                {
                    modbusPort.ReadTimeout = 20;
                }
                else
                {
                    modbusPort.ReadTimeout = 1000;
                }
                OnStatusUpdate("ModbusId : " + modbusPort.ModBusSlaveAddress, 0);
                if (fastDetect)
                {
                    found = true;
                }
                else
                {
                    found = Preamble();

                }
                // The read also runs after a successful Preamble, so a device must answer both the
                // password write and this read to count as present.
                if (found)
                {
                    modbusPort.ReadInputRegister(0x0000, 2);
                }
            }
            finally
            {
                modbusPort.ReadTimeout = ReadTimeoutSave;
                modbusPort.ModBusSlaveAddress = mbSlaveAddressSave;
            }

            return found;
        }

        /// <summary>
        /// Repeatedly writes the empty password with one retry and a 30 ms timeout until the device
        /// answers, retiesTime milliseconds (3000 by default) pass, or cancellation is requested;
        /// the full port configuration taken at entry, including timeout and retries, is restored
        /// before returning.
        /// </summary>
        public bool Preamble(int retiesTime = 3000)
        {
            bool ret = false;
            int retries = 0;
            ModBusPortConfig modbusPortConfigBackup = modbusPort.ModBusPortConfig;
            DateTime timeOut = DateTime.UtcNow.AddMilliseconds(retiesTime);
            log.Debug("Preamble :");
            modbusPort.Retries = 1;
            modbusPort.ReadTimeout = 30;
            do
            {
                try
                {
                    ClearPassword();
                    ret = true;
                }
                catch (Exception ex)
                {
                    // Only timeouts are counted and reported; other exceptions are swallowed and
                    // the loop just tries again until the deadline.
                    if (ex is TimeoutException)
                    {
                        retries++;
                        OnStatusUpdate("Connecting to device : " + modbusPort.ModBusSlaveAddress + " Retry : " + retries, 0);
                    }
                }
            } while (DateTime.UtcNow < timeOut && !ret && !CancellationPending);
            if (!ret)
            {
                OnStatusUpdate("Connection error", 0, true);
            }
            modbusPort.ModBusPortConfig = modbusPortConfigBackup;
            return ret;
        }

        #endregion

        #region/////////////// PRIVATE METHODS ///////////////////
        /// <summary>
        /// Reads the variant list under the given password with at least WriteConfigTimeOut as
        /// timeout and splits the reply into 16-bit words taken as variant and version pairs; an
        /// odd trailing word is dropped by the integer division, so 5 words give 2 entries.
        /// </summary>
        private VariantConfigInfo_t[] GetConfigList(OJ_SUB_cmd cmd, PASSWORDS password)
        {
            VariantConfigInfo_t[] ret;
            ushort[] rawList;
            int readTimeOutSave = modbusPort.ReadTimeout;
            try
            {
                if (cmd == OJ_SUB_cmd.CONFIG_MOTOR_LIST_GET)
                {
                    OnStatusUpdate("Read motor variant list", 0);
                }
                else if (cmd == OJ_SUB_cmd.CONFIG_LOAD_LIST_GET)
                {
                    OnStatusUpdate("Read fan variant list", 0);
                }
                SetPassword(password);
                modbusPort.ReadTimeout = (modbusPort.ReadTimeout < WriteConfigTimeOut) ? WriteConfigTimeOut : modbusPort.ReadTimeout;
                rawList = modbusPort.OJWriteCommand<byte[]>(cmd).GetUShortArrayFromByte(0, -1, false);
                ret = new VariantConfigInfo_t[rawList.Length / 2];
                for (int i = 0; i < ret.Length; i++)
                {
                    ret[i].Variant = rawList[i * 2];
                    ret[i].Version = rawList[(i * 2) + 1];
                }
            }
            finally
            {
                // The timeout is restored in finally so a failed read does not leave the raised
                // value on the shared port.
                if (modbusPort != null)
                {
                    modbusPort.ReadTimeout = readTimeOutSave;
                }
            }
            return ret;
        }
        private bool GetConfigList_OpenClose(OJ_SUB_cmd cmd, PASSWORDS password, out VariantConfigInfo_t[] varianList)
        {
            return SerialPortOpenRunClose(GetConfigList, cmd, password, out varianList, ConnectMode.OpenPortPreable);
        }

        /// <summary>
        /// Writes one configuration block with the read timeout raised to at least
        /// WriteConfigTimeOut, for example 1000 ms becomes 1500 ms while 2000 ms stays, and always
        /// restores the previous value; the status text depends on the command.
        /// </summary>
        private void ModBusSendConfig(byte[] data, OJ_SUB_cmd cmd)
        {

            int readTimeOutSave = modbusPort.ReadTimeout;
            try
            {
                if (cmd == OJ_SUB_cmd.CONFIG_CONTROLLER_WRITE)
                {
                    OnStatusUpdate("Send controller config");
                }
                else if (cmd == OJ_SUB_cmd.CONFIG_LOAD_WRITE)
                {
                    OnStatusUpdate("Send fan config");
                }
                else if (cmd == OJ_SUB_cmd.CONFIG_MOTOR_WRITE)
                {
                    OnStatusUpdate("Send motor config");
                }
                else if (cmd == OJ_SUB_cmd.CONFIG_USER_WRITE)
                {
                    OnStatusUpdate("Send user config");
                }
                else if (cmd == OJ_SUB_cmd.CONFIG_GRID_WRITE)
                {
                    OnStatusUpdate("Send grid config");
                }
                modbusPort.ReadTimeout = (modbusPort.ReadTimeout < WriteConfigTimeOut) ? WriteConfigTimeOut : modbusPort.ReadTimeout;
                modbusPort.OJWriteData<byte>(cmd, data);
            }
            finally
            {
                if (modbusPort != null)
                {
                    modbusPort.ReadTimeout = readTimeOutSave;
                }
            }
        }
        /// <summary>
        /// Selects the target's hardware location, writes the matching bootloader password and sets
        /// JUMP_TO_BOOTLOADER; for the AOC a missing answer is expected and counted as success, for
        /// the MOC and GOC any timeout or Modbus error fails.
        /// </summary>
        private bool JumpToBootloader(MCU targete)
        {
            OnStatusUpdate("Connecting to " + targete.ToString() + " bootloader");
            bool ret = false;
            bool failure = false;
            try
            {
                log.Debug("Jumptoboot function now!!");
                SetHardwareLocation(GetHardwareLocationNumber(targete));
                PASSWORDS passwordUsed = PASSWORDS.NONE;
                if (targete == MCU.MOC)
                {

                    var MOC_Version = ReadInputRegister(InputRegister.MOC_SW_VERSION);
                    // The MOC password follows its software version: 200-299 use VARIANT_F,
                    // 300-399 and 500-599 VARIANT_I, 400-499 VARIANT_J, anything else BOOTLOADER;
                    // for example 450 selects VARIANT_J.
                    if (MOC_Version >= 200 && MOC_Version < 300)
                        passwordUsed = PASSWORDS.BOOTLOADER_VARIANT_F;
                    else if (MOC_Version >= 300 && MOC_Version < 400 || MOC_Version >= 500 && MOC_Version < 600)
                        passwordUsed = PASSWORDS.BOOTLOADER_VARIANT_I;
                    else if (MOC_Version >= 400 && MOC_Version < 500)
                        passwordUsed = PASSWORDS.BOOTLOADER_VARIANT_J;
                    else
                        passwordUsed = PASSWORDS.BOOTLOADER;
                    SetPassword(passwordUsed); //In the new version this funktion does not return a exception if the password does not exist. 
                }
                else
                {
                    SetPassword(PASSWORDS.BOOTLOADER);
                }
            }
            catch (TimeoutException)
            {
                // Timeouts while selecting location or password are fatal only for the MOC and
                // GOC; the AOC still goes on to the jump.
                if (targete != MCU.AOC) failure = true;
            }
            if (!failure)
            {
                int retries = modbusPort.Retries;
                try
                {
                    // For the AOC the jump is sent with a 1 ms timeout and a single try, so the
                    // call returns almost immediately whether or not a reply comes.
                    if (targete == MCU.AOC)
                    {
                        modbusPort.ReadTimeout = 1;
                        modbusPort.Retries = 1;
                    }
                    WriteSingleCoil(CoilBits.JUMP_TO_BOOTLOADER, true);
                    ret = true;
                    if (targete == MCU.AOC)
                    {
                        modbusPort.ReadTimeout = 1000;
                        modbusPort.Retries = retries;

                    }
                }
                catch (TimeoutException)
                {
                    // For the AOC a timeout here counts as a jump that took place.
                    if (targete == MCU.AOC)
                    {
                        ret = true;
                    }
                    else
                    {
                        OnStatusUpdate("Can not connect to bootloader", 0, true);
                        failure = true;
                    }
                }
                catch (ModbusException)
                {
                    OnStatusUpdate("Can not connect to bootloader", 0, true);
                    failure = true;
                }
                finally
                {
                    // The timeout is always set to 1000 ms here, not to its value on entry, and
                    // the retry count is restored.
                    modbusPort.ReadTimeout = 1000;
                    modbusPort.Retries = retries;
                }
            }
            return (ret && !failure);
        }

        /// <summary>
        /// Converts the S-record lines, makes sure the target runs its bootloader (checking first,
        /// then up to four Preamble and jump attempts), flashes via ProgramAPP at slave 248,
        /// restores the config.Port settings with an optional new id, waits out the MOC or GOC boot
        /// time, and confirms with Preamble that the application answers.
        /// </summary>
        public bool ProgramAPP_OpenClose(string[] rawData, MCU target, int modbusIdAfterPrograming)
        {
            bool ret = false;
            byte[][] data = new byte[0][];

            OnStatusUpdate("Convert sRecorde file");
            var checkFile = ModBusPort.ConvertSRecordToNewFormat(rawData, out data);
            if (checkFile == ModBusPort.InvalidDataCode.None)
            {
                if (SerialPortOpen())
                {
                    OnStatusUpdate("Checking if " + target.ToString() + " in bootloader");
                    // IsInBootloader leaves the AOC bootloader serial settings on the port when it
                    // finds the AOC there.
                    bool inBootloader = IsInBootloader(target);
                    OnStatusUpdate("Jumping to bootloader");
                    // The pre-decrement allows only four attempts: retries goes 4, 3, 2, 1 and the
                    // loop stops at 0.
                    int retries = 5;
                    while (!inBootloader && --retries > 0)
                    {
                        inBootloader = (Preamble() && JumpToBootloader(target));

                    }
                    if (inBootloader)
                    {
                        // The MOC and GOC bootloaders answer on the current serial settings after
                        // a 100 ms pause, while the AOC path switches the port to 38400 baud, one
                        // stop bit and no parity.
                        if (target == MCU.MOC || target == MCU.GOC)
                        {
                            Delays.accurateSleep(100);
                        }
                        else
                        {
                            ModBusPortConfig portConfig = modbusPort.ModBusPortConfig;
                            portConfig.BaudRate = 38400;
                            portConfig.StopBits = StopBits.One; //here should be no userconfig (db51)
                            portConfig.Parity = Parity.None; //here should be no userconfig (db49)
                            modbusPort.ModBusPortConfig = portConfig;
                        }
                        // All bootloaders are addressed at slave 248 here, whatever id the
                        // application used.
                        modbusPort.ModBusSlaveAddress = 248;



                        ret = ProgramAPP(data, 6, true);

                    }

                }
            }
            else if (checkFile == ModBusPort.InvalidDataCode.InvalidData)
            {
                OnStatusUpdate("Invalid data", 0, true);
            }
            else if (checkFile == ModBusPort.InvalidDataCode.FileToLong)
            {
                OnStatusUpdate("This file is to long", 0, true);
            }
            else
            {
                OnStatusUpdate("Unknown error : Device ProgramApp", 0, true);
            }

            // Runs in every outcome, so after any failure the port again has the settings from
            // config.Port.
            if (modbusPort != null)
            {
                modbusPort.ModBusSlaveAddress = config.Port.ModBusID;
                modbusPort.BaudRate = config.Port.BaudRate;
                modbusPort.Parity = config.Port.parity;
                modbusPort.StopBits = config.Port.stopBits;

                // Ids outside 1..255, such as -1, keep the address from config.Port.
                if (modbusIdAfterPrograming > 0 && modbusIdAfterPrograming <= 255)
                {
                    modbusPort.ModBusSlaveAddress = (byte)modbusIdAfterPrograming;
                }
            }

            if (ret && (worker == null || !worker.CancellationPending))
            {
                //The bootloader will run for 2s after the last firmware serialnumber
                //during this time the device will not answer to any request.
                //wait until this time has passed
                if (target == MCU.MOC || target == MCU.GOC)
                {
                    int bootloaderWaitTime = 3;
                    if (target == MCU.MOC)
                    {
                        bootloaderWaitTime = MOC_WaitAfterProgramming;
                    }
                    else if (target == MCU.GOC)
                    {
                        bootloaderWaitTime = GOC_WaitAfterProgramming;
                    }
                    // The wait shows the remaining time every 250 ms and can be cut short by
                    // cancellation, after which Preamble is still tried.
                    DateTime timeOut = DateTime.UtcNow.AddSeconds(bootloaderWaitTime);
                    while (timeOut > DateTime.UtcNow && !CancellationPending)
                    {
                        OnStatusUpdate(string.Format("Bootloader timeout : {0:0.0}", (timeOut - DateTime.UtcNow).TotalSeconds));
                        Thread.Sleep(250);
                    }
                }
                ret = Preamble();
            }

            OnStatusUpdate("Programing of " + target.ToString() + " successful : " + ret, 0, !ret);
            // Closing without clearing the password keeps the final Preamble as the last write
            // sent.
            SerialPortClose(false);
            return ret;
        }
        /// <summary>
        /// Sends the converted records one by one with WriteSRecLine and returns true only when the
        /// last record was accepted; records are retried per line and certain bootloader errors
        /// restart from the first record, up to six restarts.
        /// </summary>
        public bool ProgramAPP(byte[][] data, int MaxRetriesFirstLine = 6, bool LongTimeoutOnLastLine = false)
        {
            // MaxRetriesAfterError limits restarts of the whole image; MaxRetriesPerEntry limits
            // tries of one record, except that the first record may get up to MaxRetriesFirstLine
            // tries.
            const int MaxRetriesAfterError = 6;
            const int MaxRetriesPerEntry = 3;
            bool ret = false;
            bool restart = false;
            DateTime dataRead = DateTime.UtcNow;
            OnStatusUpdate("Start programing");

            int length = data.Length;
            int errorRetries = 0;
            // An empty image skips the loop and returns false.
            for (int i = 0; i < length; i++)
            {
                var builder = new StringBuilder();
                // A restart requested by the previous record sets i back to 0 inside the body,
                // after the loop's own increment, so the first record is sent again; the sixth
                // restart ends programming with false.
                if (restart)
                {
                    restart = false;
                    errorRetries++;
                    i = 0;
                    OnStatusUpdate(string.Format("Restart programing [{0}/{1}] ", errorRetries, MaxRetriesAfterError));
                    System.Threading.Thread.Sleep(500);
                    if (errorRetries >= MaxRetriesAfterError)
                    {
                        break;
                    }
                }
                int sendRetries = 0;
                int line = i + 1;
                builder.AppendFormat("Line [{0}/{1}]", line, length);
                if (CancellationPending)
                {
                    builder.AppendFormat("  Programing canceled");
                    OnStatusUpdate(builder.ToString());

                    break;
                }
                OnStatusUpdate(builder.ToString(), line, length, false);
                // The OR lets the first record use the larger of 3 and MaxRetriesFirstLine tries;
                // every other record gets 3.
                while (sendRetries < MaxRetriesPerEntry || (i == 0 && sendRetries < MaxRetriesFirstLine))
                {
                    if (CancellationPending || restart)
                    {
                        break;
                    }
                    sendRetries++;
                    int readTimeOutSave = modbusPort.ReadTimeout;
                    try
                    {
                        if (line == length && LongTimeoutOnLastLine == true) //the device needs alot of time for te last entry after programming
                        {
                            modbusPort.ReadTimeout = 2000;//Erase internal Flash 1994.0ms
                            readTimeOutSave = 2000;
                        }
                        // Success sets sendRetries back to 0 so the check after this loop does not
                        // mistake it for exhausted tries.
                        modbusPort.WriteSRecLine(data[i], readTimeOutSave);
                        sendRetries = 0;
                        if (line == length)
                        {
                            ret = true;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        log.Debug(ex);
                        builder.Clear();
                        builder.AppendFormat("Line [{0}/{1}]  ", line, length);
                        // On the last record with the long timeout, a timeout also counts as
                        // success; on any other record it is just one more failed try.
                        if (ex is TimeoutException)
                        {
                            if (line == length && LongTimeoutOnLastLine == true) //fix timeout error to mach different bootloader
                            {
                                sendRetries = 0;
                                ret = true;
                                break;
                            }
                            builder.Append("TimeOut");
                        }
                        else
                        {
                            if (ex is ProgramingException)
                            {
                                var pex = ex as ProgramingException;
                                log.DebugFormat("Bootloader status {0} or modbus package exception", pex.Status);

                                // Flash-write password and data-size errors retry the same record;
                                // every other bootloader status, including unknown ones, restarts
                                // the image from its first record.
                                switch (pex.Status)
                                {
                                    case BOOTLOADER_STATUS.ERROR_FLASH_WRITE_PASSWORD:
                                    case BOOTLOADER_STATUS.BS_DATA_SIZE_ERROR:
                                    {
                                        break;
                                    }
                                    case BOOTLOADER_STATUS.BS_PACKET_ADDRESS_OUT_OF_ORDER:
                                    case BOOTLOADER_STATUS.ERROR_NO_PASSWORD:
                                    case BOOTLOADER_STATUS.ERROR_APPFLASH_NOT_ERASED:
                                    case BOOTLOADER_STATUS.BS_FLASH_WRITE_ERROR:
                                    case BOOTLOADER_STATUS.ERROR_PREPARATION_FOR_FLASH_WRITE:
                                    case BOOTLOADER_STATUS.ERROR_SENDING_DATA_TO_FLASH:
                                    default:
                                    {
                                        restart = true;
                                        break;
                                    }
                                }


                            }
                            else if (ex is ModbusException || ex is PackageException || ex is NotImplementedException)
                            {

                                builder.Append(ex.Message);
                            }

                        }
                        if (line == 1)
                        {

                            builder.AppendFormat(" Retry : [{0}/{1}]", sendRetries, MaxRetriesFirstLine);
                        }
                        else
                        {
                            builder.AppendFormat(" Retry : [{0}/{1}]", sendRetries, MaxRetriesPerEntry);
                        }
                        OnStatusUpdate(builder.ToString(), line, length, true);
                    }
                    finally
                    {
                        modbusPort.ReadTimeout = readTimeOutSave;
                    }
                }
                // Three or more failed tries on a record end programming, for example three
                // timeouts on record 5 give sendRetries = 3 and false; a restart request leaves
                // sendRetries below 3 unless that record had already failed twice.
                if (sendRetries >= MaxRetriesPerEntry)
                {
                    ret = false;
                    break;
                }
            }
            DateTime eraseDone = DateTime.UtcNow;
            log.DebugFormat("Time needed for programing {0:F3}s", (eraseDone - dataRead).TotalSeconds);
            return ret;
        }

        /// <summary>
        /// Probes slave 248 with six retries at 500 ms by reading two input registers from 0,
        /// switching to the BootloaderAOC serial settings when the target is the AOC; the first
        /// value is logged as bootloader version and the second as product id.
        /// </summary>
        public bool IsInBootloader(MCU target)
        {
            OnStatusUpdate("Checking if " + target.ToString() + " in bootloader");
            // This local holds the port's settings at entry and hides the config field for the
            // rest of the method.
            ModBusPortConfig config = modbusPort.ModBusPortConfig;
            bool success = false;

            modbusPort.ModBusSlaveAddress = 248;
            modbusPort.Retries = 6;
            modbusPort.ReadTimeout = 500;

            if (target == MCU.AOC)
            {
                modbusPort.ModBusPortConfig = ModBusPortConfig.BootloaderAOC;
            }

            ushort[] hardwareID;
            success = SerialPortRun(modbusPort.ReadInputRegister, (ushort)0, (ushort)2, out hardwareID);
            // An AOC that did not answer gets its full configuration back; in every other case
            // only retries, timeout and address are restored, so an AOC that did answer keeps the
            // bootloader serial settings.
            if (target == MCU.AOC && !success)
            {
                modbusPort.ModBusPortConfig = config;
            }
            else
            {
                modbusPort.Retries = config.Retries;
                modbusPort.ReadTimeout = config.ReadTimeout;
                modbusPort.ModBusSlaveAddress = config.ModBusSlaveAddress;
            }
            if (success)
            {
                log.Info("ProductId:" + ((BootloaderProductId)hardwareID[1]).ToString());
                log.Info("Bootloader Version:" + ((BootloaderProductId)hardwareID[0]).ToString());
                // Both AOC checks only log warnings; the result stays true.
                if (target == MCU.AOC)
                {
                    if (hardwareID[0] < 200)
                    {
                        log.Warn("This is probably not a DV");
                    }
                    if (hardwareID[1] != (ushort)BootloaderProductId.DV)
                    {
                        log.Warn("Product id of boot loader does not match DV");
                    }
                }
            }
            return success;
        }
        /// <summary>
        /// Drives before version 206 have no write-protect coil and report false without being
        /// asked.
        /// </summary>
        public bool ReadConfigLock_OpenClose(out bool locked)
        {
            return SerialPortOpenRunClose(() => ((int)CompatibleVersion >= 206) ? ReadCoilBits(CoilBits.WRITING_PROTECT_CONFIG) : false, out locked, ConnectMode.OpenPortPreableGetVersion);
        }

        /// <summary>
        /// Below version 206 nothing is written, yet a working connection still returns true.
        /// </summary>
        public bool SetConfigLock_OpenClose(bool locked)
        {
            return SerialPortOpenRunClose(() =>
            {
                if ((int)CompatibleVersion >= 206) WriteSingleCoil(CoilBits.WRITING_PROTECT_CONFIG, locked);
            }, ConnectMode.OpenPortPreableGetVersion);
        }
        /// <summary>
        /// The Unsaved_User_Data state bit exists from 206; earlier versions are reported as having
        /// nothing unsaved.
        /// </summary>
        public bool GetUnsafedUDFStatus_OpenClose(out bool UdfHasunsafedData)
        {
            return SerialPortOpenRunClose(() => ((int)CompatibleVersion >= 206) ? ReadStateBits(StateBits.Unsaved_User_Data) : false, out UdfHasunsafedData, ConnectMode.OpenPortPreableGetVersion);
        }
        public bool WaitForUnsafedUDFGetCleared_OpenClose()
        {
            bool waitOK;
            // Polls the unsaved flag every 100 ms for up to 11000 ms until it reads false,
            // reporting the remaining seconds; versions below 206 count as already saved.
            bool ret = SerialPortOpenRunClose(() => ((int)CompatibleVersion >= 206) ? WaitFor(() => ReadStateBits(StateBits.Unsaved_User_Data), false, 11000, (TimeSpan timeLeft) => { OnStatusUpdate("Waiting for user config gets saved before reading it. Time out in " + timeLeft.TotalSeconds.ToString("0 s")); }) : true, out waitOK, ConnectMode.OpenPortPreableGetVersion);
            return (ret && waitOK);
        }
        /// <summary>
        /// Below version 219 there is no firmware lock coil and false is reported.
        /// </summary>
        public bool ReadFirmwareLock_OpenClose(out bool locked)
        {
            bool ret, locked1;
            ret = SerialPortOpenRunClose(() => ((int)CompatibleVersion >= 219) ? ReadCoilBits(CoilBits.FIRMWARE_LOCKED) : false, out locked1, ConnectMode.OpenPortPreableGetVersion);
            locked = locked1;
            return ret;
        }
        /// <summary>
        /// The out value is the state before clearing, so true means the firmware was locked and
        /// has just been unlocked.
        /// </summary>
        public bool ReadAndClearFirmwareLocked_OpenClose(out bool locked)
        {
            OnStatusUpdate("Checking if firmware is locked");
            bool ret,locked1;
            ret = SerialPortOpenRunClose(() => {
                if((int)CompatibleVersion >= 219){
                bool readCoil=ReadCoilBits(CoilBits.FIRMWARE_LOCKED);
                    if(readCoil){
                        WriteSingleCoil(CoilBits.FIRMWARE_LOCKED,false);
                        OnStatusUpdate("Unlock Firmware");
                    }
                    return readCoil;
                }else{return false;}}, out locked1, ConnectMode.OpenPortPreableGetVersion);

            locked=locked1;
            return ret;
        }
       /// <summary>
       /// Returns the connection result only; the inner flag saying whether a lock was written
       /// (false below version 219) is not passed on.
       /// </summary>
       public bool LockTheFirmware_OpenClose()
        {
            bool ret,loack;
            ret = SerialPortOpenRunClose(() => {
                if((int)CompatibleVersion >= 219){
                    WriteSingleCoil(CoilBits.FIRMWARE_LOCKED,true);
                    OnStatusUpdate("Lock Firmware");
                    return true;
                }else{return false;}}, out loack, ConnectMode.OpenPortPreableGetVersion);

             return ret;
        }
        /// <summary>
        /// MOC_In_Bootloader exists from version 250; aocInBoot-style masking with ret makes the
        /// out value false whenever the connection failed.
        /// </summary>
        public bool CheckIfMOCInBootloader_OpenClose(out bool mocInBoot)
        {
            bool ret, inBootloader;
            ret = SerialPortOpenRunClose(() => ((int)CompatibleVersion >= 250) ? ReadStateBits(StateBits.MOC_In_Bootloader) : false, out inBootloader, ConnectMode.OpenPortPreableGetVersion);
            mocInBoot = inBootloader & ret;
            return ret;
        }

        /// <summary>
        /// Opens the port without Preamble or version read, so the first traffic is the bootloader
        /// probe at slave 248; a failed probe also yields false in aocInBoot.
        /// </summary>
        public bool CheckIfAOCInBootloader_OpenClose(out bool aocInBoot)
        {
            OnStatusUpdate("Validating firmware compatibility");
            bool ret, inBootloader;
            ret = SerialPortOpenRunClose(IsInBootloader, MCU.AOC, out inBootloader, ConnectMode.OpenPort);
            aocInBoot = inBootloader & ret;
            return ret;
        }

        /// <summary>
        /// Calls testFunction repeatedly, pausing 100 ms between reads (1 ms when under 100 ms
        /// remain) and passing the remaining time to timeCallback, until it returns expectedValue,
        /// the deadline passes or cancellation is requested; exceptions from testFunction
        /// propagate.
        /// </summary>
        private bool WaitFor<T>(Func<T> testFunction, T expectedValue, int timeout_ms, Action<TimeSpan> timeCallback = null) where T : IComparable
        {
            DateTime waitTimeOut = DateTime.UtcNow.AddMilliseconds(timeout_ms);
            T read;
            DateTime startTime;
            do
            {
                startTime = DateTime.UtcNow;
                var timeLeft = waitTimeOut - startTime;
                read = testFunction();
                // The deadline is compared with the start time of each pass, so one more read
                // happens when a pass begins just before timeout_ms is reached.
                if (timeLeft.TotalMilliseconds > 100)
                {
                    Delays.accurateSleep(100);
                }
                else if (timeLeft.TotalMilliseconds > 1)
                {
                    Delays.accurateSleep(1);
                }
                if (timeCallback != null)
                {
                    timeCallback(timeLeft);
                }
            } while (!expectedValue.Equals(read) && waitTimeOut >= startTime && !CancellationPending);

            // The result is taken from the last read, so a match on the final pass still counts
            // after the deadline.
            return expectedValue.Equals(read);
        }
        #endregion



        /// <summary>
        /// Maps each target to its hardware location value: 0, 0xFFFF or 0xFFFE; any other MCU
        /// value throws.
        /// </summary>
        private static ushort GetHardwareLocationNumber(MCU target)
        {
            switch (target)
            {
                case MCU.AOC: return 0;
                case MCU.MOC: return 0xFFFF;
                case MCU.GOC: return 0xFFFE;
            }
            throw new Exception("Unknown target: " + target.ToString());
        }

        /// <summary>
        /// Reads the location register first and writes only when it differs, pausing 100 ms after
        /// a change; an unchanged location costs a single read.
        /// </summary>
        private void SetHardwareLocation(ushort hwLocation)
        {
            log.Debug("SetHardwareLocation:" + hwLocation);
            if (ReadHoldingRegister(HoldingRegister.HWCLocation) != hwLocation)
            {
                WriteSingleRegister(HoldingRegister.HWCLocation, hwLocation);
                System.Threading.Thread.Sleep(100);

            }

        }

        #region modBus
        /// <summary>
        /// Returns true only when the configured COM port exists and the shared ModBusPort is built
        /// and open; an already open port is reused as it is, while a newly opened one gets a 1000
        /// ms read and 500 ms write timeout.
        /// </summary>
        public bool SerialPortOpen()
        {
            bool ret = false;
            bool failure = false;
            string[] ports;
            try
            {
                // Any failure to enumerate serial ports just reports false, without a status
                // message.
                ports = SerialPort.GetPortNames();
            }
            catch
            {
                return false;
            }
            if (ports.Contains(port.ComPort))
            {
                // The instance is created once with 8 data bits and the config.Port settings;
                // later calls keep it, so later changes to config.Port do not reach it here.
                if (modbusPort == null)
                {
                    try
                    {
                        modbusPort = new ModBusPort(port.ModBusID, port.ComPort, port.BaudRate, port.parity, 8, port.stopBits);
                    }
                    catch (Exception ex)
                    {
                        // Argument, I/O and access errors while building the port become a status
                        // error; any other exception type is rethrown.
                        if (ex is UnauthorizedAccessException || ex is IOException || ex is ArgumentOutOfRangeException ||
                            ex is ArgumentException || ex is InvalidOperationException || ex is ArgumentNullException)
                        {
                            failure = true;
                            OnStatusUpdate("Can not access ComPort : " + port.ComPort, 0, true);
                            log.Error(this, ex);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                if (!failure)
                {
                    try
                    {
                        if (modbusPort.IsOpen)
                        {
                            ret = true;
                        }
                        else
                        {
                            modbusPort.ReadTimeout = 1000;
                            modbusPort.WriteTimeout = 500;
                            modbusPort.DiscardNull = false;
                            modbusPort.Open();
                            log.Debug("Open port   : " + modbusPort.PortName);
                            log.Debug("Baud rate   : " + modbusPort.BaudRate);
                            log.Debug("Parity      : " + modbusPort.Parity);
                            log.Debug("Stop bits   : " + modbusPort.StopBits);
                            log.Debug("ModbusID    : " + modbusPort.ModBusSlaveAddress);
                            log.Debug("ReadTimeout : " + modbusPort.ReadTimeout);

                            ret = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Open failures of these types are reported and the port closed; others
                        // are rethrown after nothing else happens.
                        if (ex is UnauthorizedAccessException || ex is ArgumentOutOfRangeException ||
                            ex is ArgumentException || ex is IOException || ex is InvalidOperationException)
                        {
                            OnStatusUpdate("Can not open ComPort : " + port.ComPort, 0, true);
                            log.Error(ex);
                        }
                        else
                        {
                            throw;
                        }
                        modbusPort.Close();
                    }
                }
            }
            else
            {
                OnStatusUpdate("Can not find ComPort : " + port.ComPort, 0, true);
            }
            if (ret)
            {
                return !failure;
            }
            return false;
        }
        /// <summary>
        /// Clears the password and close if open
        /// </summary>
        public void SerialPortClose(bool clearPassword = true)
        {
            // Clears the password only when the port is open and clearPassword is set; a failure
            // is logged and the port closed anyway, without rethrowing.
            if (modbusPort != null)
            {
                if (modbusPort.IsOpen & clearPassword)
                {
                    try
                    {
                        ClearPassword();
                    }
                    catch (Exception ex_clear)
                    {
                        log.Warn("SerialPortClose : Can not clear password");
                        log.Debug(ex_clear);
                        modbusPort.Close();
                    }
                }
                modbusPort.Close();
            }
        }


        /// <summary>
        /// Each SerialPortOpenRunClose overload wraps its action or function into the four-argument
        /// Func form, filling unused arguments with null and discarding the null result of actions.
        /// </summary>
        private bool SerialPortOpenRunClose(Action action, ConnectMode connectMode)
        {
            object res;
            return SerialPortOpenRunClose((object a) => { action(); return null; }, null, out res, connectMode);
        }

        private bool SerialPortOpenRunClose<TArg>(Action<TArg> action, TArg arg, ConnectMode connectMode)
        {
            object res;
            return SerialPortOpenRunClose((TArg a) => { action(a); return null; }, arg, out res, connectMode);
        }

        private bool SerialPortOpenRunClose<TArg1, TArg2>(Action<TArg1, TArg2> action, TArg1 arg1, TArg2 arg2, ConnectMode connectMode)
        {
            object res;
            return SerialPortOpenRunClose((TArg1 a1, TArg2 a2) => { action(a1, a2); return null; }, arg1, arg2, out res, connectMode);
        }

        private bool SerialPortOpenRunClose<TArg1, TArg2, TArg3>(Action<TArg1, TArg2, TArg3> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, ConnectMode connectMode)
        {
            object res;
            return SerialPortOpenRunClose((TArg1 a1, TArg2 a2, TArg3 a3) => { action(a1, a2, a3); return null; }, arg1, arg2, arg3, out res, connectMode);
        }

        private bool SerialPortOpenRunClose<TArg1, TArg2, TArg3, TArg4>(Action<TArg1, TArg2, TArg3, TArg4> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, TArg4 arg4, ConnectMode connectMode)
        {
            object res;
            return SerialPortOpenRunClose((TArg1 a1, TArg2 a2, TArg3 a3, TArg4 a4) => { action(a1, a2, a3, a4); return null; }, arg1, arg2, arg3, arg4, out res, connectMode);
        }

        /// <summary>
        /// Functions without arguments get three null placeholders so they can use the
        /// three-argument overload, which adds a fourth.
        /// </summary>
        private bool SerialPortOpenRunClose<TResult>(Func<TResult> func, out TResult data, ConnectMode connectMode)
        {
            return SerialPortOpenRunClose<object, object, object, TResult>((a1, a2, a3) => func(), null, null, null, out data, connectMode);
        }

        private bool SerialPortOpenRunClose<TArg, TResult>(Func<TArg, TResult> func, TArg arg, out TResult data, ConnectMode connectMode)
        {
            return SerialPortOpenRunClose<TArg, object, object, TResult>((a1, a2, a3) => func(a1), arg, null, null, out data, connectMode);
        }

        private bool SerialPortOpenRunClose<TArg1, TArg2, TResult>(Func<TArg1, TArg2, TResult> func, TArg1 arg1, TArg2 arg2, out TResult data, ConnectMode connectMode)
        {
            return SerialPortOpenRunClose((TArg1 a1, TArg2 a2, object a3) => func(a1, a2), arg1, arg2, null, out data, connectMode);
        }

        private bool SerialPortOpenRunClose<TArg1, TArg2, TArg3, TResult>(Func<TArg1, TArg2, TArg3, TResult> func, TArg1 arg1, TArg2 arg2, TArg3 arg3, out TResult data, ConnectMode connectMode)
        {
            return SerialPortOpenRunClose((TArg1 a1, TArg2 a2, TArg3 a3, object a4) => func(a1, a2, a3), arg1, arg2, arg3, null, out data, connectMode);
        }

        /// <summary>
        /// Flags for the connection steps: OpenPort opens the serial port, Preable runs Preamble,
        /// GetVersion runs GetMCV_Version; the combined values apply them in that order.
        /// </summary>
        [Flags]
        private enum ConnectMode
        {
            OpenPort = 1,
            Preable = 2,
            GetVersion = 4,
            OpenPortPreable = OpenPort | Preable,
            OpenPortPreableGetVersion = OpenPort | Preable | GetVersion
        }
        /// <summary>
        /// Each step runs only when the previous one succeeded; a mode without OpenPort returns
        /// false at once because ret stays false.
        /// </summary>
        private bool SerialPortOpenRunClose_Connect(ConnectMode connectMode)
        {
            bool ret = false;
            if (connectMode.HasFlag(ConnectMode.OpenPort))
            {
                ret = SerialPortOpen();
            }
            if (ret && connectMode.HasFlag(ConnectMode.Preable))
            {
                ret = Preamble();
            }
            if (ret && connectMode.HasFlag(ConnectMode.GetVersion))
            {
                ret = GetMCV_Version();
            }
            return ret;
        }

        /// <summary>
        /// Fills data with a placeholder first (a zero-length array, a new instance via a public
        /// parameterless constructor, or the default value), connects as connectMode says, runs
        /// func through SerialPortRun and closes; "Ready" is reported whether or not the call
        /// worked.
        /// </summary>
        private bool SerialPortOpenRunClose<TArg1, TArg2, TArg3, TArg4, TResult>(Func<TArg1, TArg2, TArg3, TArg4, TResult> func, TArg1 arg1, TArg2 arg2, TArg3 arg3, TArg4 arg4, out TResult data, ConnectMode connectMode)
        {
            bool ret = false;
            var tmpType = typeof(TResult);
            if (tmpType.IsArray)
            {
                data = (TResult)(object)Array.CreateInstance(tmpType.GetElementType(), 0);
            }
            else if (tmpType.IsClass)
            {
                data = (TResult)Activator.CreateInstance(tmpType);
            }
            else
            {
                data = default(TResult);
            }

            // The finally closes even when SerialPortRun rethrows an unexpected exception, and the
            // close after it covers connections that failed before the try.
            if (SerialPortOpenRunClose_Connect(connectMode))
            {
                try
                {
                    ret = SerialPortRun(func, arg1, arg2, arg3, arg4, out data);
                }
                finally
                {
                    SerialPortClose();
                }
            }
            SerialPortClose();
            OnStatusUpdate("Ready");
            return ret;
        }

        /// <summary>
        /// Scans with a separate ModBusPort that never touches modbusPort: every baud rate, parity,
        /// stop bits and id combination is probed with the chosen read until one answers, the order
        /// following the arrays in lscan.
        /// </summary>
        public bool ModbusFindDevice(ScanSettings lscan)
        {
            bool found = false;
            if (!SerialPort.GetPortNames().Contains(lscan.PortName))
            {
                OnStatusUpdate("ComPortNotFound:'" + lscan.PortName + "'", 0, true);
                return false;
            }
            if (lscan.Baudrates == null || lscan.Baudrates.Length == 0)
            {
                OnStatusUpdate("No baud rate defined", 0, true);
                return false;
            }
            if (lscan.Parities == null || lscan.Parities.Length == 0)
            {
                OnStatusUpdate("No parities defined", 0, true);
                return false;
            }
            if (lscan.StopBits == null || lscan.StopBits.Length == 0)
            {
                OnStatusUpdate("No stop bits defined", 0, true);
                return false;
            }
            // The constructor needs some port name; the real one is assigned right after.
            var scanPort = new ModBusPort(0, "COM1", 38400, Parity.None, 8, StopBits.One);
            scanPort.PortName = lscan.PortName;
            scanPort.ReadTimeout = lscan.ReadTimeout;
            scanPort.Retries = lscan.Retries;
            // Up to 20 open attempts follow one another with no pause; if none works the IsOpen
            // check below returns false.
            int openRetries = 0;
            while (openRetries < 20)
            {
                try
                {
                    scanPort.Open();
                    break;
                }
                catch (Exception)
                {
                    openRetries++;
                }
            }
            // Total for progress, for example 2 baud rates, 3 parities, 2 stop bit settings and 10
            // ids give 120 probes.
            int total = lscan.Baudrates.Length * lscan.Parities.Length * lscan.StopBits.Length * lscan.IDs.Length;
            int count = 0;
            int readTimeoutSave = scanPort.ReadTimeout;
            bool longTimeoutUsed = false;
            if (!scanPort.IsOpen)
            {
                return false;
            }
            OnStatusUpdate("starting search....");
            foreach (int baudrate in lscan.Baudrates)
            {
                if (found || CancellationPending) break;
                scanPort.BaudRate = baudrate;
                foreach (Parity parity in lscan.Parities)
                {
                    if (found || CancellationPending) break;
                    scanPort.Parity = parity;
                    foreach (StopBits stopBits in lscan.StopBits)
                    {
                        if (found || CancellationPending) break;
                        scanPort.StopBits = stopBits;
                        // After each serial setting change the buffer is cleared and one read is
                        // sent with its result ignored, before the per-id probes start.
                        scanPort.ClearBuffer();
                        try
                        {
                            scanPort.ReadCoilBits(0);
                        }
                        catch
                        {
                        }
                        for (int j = 0; j < lscan.IDs.Length; count++, j++)
                        {
                            byte id = lscan.IDs[j];
                            scanPort.ModBusSlaveAddress = id;
                            // Id 1 gets a 3000 ms timeout only the first time it is probed in the
                            // whole scan; all other probes use the timeout from lscan.
                            if (id == 1 && !longTimeoutUsed)
                            {
                                scanPort.ReadTimeout = 3000;
                                longTimeoutUsed = true;
                            }
                            else
                            {
                                scanPort.ReadTimeout = readTimeoutSave;
                            }
                            if (CancellationPending)
                            {
                                break;
                            }
                            OnStatusUpdate(string.Format("searching on id: {0}: baudrate:{1} parity: {2} stopbits: {3}", scanPort.ModBusSlaveAddress, scanPort.BaudRate, scanPort.Parity, scanPort.StopBits), count, total, false);
                            try
                            {
                                // Any answer without an exception counts as found, whatever value
                                // was read.
                                switch (lscan.checkmethod)
                                {
                                    case CheckMethod.ReadFirstCoil:
                                        scanPort.ReadCoilBits(0);
                                        break;
                                    case CheckMethod.ReadFirstStat:
                                        scanPort.ReadStateBits(0);
                                        break;
                                    case CheckMethod.ReadFirstHolding:
                                        scanPort.ReadHoldingRegister(0);
                                        break;
                                    case CheckMethod.ReadFirstInput:
                                        scanPort.ReadInputRegister(0);
                                        break;
                                }
                                OnStatusUpdate(string.Format("Found device; id: {0}: baudrate:{1} parity: {2} stopbits: {3}", scanPort.ModBusSlaveAddress, scanPort.BaudRate, scanPort.Parity, scanPort.StopBits));
                                found = true;
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                            // Reached only after a successful probe; found then also stops the
                            // three outer loops at their checks.
                            break;
                        }
                    }
                }
            }
            if (!found)
            {
                OnStatusUpdate("No configuration found.", 0, true);
            }
            scanPort.Close();
            return found;
        }

        /// <summary>
        /// Each SerialPortRun overload wraps its action or function into the four-argument Func
        /// form, like the SerialPortOpenRunClose family, but opens nothing.
        /// </summary>
        private bool SerialPortRun(Action action)
        {
            object res;
            return SerialPortRun((object a) => { action(); return null; }, null, out res);
        }

        private bool SerialPortRun<TArg>(Action<TArg> action, TArg arg)
        {
            object res;
            return SerialPortRun((TArg a) => { action(a); return null; }, arg, out res);
        }

        private bool SerialPortRun<TArg1, TArg2>(Action<TArg1, TArg2> action, TArg1 arg1, TArg2 arg2)
        {
            object res;
            return SerialPortRun((TArg1 a1, TArg2 a2) => { action(a1, a2); return null; }, arg1, arg2, out res);
        }

        private bool SerialPortRun<TArg1, TArg2, TArg3>(Action<TArg1, TArg2, TArg3> action, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            object res;
            return SerialPortRun((TArg1 a1, TArg2 a2, TArg3 a3) => { action(a1, a2, a3); return null; }, arg1, arg2, arg3, out res);
        }

        private bool SerialPortRun<TArg1, TArg2, TArg3, TArg4>(Action<TArg1, TArg2, TArg3, TArg4> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, TArg4 arg4)
        {
            object res;
            return SerialPortRun((TArg1 a1, TArg2 a2, TArg3 a3, TArg4 a4) => { action(a1, a2, a3, a4); return null; }, arg1, arg2, arg3, arg4, out res);
        }

        private bool SerialPortRun<TResult>(Func<TResult> func, out TResult data)
        {
            return SerialPortRun<object, object, object, TResult>((a1, a2, a3) => func(), null, null, null, out data);
        }

        private bool SerialPortRun<TArg, TResult>(Func<TArg, TResult> func, TArg arg, out TResult data)
        {
            return SerialPortRun<TArg, object, object, TResult>((a1, a2, a3) => func(a1), arg, null, null, out data);
        }

        private bool SerialPortRun<TArg1, TArg2, TResult>(Func<TArg1, TArg2, TResult> func, TArg1 arg1, TArg2 arg2, out TResult data)
        {
            return SerialPortRun((TArg1 a1, TArg2 a2, object a3) => func(a1, a2), arg1, arg2, null, out data);
        }

        private bool SerialPortRun<TArg1, TArg2, TArg3, TResult>(Func<TArg1, TArg2, TArg3, TResult> func, TArg1 arg1, TArg2 arg2, TArg3 arg3, out TResult data)
        {
            return SerialPortRun((TArg1 a1, TArg2 a2, TArg3 a3, object a4) => func(a1, a2, a3), arg1, arg2, arg3, null, out data);
        }

        /// <summary>
        /// Fills data with the same kind of placeholder as SerialPortOpenRunClose, then calls func
        /// on the current port; a timeout, Modbus error, package error or unsupported response is
        /// reported as a status error and returns false with the placeholder left in data, and
        /// every other exception is rethrown.
        /// </summary>
        private bool SerialPortRun<TArg1, TArg2, TArg3, TArg4, TResult>(Func<TArg1, TArg2, TArg3, TArg4, TResult> func, TArg1 arg1, TArg2 arg2, TArg3 arg3, TArg4 arg4, out TResult data)
        {
            bool ret = false;
            var tmpType = typeof(TResult);
            if (tmpType.IsArray)
            {
                data = (TResult)(object)Array.CreateInstance(tmpType.GetElementType(), 0);
            }
            else if (tmpType.IsClass)
            {
                data = (TResult)Activator.CreateInstance(tmpType);
            }
            else
            {
                data = default(TResult);
            }

            try
            {
                data = func(arg1, arg2, arg3, arg4);
                ret = true;
            }
            catch (Exception ex)
            {
                if (ex is TimeoutException)
                {
                    OnStatusUpdate("Can not connect to device", 0, true);
                }
                else if (ex is ModbusException)
                {
                    var mex = ex as ModbusException;
                    OnStatusUpdate("Slave error code : " + mex.SlaveExceptionCode.ToString(), 0, true);
                }
                else if (ex is PackageException)
                {
                    var pex = ex as PackageException;
                    OnStatusUpdate("Package error code : " + pex.ErrorType.ToString(), 0, true);
                }
                else if (ex is NotImplementedException)
                {
                    OnStatusUpdate("Received unsupported response", 0, true);
                    log.Debug(ex);
                }
                else
                {
                    throw;
                }
            }
            return ret;
        }

        /// <summary>
        /// Names of defined passwords are logged in clear, undefined values as "****"; without
        /// writeThrough the register is read first and written only when it differs, and each write
        /// is followed by a 100 ms pause.
        /// </summary>
        private void SetPassword(PASSWORDS password, bool writeThrough = false)
        {
            log.Debug("Write password : " + (Enum.IsDefined(typeof(PASSWORDS), password) ? password.ToString() : "****"));
            ushort currentPassword = 0;
            if (!writeThrough)
            {
                currentPassword = ReadHoldingRegister(HoldingRegister.Password);
            }
            if (writeThrough || currentPassword != (ushort)password)
            {
                WriteSingleRegister(HoldingRegister.Password, (ushort)password);
                // The pause follows every actual write; a password that was already set costs one
                // read and no delay.
                Delays.accurateSleep(100);
            }
        }

        /// <summary>
        /// Always writes NONE without reading back, so Preamble uses this call as its connectivity
        /// test.
        /// </summary>
        private void ClearPassword()
        {
            log.Debug("Clear password");
            SetPassword(PASSWORDS.NONE, true);
        }

        /// <summary>
        /// Input for ModbusFindDevice: the port name plus the lists of baud rates, parities, stop
        /// bits and ids to combine, the probe read to use, and the read timeout and retries for the
        /// scan port.
        /// </summary>
        public struct ScanSettings
        {
            public string PortName;
            public int[] Baudrates;
            public Parity[] Parities;
            public StopBits[] StopBits;
            public CheckMethod checkmethod;
            public byte[] IDs;
            public int ReadTimeout;
            public int Retries;
        }

        /// <summary>
        /// Which first-item read ModbusFindDevice uses as its probe: coil, state bit, holding
        /// register or input register.
        /// </summary>
        public enum CheckMethod
        {
            ReadFirstCoil,
            ReadFirstStat,
            ReadFirstHolding,
            ReadFirstInput,
        }

        /// <summary>
        /// Coil, state bit, holding register and input register counts for one software version;
        /// they size the block reads and the IsCompatible probes.
        /// </summary>
        internal struct MCVVersionInfo
        {
            public Version_t Version;
            public ushort CoilCount;
            public ushort StatusBitCount;
            public ushort HoldingRegisterCount;
            public ushort InputRegisterCount;
        }

        /// <summary>
        /// Must stay sorted by ascending version, because GetIndexFromVersion stops at the last
        /// entry not above the requested version; the counts are not monotonic, for example 230
        /// lists fewer coils than 226.
        /// </summary>
        internal static readonly MCVVersionInfo[] MCVVersionInfoMatix = new MCVVersionInfo[]{
            new MCVVersionInfo() { Version = (Version_t)202, CoilCount = 14, StatusBitCount = 26, HoldingRegisterCount = 39, InputRegisterCount = 28 },
            new MCVVersionInfo() { Version = (Version_t)203, CoilCount = 17, StatusBitCount = 27, HoldingRegisterCount = 39, InputRegisterCount = 30 },
            new MCVVersionInfo() { Version = (Version_t)205, CoilCount = 18, StatusBitCount = 27, HoldingRegisterCount = 39, InputRegisterCount = 30 },
            new MCVVersionInfo() { Version = (Version_t)206, CoilCount = 19, StatusBitCount = 28, HoldingRegisterCount = 39, InputRegisterCount = 31 },
            new MCVVersionInfo() { Version = (Version_t)207, CoilCount = 20, StatusBitCount = 28, HoldingRegisterCount = 39, InputRegisterCount = 34 },
            new MCVVersionInfo() { Version = (Version_t)208, CoilCount = 20, StatusBitCount = 29, HoldingRegisterCount = 39, InputRegisterCount = 34 },
            new MCVVersionInfo() { Version = (Version_t)210, CoilCount = 23, StatusBitCount = 29, HoldingRegisterCount = 39, InputRegisterCount = 34 },
            new MCVVersionInfo() { Version = (Version_t)211, CoilCount = 23, StatusBitCount = 29, HoldingRegisterCount = 39, InputRegisterCount = 34 },
            new MCVVersionInfo() { Version = (Version_t)212, CoilCount = 23, StatusBitCount = 29, HoldingRegisterCount = 39, InputRegisterCount = 34 },
            new MCVVersionInfo() { Version = (Version_t)213, CoilCount = 31, StatusBitCount = 29, HoldingRegisterCount = 54, InputRegisterCount = 34 },
            new MCVVersionInfo() { Version = (Version_t)216, CoilCount = 34, StatusBitCount = 32, HoldingRegisterCount = 54, InputRegisterCount = 40 },

            new MCVVersionInfo() { Version = (Version_t)219, CoilCount = 35, StatusBitCount = 32, HoldingRegisterCount = 56, InputRegisterCount = 40 },
            new MCVVersionInfo() { Version = (Version_t)220, CoilCount = 35, StatusBitCount = 32, HoldingRegisterCount = 56, InputRegisterCount = 41 },
            new MCVVersionInfo() { Version = (Version_t)226, CoilCount = 35, StatusBitCount = 32, HoldingRegisterCount = 56, InputRegisterCount = 41 },

            new MCVVersionInfo() { Version = (Version_t)230, CoilCount = 34, StatusBitCount = 34, HoldingRegisterCount = 54, InputRegisterCount = 34 },
            new MCVVersionInfo() { Version = (Version_t)250, CoilCount = 37, StatusBitCount = 33, HoldingRegisterCount = 60, InputRegisterCount = 42 },
            new MCVVersionInfo() { Version = (Version_t)251, CoilCount = 37, StatusBitCount = 40, HoldingRegisterCount = 60, InputRegisterCount = 48 },
            new MCVVersionInfo() { Version = (Version_t)400, CoilCount = 40, StatusBitCount = 41, HoldingRegisterCount = 68, InputRegisterCount = 61 }
        };

        /// <summary>Software versions named by release, compared with the drive's Version_t</summary>
        public struct MCV_Version_t
        {
            /// <summary>
            /// Named versions for comparisons: 216, 250 and 400; the implicit conversions let them
            /// be mixed with Version_t and ushort values.
            /// </summary>
            public static readonly MCV_Version_t v16_1_Minior = (Version_t)216;
            public static readonly MCV_Version_t v17_0_Major = (Version_t)250;
            public static readonly MCV_Version_t v17_3_Minor = (Version_t)400;
            public Version_t Version;
            public static implicit operator MCV_Version_t(Version_t version) { return new MCV_Version_t { Version = version }; }
            public static implicit operator ushort(MCV_Version_t version) { return version.Version; }
        }

        /// <summary>
        /// Set only by GetMCV_Version, either to the version read or to the result of
        /// FindCompatible; it sizes the block reads and gates version-dependent features.
        /// </summary>
        public Version_t CompatibleVersion { get; private set; }

        /// <summary>
        /// The raw AOC software version as read, kept even when CompatibleVersion was chosen by
        /// probing.
        /// </summary>
        public Version_t ActualVersion { get; private set; }

        /// <summary>
        /// Counts come from the table row for CompatibleVersion, so they are only meaningful after
        /// GetMCV_Version has run on this connection.
        /// </summary>
        public ushort CoilCount { get { return GetCoilCount(CompatibleVersion, 0); } }
        public ushort StateBitCount { get { return GetStateBitCount(CompatibleVersion, 0); } }
        public ushort InputRegisterCount { get { return GetInputRegisterCount(CompatibleVersion, 0); } }
        public ushort HoldingRegisterCount { get { return GetHoldingRegisterCount(CompatibleVersion, 0); } }
        public bool IsDebugVersion { get { return CompatibleVersion.IsDebugVersion; } }
        public bool HasProductID { get { return GetHasProductID(CompatibleVersion); } }
        /// <summary>
        /// Reads AOC_SW_VERSION with one retry; debug builds and versions whose last registers
        /// cannot be read are matched to a table entry by probing the device; on failure both
        /// versions keep their previous values and the retry count is restored either way.
        /// </summary>
        public bool GetMCV_Version()
        {
            int retrySave = modbusPort.Retries;
            modbusPort.Retries = 1;
            ushort rawVersion;
            bool success = SerialPortRun(ReadInputRegister, InputRegister.AOC_SW_VERSION, out rawVersion);
            if (success)
            {
                ActualVersion = rawVersion;
                if (ActualVersion.IsDebugVersion)
                {
                    log.Info("Is debug version, trying to figure out how many register are accessible");
                    CompatibleVersion = FindCompatible();
                    log.Info("Driver software is compatible to version : " + CompatibleVersion.ToString());
                }
                else
                {
                    // A released version whose last coil, state bit and registers answer is used
                    // as is.
                    if (IsCompatible(ActualVersion))
                    {
                        CompatibleVersion = ActualVersion;
                    }
                    else
                    {
                        log.Warn("Version infomation mismatch");

                        CompatibleVersion = FindCompatible();
                        log.Info("Driver software is compatible to version : " + CompatibleVersion.ToString());
                    }
                }
            }
            modbusPort.Retries = retrySave;
            return success;
        }
        /// <summary>
        /// Reads the last coil, state bit, holding and input register that the given version should
        /// have, at address count - 1, for example 213 reads coil 30, state bit 28, holding
        /// register 53 and input register 33; only an illegal-address reply makes it false, any
        /// other error leaves the answer true.
        /// </summary>
        private bool IsCompatible(Version_t ver)
        {
            try
            {
                modbusPort.ReadCoilBits((ushort)(GetCoilCount(ver) - 1));
                modbusPort.ReadStateBits((ushort)(GetStateBitCount(ver) - 1));
                modbusPort.ReadHoldingRegister((ushort)(GetHoldingRegisterCount(ver) - 1));
                modbusPort.ReadInputRegister((ushort)(GetInputRegisterCount(ver) - 1));
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ModbusException) && ((ModbusException)ex).SlaveExceptionCode == ModbusExceptionType.ILLEGAL_DATA_ADDRESS)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Same rule as IsCompatible: only an illegal-address reply means no product id, any other
        /// outcome counts as readable.
        /// </summary>
        private bool CanReadProductId()
        {
            try
            {
                modbusPort.GetProductId();
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ModbusException) && ((ModbusException)ex).SlaveExceptionCode == ModbusExceptionType.ILLEGAL_DATA_ADDRESS)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Walks the table from newest to oldest and stops at the first compatible entry; it is
        /// returned only when that version has a product id and the device answers the product id
        /// read, otherwise 0xd1 is returned, and the default Version_t when no entry fits.
        /// </summary>
        private Version_t FindCompatible()
        {
            for (int i = MCVVersionInfoMatix.Length - 1; i >= 0; i--)
            {
                if (IsCompatible(MCVVersionInfoMatix[i].Version))
                {
                    //special case AOC210 <= read ID
                    if (GetHasProductID(MCVVersionInfoMatix[i].Version) && CanReadProductId())
                        return MCVVersionInfoMatix[i].Version;
                    else
                        return (Version_t)0xd1;
                }
            }
            return new Version_t();
        }

        public bool GetAOC_Version_OpenClose(out Version_t ver)
        {
            ushort rawVersion;
            bool success = SerialPortOpenRunClose<InputRegister, ushort>(ReadInputRegister, InputRegister.AOC_SW_VERSION, out rawVersion, ConnectMode.OpenPortPreable);
            ver = rawVersion;
            return success;
        }
        /// <summary>
        /// Gives the index of the last table entry whose version is not above ver, for example 215
        /// maps to the 213 row and 500 to the 400 row, while versions below 202 map to index 0;
        /// debug versions use compatibleVersion or, when that is 0, the first table version.
        /// </summary>
        internal static int GetIndexFromVersion(Version_t ver, ushort compatibleVersion = 0)
        {
            int i = 0; int count = MCVVersionInfoMatix.Length;
            if (ver.IsDebugVersion)
            {
                return (compatibleVersion != 0) ? GetIndexFromVersion(new Version_t(compatibleVersion)) : GetIndexFromVersion(GetFirstVersion());
            }
            while ((i + 1 < count) && (ver >= MCVVersionInfoMatix[i + 1].Version))
            {
                i++;
            }
            return i;
        }
        public static ushort GetCoilCount(Version_t ver, ushort compatibleVersion = 0)
        {
            return MCVVersionInfoMatix[GetIndexFromVersion(ver, compatibleVersion)].CoilCount;
        }
        public static ushort GetStateBitCount(Version_t ver, ushort compatibleVersion = 0)
        {
            return MCVVersionInfoMatix[GetIndexFromVersion(ver, compatibleVersion)].StatusBitCount;
        }
        public static ushort GetHoldingRegisterCount(Version_t ver, ushort compatibleVersion = 0)
        {
            return MCVVersionInfoMatix[GetIndexFromVersion(ver, compatibleVersion)].HoldingRegisterCount;
        }
        public static ushort GetInputRegisterCount(Version_t ver, ushort compatibleVersion = 0)
        {
            return MCVVersionInfoMatix[GetIndexFromVersion(ver, compatibleVersion)].InputRegisterCount;
        }
        /// <summary>
        /// Largest counts over all table rows, sizing buffers able to hold any version, for example
        /// 40 coils from the 400 row.
        /// </summary>
        internal static ushort GetCoilCountMax()
        {
            return MCVVersionInfoMatix.Select(i => i.CoilCount).Max();
        }
        internal static ushort GetStateBitCountMax()
        {
            return MCVVersionInfoMatix.Select(i => i.StatusBitCount).Max();
        }
        internal static ushort GetHoldingRegisterCountMax()
        {
            return MCVVersionInfoMatix.Select(i => i.HoldingRegisterCount).Max();
        }
        internal static ushort GetInputRegisterCountMax()
        {
            return MCVVersionInfoMatix.Select(i => i.InputRegisterCount).Max();
        }
        /// <summary>
        /// Lowest and highest versions in the table, 202 and 400 with the current rows.
        /// </summary>
        internal static Version_t GetFirstVersion()
        {
            return MCVVersionInfoMatix.Select(i => i.Version).Min();
        }
        internal static Version_t GetLastVersion()
        {
            return MCVVersionInfoMatix.Select(i => i.Version).Max();
        }
        /// <summary>
        /// Product ids are available from AOC version 210 on.
        /// </summary>
        static public bool GetHasProductID(Version_t ver)
        {
            return ((ushort)ver >= 210);
        }
        /// <summary>
        /// Maps the AOC version to the user data structure version: debug builds 5, below 213 gives
        /// 1, 220-249 gives 3, 250-399 gives 2 and 400 or later gives 4; 213-219 fall through to 0.
        /// </summary>
        static public ushort GetUsesUDFStructureVersionFromAOCVersion(Version_t AOCVersion)
        {
            if (AOCVersion.IsDebugVersion)
            {
                return 5;
            }
            else if ((ushort)AOCVersion < 213)
            {
                return 1;
            }
            else if (((ushort)AOCVersion >= 220) && ((ushort)AOCVersion <= 249))
            {
                return 3;
            }
            else if (((ushort)AOCVersion >= 250) && ((ushort)AOCVersion <= 399))
            {
                return 2;
            }
            else if ((ushort)AOCVersion >= 400)
            {
                //Can handle 3 and 4 aswell
                return 4;
            }
            return 0;
        }
        /// <summary>
        /// Maps the user data's internal version: 0 gives 0, 1-99 gives 2, 100-299 gives 1, 300-399
        /// gives 2, 400-499 gives 3, 500-599 gives 4, and 600 or more gives 5.
        /// </summary>
        static public ushort GetUsesUDFStructureVersionFromUDFVersion(ushort udfInternVersion)
        {
            if (udfInternVersion == 0)
            {
                return 0;
            }
            else if (udfInternVersion < 100)
            {
                return 2;
            }
            else if (udfInternVersion < 300)
            {
                return 1;
            }
            else if (udfInternVersion < 400)
            {
                return 2;
            }
            else if (udfInternVersion < 500)
            {
                return 3;
            }
            else if (udfInternVersion < 600)
            {
                return 4;
            }
            else if (udfInternVersion >= 600)
            {
                return 5;
            }
            return 0;
        }
        internal static bool IsDVI(ushort swVar)
        {
            return (swVar == (ushort)Product_ID.DVI);
        }
        public bool HasBACnet()
        {
            return HasBACnet(CompatibleVersion);
        }
        /// <summary>
        /// BACnet support starts with AOC version 250.
        /// </summary>
        public static bool HasBACnet(Version_t aocVersion)
        {
            return (ushort)aocVersion >= 250;
        }
        /// <summary>
        /// A GOC is assumed only when the AOC is version 250 or later and the GOC reports a
        /// non-zero version.
        /// </summary>
        public static bool HasGOC(Version_t aocVersion, Version_t gocVersion)
        {
            return (ushort)aocVersion >= 250 && (ushort)gocVersion > 0;
        }

        #region/////////////// Read / Write Coils, Holding  / Input Registers///////////////////
        /// <summary>
        /// Uses the GetVersion mode because the coil block length depends on CompatibleVersion.
        /// </summary>
        public bool GetCoilsBits_OpenClose(out Coils_t coils)
        {
            OnStatusUpdate("Read coils");
            return SerialPortOpenRunClose(ReadCoilBits, out coils, ConnectMode.OpenPortPreableGetVersion);
        }

        /// <summary>
        /// Sends the value that the snapshot holds at this offset.
        /// </summary>
        public void WriteSingleCoil(Coils_t coils, CoilBits offset)
        {
            WriteSingleCoil(offset, coils[offset]);
        }

        public void WriteSingleCoil(CoilBits offset, bool value)
        {
            modbusPort.WriteSingleCoil((ushort)offset, value);
        }

        /// <summary>
        /// The result is discarded, so callers learn of a failure only from the status event.
        /// </summary>
        public void WriteSingleCoil_OpenClose(CoilBits offset, bool value)
        {
            SerialPortOpenRunClose(WriteSingleCoil, offset, value, ConnectMode.OpenPortPreableGetVersion);
        }

        public void WriteCoils(CoilBits offset, bool[] array)
        {
            modbusPort.WriteCoils((ushort)offset, array);
        }

        public bool ReadCoilBits(CoilBits offset)
        {
            return modbusPort.ReadCoilBits((ushort)offset);
        }

        public bool[] ReadCoilBits(CoilBits offset, ushort count)
        {
            return modbusPort.ReadCoilBits((ushort)offset, count);
        }

        /// <summary>
        /// Reads CoilCount coils starting at MOTOR_ON_OFF in one request and wraps them for
        /// CompatibleVersion.
        /// </summary>
        public Coils_t ReadCoilBits()
        {
            return new Coils_t(CompatibleVersion, ReadCoilBits(CoilBits.MOTOR_ON_OFF, CoilCount));
        }

        public bool GetStatusBits_OpenClose(out StateBits_t status)
        {
            OnStatusUpdate("Read statusbits");
            return SerialPortOpenRunClose(ReadStateBits, out status, ConnectMode.OpenPortPreableGetVersion);
        }

        public bool ReadStateBits(StateBits offset)
        {
            return modbusPort.ReadStateBits((ushort)offset);
        }

        public bool[] ReadStateBits(StateBits offset, ushort count)
        {
            return modbusPort.ReadStateBits((ushort)offset, count);
        }

        /// <summary>
        /// Reads StateBitCount state bits from V_LO_Alarm in one request, sized for
        /// CompatibleVersion.
        /// </summary>
        public StateBits_t ReadStateBits()
        {
            return new StateBits_t(CompatibleVersion, ReadStateBits(StateBits.V_LO_Alarm, StateBitCount));
        }

        public bool GetHoldingRegister_OpenClose(out HoldingRegister_t holdReg)
        {
            OnStatusUpdate("Read holdingregisters");
            return SerialPortOpenRunClose(ReadHoldingRegister, out holdReg, ConnectMode.OpenPortPreableGetVersion);
        }

        public ushort ReadHoldingRegister(HoldingRegister offset)
        {
            return modbusPort.ReadHoldingRegister((ushort)offset);
        }
        public ushort[] ReadHoldingRegister(HoldingRegister offset, ushort count)
        {
            return modbusPort.ReadHoldingRegister((ushort)offset, count);
        }
        /// <summary>
        /// Reads HoldingRegisterCount registers from PrcSet in one request, the range that
        /// HoldingRegister_t maps for CompatibleVersion.
        /// </summary>
        public HoldingRegister_t ReadHoldingRegister()
        {
            return new HoldingRegister_t(CompatibleVersion,ReadHoldingRegister(HoldingRegister.PrcSet, HoldingRegisterCount));
        }

        /// <summary>
        /// Writes the snapshot's value at this offset as a single register.
        /// </summary>
        public void WriteSingleRegister(HoldingRegister_t value, HoldingRegister offset)
        {
            WriteSingleRegister(offset, value[offset]);
        }

        public void WriteSingleRegister(HoldingRegister offset, ushort value)
        {
            modbusPort.WriteSingleRegister((ushort)offset, value);
        }

        public bool GetInputRegister_OpenClose(out InputRegister_t inputReg)
        {
            OnStatusUpdate("Read inputregisters");
            return SerialPortOpenRunClose(ReadInputRegister, out inputReg, ConnectMode.OpenPortPreableGetVersion);
        }

        public ushort ReadInputRegister(InputRegister offset)
        {
            return modbusPort.ReadInputRegister((ushort)offset);
        }

        public ushort[] ReadInputRegister(InputRegister offset, ushort count)
        {
            return modbusPort.ReadInputRegister((ushort)offset, count);
        }

        /// <summary>
        /// Reads InputRegisterCount registers from DRIVE_TYPE in one request; like the other block
        /// reads it needs CompatibleVersion set first.
        /// </summary>
        public InputRegister_t ReadInputRegister()
        {
            return new InputRegister_t(CompatibleVersion, ReadInputRegister(InputRegister.DRIVE_TYPE, InputRegisterCount));
        }
        #endregion
        #endregion
    }
}
