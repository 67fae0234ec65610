/*
 * Acts as a Modbus master on one serial line. Each request method builds a frame from the slave
 * address, a function code and a payload, appends the Modbus CRC and passes it to SendReceive.
 * SendReceive writes the frame, reads the reply in two phases, validates it and retries on any
 * failure. Settings live in one shared ModBusPortConfig that the property setters, Open and the
 * timing helpers all read, and the constructor does not open the port, so Open must run before the
 * first request. Static converters turn S-record, raw binary and Intel HEX images into
 * address-plus-data lines, and the PROGRAM_APP methods send such lines to a bootloader.
 */
using log4net;
using LANNERIO.CRC;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;

namespace LANNERIO.ModBus
{
    public class ModBusPort : IDisposable
    {
        /// <summary>
        /// Logger named after the declaring type, so all output from this class can be filtered
        /// under ModBusPort.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Defaults set by the constructor. The read value is also SendReceive's whole reply
        /// deadline, counted from the moment Write returns, which is after the transmit time has
        /// been slept.
        /// </summary>
        public const int ReadTimeOutDefault = 1000;
        public const int WriteTimeOutDefault = 500;

        public const int ReadTimeOut_Programming = 1000;
        /// <summary>
        /// Longer reply deadlines used as defaults by ProgramingStart and ProgrammingFinish; each
        /// swaps its value in only for its own request.
        /// </summary>
        public const int ReadTimeOut_Programming_FirstLine = 3000;
        public const int ReadTimeOut_Programming_LastLine = 3000;

        /// <summary>
        /// Attempt count for SendReceive: with 3, a request is sent at most three times before the
        /// last failure is rethrown to the caller.
        /// </summary>
        public const byte RetriesDefault = 3;

        /// <summary>
        /// When true, DetermineByteCount expects 9 bytes for every non-error PROGRAM_APP reply,
        /// including the reply to a start frame that would otherwise be 5 bytes long.
        /// </summary>
        public bool VCH1212_programmingActive = false;

        #region Privates

        /// <summary>
        /// Null until Open creates it, and null again after Dispose; the request and I/O methods
        /// use it directly without a null check.
        /// </summary>
        private SerialPort serialPort;
        /// <summary>
        /// Holds the line settings, slave address, timeouts, retry count and broadcast mode. The
        /// serial port only receives copies when Open runs or when a timeout setter pushes a
        /// change.
        /// </summary>
        private ModBusPortConfig modBusPortConfig;
        /// <summary>
        /// Stored apart from the config and applied to the port only inside Open.
        /// </summary>
        private string portName;
        /// <summary>
        /// Last DiscardNull value Open wrote to the port. Open leaves the port's own setting alone
        /// until DiscardNull has been switched on once, then writes it on every later Open so it
        /// can also be switched back off.
        /// </summary>
        private bool serialPortDiscardNull;
        #endregion Privates


        /// <summary>
        /// Result codes of the S-record conversion: 0 for success, 1 when a line is empty, does not
        /// start with S or has an unknown record type, and 2 when the row buffer runs out.
        /// </summary>
        public enum InvalidDataCode : byte
        {
            None = 0,
            InvalidData = 1,
            FileToLong = 2,
        }

        #region static Fuctions
        /// <summary>
        /// Parses S-record text into fixed 260-byte rows. Records whose addresses follow on from
        /// each other are merged into one row, up to about 246 data bytes. Returns 0, 1 or 2 as
        /// described by InvalidDataCode, and sets dataLineCounter to the last row written.
        /// </summary>
        private static byte ConvertSRecordToNewFormat_old(string[] sRecord, out byte[][] dataOut, out int dataLineCounter)
        {
            int i = 0;
            dataLineCounter = 0;
            int byteCounter = 0;
            int programmedBytes = 0;
            byte ret = 0;
            long nextAddress = -1;

            // Any character that is not a hex digit yields 0 rather than an error, so a malformed
            // digit becomes a zero nibble.
            Func<char, byte> hexCharToByte = delegate(char c)
            {
                byte nibble = 0;
                if (c >= '0' && c <= '9') nibble = (byte)(c - '0');
                else if (c >= 'A' && c <= 'F') nibble = (byte)(c - 'A' + 10);
                else if (c >= 'a' && c <= 'f') nibble = (byte)(c - 'a' + 10);
                return nibble;
            };
            // Row layout: index 1 holds the command, 2 the payload length, 3 to 6 the address with
            // the high byte first, and 7 onward the data. Row 0 is never filled, because
            // dataLineCounter is incremented before each row is written.
            dataOut = new byte[8056][];

            for (int j = 0; j < dataOut.Length; j++)
            {
                dataOut[j] = new byte[260];
            }

            // The ret check ends the loop after the first line that sets ret to 1 or 2.
            for (; i < sRecord.Length && dataLineCounter <= dataOut.Length && ret == 0; i++)
            {
                // Work starts only while a spare row remains. Once the counter reaches the
                // second-to-last row, the else branch sets ret to 2 (FileToLong).
                if (dataLineCounter < dataOut.Length - 1)
                {
                    // Pessimistic default: an empty line, or one not starting with S or s, leaves
                    // ret at 1 and aborts the conversion.
                    ret = 1;
                    if (sRecord[i].Length > 0 && (sRecord[i][0] == 'S'
                        || sRecord[i][0] == 's'))
                    {
                        byte dataCounterOffset = 0;
                        int dataOffset = 0;
                        ret = 0;
                        // Type 5 count records carry nothing to program and are skipped with ret
                        // left at 0.
                        if (sRecord[i][1] == '5')
                        {
                        }
                        else if (sRecord[i][1] == '0')
                        {
                            //Start of file 
                            //Value of data size is not neccesarry saved
                            programmedBytes++;
                            // A header record becomes its own row with payload length 0.
                            // ConvertSRecordToNewFormat turns that row into an empty array, and
                            // WriteSRecLine sends an empty array as the programming start command.
                            dataLineCounter++;
                            dataOut[dataLineCounter][1] = (byte)MB_cmd.PROGRAM_APP;
                            dataOut[dataLineCounter][2] = 0;
                        }
                        else
                        {
                            // dataCounterOffset is the address width in bytes. dataOffset is the
                            // index of the last address character, since the address begins at
                            // character 4: two bytes end at 7, three at 9 and four at 11.
                            if (sRecord[i][1] == '1')
                            {
                                dataCounterOffset = 2;
                                dataOffset = 7;
                            }
                            else if (sRecord[i][1] == '2')
                            {
                                dataCounterOffset = 3;
                                dataOffset = 9;


                            }
                            else if (sRecord[i][1] == '3')
                            {
                                dataCounterOffset = 4;
                                dataOffset = 11;
                            }
                            else if (sRecord[i][1] == '7')
                            {
                                // Termination records use the same address widths. When their
                                // count leaves no data bytes, they add a length-4 address row only
                                // if the address does not follow the previous record.
                                dataCounterOffset = 4;
                                dataOffset = 11;
                                //last data line
                            }
                            else if (sRecord[i][1] == '8')
                            {
                                dataCounterOffset = 3;
                                dataOffset = 9;
                                //last data line
                            }
                            else if (sRecord[i][1] == '9')
                            {
                                dataCounterOffset = 2;
                                dataOffset = 7;
                                //last data line
                            }
                            else
                            {
                                // Any other record type ends the conversion with InvalidData.
                                ret = 1;
                            }

                            if (dataCounterOffset > 0)
                            {
                                byte dataCounter = 0;
                                int charIndex = 0;
                                int lengthDataStr = 0;
                                long addr = 0;

                                // The count field covers the address, the data and one checksum
                                // byte, so the address width plus one is subtracted. Example: S1
                                // with count 0x13 gives 19 - 3 = 16 data bytes, and lengthDataStr
                                // = 7 + 32 = 39, the index of the last data character.
                                dataCounter = (byte)((hexCharToByte(sRecord[i][2]) << 4) + hexCharToByte(sRecord[i][3]));
                                dataCounter = (byte)(dataCounter - (dataCounterOffset + 1));
                                lengthDataStr = dataOffset + (dataCounter * 2);
                                // Folds address characters 4 through dataOffset into addr one
                                // nibble at a time, high nibble first.
                                for (charIndex = 4; charIndex <= dataOffset; charIndex++)
                                {
                                    addr <<= 4;
                                    addr += hexCharToByte(sRecord[i][charIndex]);
                                }

                                // A new row starts when this record does not continue the previous
                                // one, or when its data would push the write index past 253. This
                                // keeps the row inside 260 bytes and the length byte in range. The
                                // first data record always opens a row, because nextAddress starts
                                // at -1.
                                if (addr != nextAddress
                                    || byteCounter + dataCounter > 253)
                                {
                                    programmedBytes++;
                                    dataLineCounter++;
                                    dataOut[dataLineCounter][1] = (byte)MB_cmd.PROGRAM_APP;
                                    // The length starts at 4 to count the address bytes; each
                                    // record merged into the row then adds its own data count.
                                    dataOut[dataLineCounter][2] = 4;
                                    dataOut[dataLineCounter][3] = (byte)((addr >> 24) & 0xff);
                                    dataOut[dataLineCounter][4] = (byte)((addr >> 16) & 0xff);
                                    dataOut[dataLineCounter][5] = (byte)((addr >> 8) & 0xff);
                                    dataOut[dataLineCounter][6] = (byte)((addr >> 0) & 0xff);
                                    byteCounter = 7;
                                }

                                // Reads hex pairs beginning right after the address. The trailing
                                // checksum pair lies beyond lengthDataStr and is not read.
                                for (charIndex = (dataOffset + 1); charIndex <= lengthDataStr; charIndex += 2)
                                {
                                    int dataByte = ((hexCharToByte(sRecord[i][charIndex]) << 4) + hexCharToByte(sRecord[i][charIndex + 1]));
                                    dataOut[dataLineCounter][byteCounter] = (byte)dataByte;
                                    byteCounter++;
                                }

                                // nextAddress is where the following record must begin to be
                                // merged into this row; for example, address 0x100 with 16 bytes
                                // gives 0x110.
                                dataOut[dataLineCounter][2] += dataCounter;
                                nextAddress = (addr + dataCounter);
                            }
                        }
                    }

                    if (ret == 1)
                    {
                        programmedBytes = 0;
                        break;
                    }
                }
                else
                {
                    // The row buffer is exhausted; returning 2 makes the public wrapper report
                    // FileToLong.
                    programmedBytes = 0;
                    ret = 2;
                }
            }

            return ret;
        }


        /// <summary>
        /// Wraps the row parser and, on success, compacts rows 1 to cnt into exact arrays, each
        /// holding four address bytes followed by data. On failure dataOut is still the raw
        /// 8056-row buffer from the parser, so callers must check the returned code before using
        /// it.
        /// </summary>
        public static InvalidDataCode ConvertSRecordToNewFormat(string[] sRecord, out byte[][] dataOut)
        {
            int cnt = 0;
            byte ret = ConvertSRecordToNewFormat_old(sRecord, out dataOut, out cnt);
            if (ret == 0)
            {
                List<byte[]> data = new List<byte[]>();
                // Starts at 1 because row 0 of the parser's buffer is never used.
                for (int i = 1; i < cnt + 1; i++)
                {
                    byte val = dataOut[i][2];
                    // Skip(3) drops the unused first byte, the command and the length byte.
                    // Take(length) keeps the address plus data, or nothing for a header row.
                    data.Add(dataOut[i].Skip(3).Take(val).ToArray());
                }

                dataOut = data.ToArray();
            }
            return (InvalidDataCode)ret;
        }

        /// <summary>
        /// Splits a raw image into packages that each begin with a four-byte address from
        /// ByteArrayHelpers.GetBytes and carry up to maxDataInPakage - 4 data bytes. The address
        /// starts at addressOffset and advances by each package's data size.
        /// </summary>
        public static bool ConvertBinaryFileToNewFormat(byte[] data, out byte[][] dataOut, int maxDataInPakage = 256, uint addressOffset = 0)
        {
            List<byte[]> dataOutList = new List<byte[]>();
            List<byte> package = new List<byte>();
            int counter = 0;

            while (counter < data.Length)
            {
                package.Clear();
                package.AddRange(ByteArrayHelpers.GetBytes(addressOffset));

                // Example with 600 bytes and the default 256: packages of 252, 252 and then the
                // remaining 96 bytes. The else branch takes whatever is left and ends the loop,
                // including an input that fits exactly into one package.
                if ((counter + maxDataInPakage - 4) < data.Length)
                {
                    package.AddRange(data.Skip(counter).Take(maxDataInPakage - 4));
                    counter += maxDataInPakage - 4;
                    addressOffset += (uint)(maxDataInPakage - 4);
                }
                else
                {
                    package.AddRange(data.Skip(counter).Take(data.Length - counter));
                    counter += data.Length - counter;
                    addressOffset += (uint)(data.Length - counter);
                }
                dataOutList.Add(package.ToArray());
            }
            dataOut = dataOutList.ToArray();
            // Always returns true; an empty input produces an empty array.
            return true;
        }

        /// <summary>
        /// Convert hex file to programing lines
        /// Unsuported is:
        /// * Start segment address record
        /// * Start linear address record (Extended)
        /// </summary>
        /// <param name="lines"></param>
        /// <param name="dataOut"></param>
        /// <returns></returns>
        public static bool ConvertHexFileToNewFormat(string[] lines, out ProgrammingLine[] dataOut)
        {
            List<ProgrammingLine> dataOutList = new List<ProgrammingLine>();
            bool containsEndOfRecord = false;
            // Base address added to each record's 16-bit offset. It is set by type 2 and type 4
            // records and kept until the next such record.
            long eadd = 0;
            // Filled only when an end-of-file record is reached. A file that ends early, or that
            // stops on an error or an unsupported record, therefore leaves dataOut null.
            dataOut = null;
            int i = 0;
            for (i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Blank lines and lines without a leading colon are skipped with an info log, not
                // treated as errors.
                if (string.IsNullOrWhiteSpace(line) || line[0] != ':')
                {
                    log.InfoFormat("Ignore line {0}", i);
                    continue;
                }

                // Eleven characters is the shortest possible record: the colon, two count, four
                // address, two type and two checksum characters. Shorter lines are skipped rather
                // than ending the parse.
                if (line.Length < 3 + 8)
                {
                    log.ErrorFormat("Line {0} is to short", i);
                    continue;
                }

                try
                {
                    // Fields sit at fixed positions: count at 1, offset at 3 and type at 7, with
                    // data from 9. Each field is two hex characters, except the offset, which has
                    // four.
                    int byteCount = int.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                    ushort absoluteAddress = ushort.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
                    int recordType = int.Parse(line.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
                    bool stopParsing = false;

                    switch (recordType)
                    {
                        case 0://Data
                            List<byte> data = new List<byte>();
                            for (int ii = 0; ii < byteCount; ii++)
                            {
                                // If the count claims more bytes than the line holds, Substring
                                // throws, and the catch below ends parsing.
                                data.Add(byte.Parse(line.Substring((ii * 2) + 9, 2), System.Globalization.NumberStyles.HexNumber));
                            }

                            // Example: after a type 4 record with value 0800 the base is
                            // 0x08000000, so a data record at offset 0x1234 yields address
                            // 0x08001234.
                            dataOutList.Add(new ProgrammingLine()
                            {
                                Address = (uint)(eadd + absoluteAddress),
                                Data = data.ToArray()
                            });
                            break;
                        case 1:// End of File
                            // The end record is kept as a line with empty Data. Only here is
                            // dataOut built from every line collected so far.
                            dataOutList.Add(new ProgrammingLine()
                            {
                                Address = (uint)(eadd + absoluteAddress),
                                Data = new byte[0]
                            });
                            dataOut = dataOutList.ToArray();
                            containsEndOfRecord = true;
                            stopParsing = true;
                            break;
                        case 2: // Extended segment address record
                            // The segment base is the value times 16; for example, 1000 gives
                            // 0x10000.
                            eadd = ushort.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber) * 16;
                            break;
                        case 4: // Extended linear address record
                            eadd = ushort.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber) << 16;
                            break;
                        // Any other record type ends parsing without an end record, so the method
                        // returns false and dataOut stays null.
                        default:
                            log.ErrorFormat("Error while parsing line {0}. Record type {1} is not suported", i, recordType);
                            stopParsing = true;
                            break;
                    }

                    if (stopParsing)
                        break;
                }
                catch (Exception ex)
                {
                    // A parse error also ends the loop, leaving dataOut null and the result false.
                    log.Error("Error wile parsing line " + i, ex);
                    break;
                }

            }

            // After an end record the break keeps i on that line, so the warning fires only when
            // at least one more line follows it. A stop on an error or unsupported record triggers
            // neither message.
            if (i == lines.Length && dataOut == null)
                log.Error("No End of record detected");
            else if (i < lines.Length - 1 && dataOut != null)
                log.WarnFormat("End of record not at the end. Line {0}", i);

            return containsEndOfRecord;
        }
        #endregion static Fuctions

        /// <summary>
        /// Sends one converted S-record row. An empty row becomes the start command through
        /// ProgramingStart with the given timeout. Any other row is framed as slave address,
        /// PROGRAM_APP, length, then the row's address and data, and is sent under the current
        /// ReadTimeout; timeout is only passed on in the empty case.
        /// </summary>
        public void WriteSRecLine(byte[] data, int timeout = 3000)
        {
            if (data.Length == 0)
            {
                ProgramingStart(timeout);
            }
            else
            {
                List<byte> command = new List<byte>();
                command.Add(ModBusSlaveAddress);
                command.Add((byte)MB_cmd.PROGRAM_APP);
                command.Add((byte)(data.Length));
                command.AddRange(data);
                // The CRC covers every byte added so far and is appended last.
                // CheckReceivedPackage relies on this order when it checks the slave's reply the
                // same way.
                command.AddRange(CalculateCrc<byte[]>(command));
                byte[] dataOut;
                SendReceive(command.ToArray(), out dataOut);
            }
        }

        /// <summary>
        /// Sends slave address, PROGRAM_APP and a zero length byte. The expected 5-byte reply must
        /// echo that zero in CheckReceivedPackage, unless VCH1212_programmingActive makes
        /// DetermineByteCount wait for 9 bytes.
        /// </summary>
        public void ProgramingStart(int timeOut = ReadTimeOut_Programming_FirstLine)
        {
            List<byte> command = new List<byte>();
            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.PROGRAM_APP);
            command.Add(0x00);
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));

            byte[] dataOut;

            // The old timeout is restored in finally, so a start that fails or times out still
            // leaves the caller's ReadTimeout as it was.
            int oldTimeout = ReadTimeout;
            ReadTimeout = timeOut;
            try
            {
                SendReceive(command.ToArray(), out dataOut);
            }
            finally
            {
                ReadTimeout = oldTimeout;
            }
        }

        /// <summary>
        /// Sends slave address, PROGRAM_APP and the four address bytes with no length byte, an
        /// 8-byte frame. Like ProgramingStart, it widens ReadTimeout only for this one request.
        /// </summary>
        public void ProgrammingFinish(UInt32 address, int timeOut = ReadTimeOut_Programming_LastLine)
        {
            List<byte> command = new List<byte>();
            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.PROGRAM_APP);
            command.AddRange(ByteArrayHelpers.GetBytes(address));

            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));

            byte[] dataOut;
            int oldTimeout = ReadTimeout;
            ReadTimeout = timeOut;
            try
            {
                SendReceive(command.ToArray(), out dataOut);
            }
            finally
            {
                ReadTimeout = oldTimeout;
            }
        }

        /// <summary>
        /// Both overloads delegate to LANNERIO.CRC.Modbus. T picks the result shape: byte[] when
        /// appending a CRC to a frame, and UInt16 in CheckReceivedPackage.
        /// </summary>
        public static T CalculateCrc<T>(IEnumerable<Byte> data)
        {
            return LANNERIO.CRC.Modbus.CalculateCrc<T>(data);
        }

        public static T CalculateCrc<T>(IEnumerable<Byte> data, int offset, int count)
        {
            return LANNERIO.CRC.Modbus.CalculateCrc<T>(data, offset, count);
        }

        #region Properties
        /// <summary>
        /// Exposes the underlying port. An assigned port is used by Open instead of a new one, and
        /// Open reapplies the stored settings to it.
        /// </summary>
        public SerialPort BaseSerialPort
        {
            get
            {
                return serialPort;
            }
            set
            {
                serialPort = value;
            }
        }

        public bool IsOpen
        {
            get
            {
                return ((serialPort != null) && serialPort.IsOpen);
            }
        }

        /// <summary>
        /// Stores the name. If the port is open under a different name it is closed and reopened so
        /// the change applies at once; otherwise the name takes effect at the next Open.
        /// </summary>
        public string PortName
        {
            get
            {
                return portName;
            }
            set
            {
                log.DebugFormat("PortName : {0}", value);

                portName = value;
                if (IsOpen
                    && value != serialPort.PortName)
                {
                    Close();
                    Open();
                }
            }
        }

        /// <summary>
        /// Same rule as PortName: the value goes into the config, and an open port is cycled only
        /// if its live setting differs.
        /// </summary>
        public StopBits StopBits
        {
            get
            {
                return modBusPortConfig.StopBits;
            }
            set
            {
                log.DebugFormat("StopBits : {0}", value);


                modBusPortConfig.StopBits = value;
                if (IsOpen
                    && value != serialPort.StopBits)
                {
                    Close();
                    Open();
                }
            }
        }

        public Parity Parity
        {
            get
            {
                return modBusPortConfig.Parity;
            }
            set
            {
                log.DebugFormat("Parity : {0}", value);

                modBusPortConfig.Parity = value;
                if (IsOpen
                    && value != serialPort.Parity)
                {
                    Close();
                    Open();
                }
            }
        }

        /// <summary>
        /// Reopening runs Open again, which writes DiscardNull to the port under the
        /// serialPortDiscardNull rule.
        /// </summary>
        public bool DiscardNull
        {
            get
            {
                return modBusPortConfig.DiscardNull;
            }
            set
            {
                log.DebugFormat("DiscardNull : {0}", value);

                modBusPortConfig.DiscardNull = value;
                if (IsOpen
                    && value != serialPort.DiscardNull)
                {
                    Close();
                    Open();
                }
            }
        }

        /// <summary>
        /// The baud rate also drives calcTimeNedded, so it changes the sleeps in Write and Read as
        /// well as the line speed.
        /// </summary>
        public int BaudRate
        {
            get
            {
                return modBusPortConfig.BaudRate;
            }
            set
            {
                log.DebugFormat("BaudRate : {0}", value);


                modBusPortConfig.BaudRate = value;
                if (IsOpen
                    && value != serialPort.BaudRate)
                {
                    Close();
                    Open();
                }
            }
        }

        /// <summary>
        /// Read on every request to build the frame and to detect the broadcast case, so a change
        /// applies from the next call without reopening the port.
        /// </summary>
        public byte ModBusSlaveAddress
        {
            get
            {
                return modBusPortConfig.ModBusSlaveAddress;
            }
            set
            {
                log.DebugFormat("ModBusSlaveAddress : {0}", value);

                modBusPortConfig.ModBusSlaveAddress = value;
            }
        }

        /// <summary>
        /// Besides the port's own read timeout, this value is SendReceive's overall reply deadline.
        /// It is pushed straight onto an open port, and a failure to do so is only logged.
        /// </summary>
        public int ReadTimeout
        {
            get
            {
                return modBusPortConfig.ReadTimeout;
            }
            set
            {
                log.DebugFormat("ReadTimeout : {0}", value);

                modBusPortConfig.ReadTimeout = value;
                try
                {
                    if (IsOpen
                        && value != serialPort.ReadTimeout)
                    {
                        serialPort.ReadTimeout = value;
                    }
                }
                catch (Exception ex)
                {
                    log.Debug("Could not set ReadTimeout", ex);
                }
            }
        }

        /// <summary>
        /// Read by SendReceive on each request. A value of 0 or 1 means the first failure is
        /// rethrown.
        /// </summary>
        public int Retries
        {
            get
            {
                return modBusPortConfig.Retries;
            }
            set
            {
                log.DebugFormat("Retries : {0}", value);

                modBusPortConfig.Retries = value;
            }
        }

        /// <summary>
        /// Pushed straight onto an open port; Write only compares it against the computed transmit
        /// time to log a warning.
        /// </summary>
        public int WriteTimeout
        {
            get
            {
                return modBusPortConfig.WriteTimeout;
            }
            set
            {
                log.DebugFormat("WriteTimeout : {0}", value);

                modBusPortConfig.WriteTimeout = value;

                try
                {
                    if (IsOpen
                        && value != serialPort.WriteTimeout)
                    {

                        serialPort.WriteTimeout = value;
                    }
                }
                catch (Exception ex)
                {
                    log.Debug("Could not set WriteTimeout", ex);
                }
            }
        }

        /// <summary>
        /// When false, a request to slave address 0 is a broadcast: SendReceive returns after
        /// writing without reading, and the read methods then throw. When true, address 0 is
        /// handled like any other slave.
        /// </summary>
        public bool ThreadModbusID0AsNormalID
        {
            get
            {
                return modBusPortConfig.ThreadModbusID0AsNormalID;
            }
            set
            {
                log.DebugFormat("ThreadModbusID0AsNormalID : {0}", value);

                modBusPortConfig.ThreadModbusID0AsNormalID = value;
            }
        }

        /// <summary>
        /// NeedReconfigSerialPort must be asked before the field is overwritten, because it
        /// compares the old settings with the new ones. Only then is an open port cycled.
        /// </summary>
        public ModBusPortConfig ModBusPortConfig
        {
            get
            {
                return modBusPortConfig;
            }
            set
            {
                bool needReconfigSerialPort = modBusPortConfig.NeedReconfigSerialPort(value);
                modBusPortConfig = value;
                log.Debug("New PortSetting:" + value.ToStringModbusDevice());
                if (needReconfigSerialPort && IsOpen)
                {
                    Close();
                    Open();
                }
            }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Only fills the configuration; no SerialPort is created or opened. PortName goes through
        /// its setter, which cannot reopen anything here because the port is still null.
        /// </summary>
        public ModBusPort(
            byte ModBusSlaveAddress,
            string PortName = "COM1",
            int BaudRate = 38400,
            Parity Parity = Parity.None,
            int DataBits = 8,
            StopBits StopBits = StopBits.One
            )
        {
            this.PortName = PortName;
            modBusPortConfig.BaudRate = BaudRate;
            modBusPortConfig.Parity = Parity;
            modBusPortConfig.DataBits = DataBits;
            modBusPortConfig.StopBits = StopBits;
            modBusPortConfig.DiscardNull = false;

            modBusPortConfig.ModBusSlaveAddress = ModBusSlaveAddress;

            modBusPortConfig.ReadTimeout = ReadTimeOutDefault;
            modBusPortConfig.WriteTimeout = WriteTimeOutDefault;
            // Set through the property so the debug log records it; RetriesDefault gives three
            // attempts per request.
            this.Retries = RetriesDefault;
        }

        #endregion Constructor

        #region IDisposable

        /// <summary>
        /// Releases the port and forgets it. A later Open builds a fresh SerialPort from the stored
        /// settings.
        /// </summary>
        public void Dispose()
        {
            if (serialPort != null)
                serialPort.Dispose();
            serialPort = null;
        }

        #endregion IDisposable


        /// <summary>
        /// Only T = byte[] is supported, returning the payload of the slave's reply. Any other T
        /// throws before anything is sent.
        /// </summary>
        public T OJWriteCommand<T>(OJ_SUB_cmd cmd)
        {
            object returnValue = new object();
            if (typeof(T) == typeof(byte[]))
                returnValue = OJWriteCommandResponseData(cmd);
            else
                throw new NotImplementedException("Not supportet data type" + typeof(T));
            return (T)(Convert.ChangeType(returnValue, typeof(T)));
        }

        /// <summary>
        /// Sends a subcommand with no payload and only validates the reply. Unlike the typed
        /// overloads, it does not throw when slave address 0 is used as a broadcast.
        /// </summary>
        public void OJWriteCommand(OJ_SUB_cmd cmd)
        {
            List<byte> command = new List<byte>();
            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.OJ_SUB_CMD);
            command.Add((byte)cmd);
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));

            byte[] dataOut;
            SendReceive(command.ToArray(), out dataOut);
        }

        /// <summary>
        /// Same as the one-argument overload, but with one extra payload byte after the subcommand.
        /// </summary>
        public T OJWriteCommand<T>(OJ_SUB_cmd cmd, byte extData)
        {
            object returnValue = new object();
            if (typeof(T) == typeof(byte[]))
                returnValue = OJWriteCommandResponseData(cmd, extData);
            else
                throw new NotImplementedException("Not supportet data type" + typeof(T));
            return (T)(Convert.ChangeType(returnValue, typeof(T)));
        }

        /// <summary>
        /// Only T = UInt16 is supported; sends the value after the subcommand and returns the first
        /// register of the reply.
        /// </summary>
        public T OJWriteUShort<T>(OJ_SUB_cmd cmd, UInt16 value)
        {
            object returnValue = new object();
            if (typeof(T) == typeof(UInt16))
                returnValue = OJWriteUShortResponseUShort(cmd, value);
            else
                throw new NotImplementedException("Not supportet data type" + typeof(T));

            return (T)(Convert.ChangeType(returnValue, typeof(T)));
        }
        /// <summary>
        /// Only T = byte is supported; sends a length-prefixed block and returns the reply's status
        /// byte.
        /// </summary>
        public T OJWriteData<T>(OJ_SUB_cmd cmd, byte[] value)
        {
            object returnValue = new object();
            if (typeof(T) == typeof(byte))
                returnValue = OJWriteDataResponseByte(cmd, value);
            else
                throw new NotImplementedException("Not supportet data type" + typeof(T));

            return (T)(Convert.ChangeType(returnValue, typeof(T)));
        }

        /// <summary>
        /// The frame is slave, function, register offset, value and CRC. The 8-byte reply is
        /// checked for slave id, CRC and function code only.
        /// </summary>
        public void WriteSingleRegister(UInt16 offset, UInt16 value)
        {

            List<byte> comand = new List<byte>();
            comand.Add(ModBusSlaveAddress);
            comand.Add((byte)MB_cmd.WRITE_SINGLE_REG);
            comand.AddRange(ByteArrayHelpers.GetBytes(offset));
            comand.AddRange(ByteArrayHelpers.GetBytes(value));
            comand.AddRange(CalculateCrc<byte[]>(comand.ToArray()));

            byte[] dataOut;
            SendReceive(comand.ToArray(), out dataOut);
        }

        public void WriteMultipleRegister(UInt16 offset, UInt16[] values)
        {
            List<byte> command = new List<byte>();
            // 123 is the Modbus limit for one write-multiple-registers request, which keeps the
            // byte count field at most 246.
            if (values.Length < 1 || values.Length > 123)
                throw new ArgumentOutOfRangeException();
            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.WRITE_MULTI_REG);
            command.AddRange((ByteArrayHelpers.GetBytes(offset)));
            command.AddRange(ByteArrayHelpers.GetBytes((UInt16)values.Length));
            // The byte count field is two per register; for example, 5 registers give 10.
            command.Add((byte)(2 * (values.Length)));

            byte[] dataOut;
            foreach (UInt16 val in values)
                command.AddRange(ByteArrayHelpers.GetBytes(val));
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));
            SendReceive(command.ToArray(), out dataOut);
        }

        public void WriteSingleCoil(UInt16 offset, bool value)
        {
            List<byte> command = new List<byte>();
            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.WRITE_SINGLE_COIL);
            command.AddRange(ByteArrayHelpers.GetBytes(offset));
            // The coil value is sent as one of the two CoilState words rather than as a bit.
            command.AddRange(ByteArrayHelpers.GetBytes((value == true ? (UInt16)CoilState.CoilOn : (UInt16)CoilState.CoilOff)));
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));

            byte[] dataOut;
            SendReceive(command.ToArray(), out dataOut);

        }

        /// <summary>
        /// Sends the coil count and the packed byte count, for example 10 coils in 2 bytes,
        /// followed by the packed bits. No range check is made on the array length.
        /// </summary>
        public void WriteCoils(UInt16 offset, bool[] array)
        {
            List<byte> command = new List<byte>();

            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.WRITE_MULTI_COIL);
            command.AddRange(ByteArrayHelpers.GetBytes(offset));
            command.AddRange(ByteArrayHelpers.GetBytes((UInt16)array.Length));
            command.Add((byte)ByteArrayHelpers.GetNeedBytesCountForGivenBits(array.Length));
            command.AddRange(ByteArrayHelpers.GetBytes(array));
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));


            byte[] dataOut;
            SendReceive(command.ToArray(), out dataOut);
        }

        public bool ReadCoilBits(UInt16 offset)
        {
            // Reads exactly one coil and returns its bit.
            return ReadCoilBits(offset, 1)[0];
        }

        /// <summary>
        /// After SendReceive, CheckReceivedPackage has already matched the reply's byte count
        /// against count. The bits are unpacked from index 3, after the slave id, function code and
        /// byte count.
        /// </summary>
        public bool[] ReadCoilBits(UInt16 offset, UInt16 count)
        {
            List<byte> command = new List<byte>();
            byte[] dataIn;

            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.READ_COIL_BITS);
            command.AddRange(ByteArrayHelpers.GetBytes(offset));
            command.AddRange(ByteArrayHelpers.GetBytes(count));
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));


            SendReceive(command.ToArray(), out dataIn);

            // In a broadcast the request has already gone out, but SendReceive set dataIn to null,
            // so this throws instead of decoding.
            if (ModBusSlaveAddress == 0 && ThreadModbusID0AsNormalID == false)
            {
                throw new PackageException(PackageExceptionType.CAN_NOT_RECEIVE_DATA_FROM_BROADCAST);
            }

            return ByteArrayHelpers.GetBoolArrayFromBitMap(dataIn, 3, count);

        }

        public bool ReadStateBits(UInt16 offset)
        {
            return ReadStateBits(offset, 1)[0];
        }

        /// <summary>
        /// Same flow as ReadCoilBits, but with the read-input-bits function.
        /// </summary>
        public bool[] ReadStateBits(UInt16 offset, UInt16 count)
        {
            List<byte> command = new List<byte>();
            byte[] dataIn;

            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.READ_INPUT_BITS);
            command.AddRange(ByteArrayHelpers.GetBytes(offset));
            command.AddRange(ByteArrayHelpers.GetBytes(count));
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));

            SendReceive(command.ToArray(), out dataIn);

            if (ModBusSlaveAddress == 0 && ThreadModbusID0AsNormalID == false)
            {
                throw new PackageException(PackageExceptionType.CAN_NOT_RECEIVE_DATA_FROM_BROADCAST);
            }

            return ByteArrayHelpers.GetBoolArrayFromBitMap(dataIn, 3, count);
        }

        public UInt16 ReadHoldingRegister(UInt16 offset)
        {
            UInt16[] ret = ReadHoldingRegister(offset, 1);
            return ret[0];
        }

        /// <summary>
        /// Same flow as the bit reads; the reply's byte count must be exactly twice count or
        /// CheckReceivedPackage throws.
        /// </summary>
        public UInt16[] ReadHoldingRegister(UInt16 offset, UInt16 count)
        {
            List<byte> command = new List<byte>();
            byte[] dataIn;

            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.READ_HOLDING_REGS);
            command.AddRange(ByteArrayHelpers.GetBytes(offset));
            command.AddRange(ByteArrayHelpers.GetBytes(count));
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));


            SendReceive(command.ToArray(), out dataIn);

            if (ModBusSlaveAddress == 0 && ThreadModbusID0AsNormalID == false)
            {
                throw new PackageException(PackageExceptionType.CAN_NOT_RECEIVE_DATA_FROM_BROADCAST);
            }

            // Two bytes per register starting at index 3; for example, 3 registers arrive as 6
            // bytes.
            return ByteArrayHelpers.GetUShortArrayFromByte(dataIn, 3, count);
        }

        public UInt16 ReadInputRegister(UInt16 offset)
        {
            UInt16[] ret = ReadInputRegister(offset, 1);
            return ret[0];
        }

        /// <summary>
        /// Same flow as ReadHoldingRegister, but with the read-input-registers function.
        /// </summary>
        public UInt16[] ReadInputRegister(UInt16 offset, UInt16 count)
        {
            List<byte> comand = new List<byte>();
            byte[] dataIn;

            comand.Add(ModBusSlaveAddress);
            comand.Add((byte)MB_cmd.READ_INPUT_REGS);
            comand.AddRange(ByteArrayHelpers.GetBytes(offset));
            comand.AddRange(ByteArrayHelpers.GetBytes(count));
            comand.AddRange(CalculateCrc<byte[]>(comand.ToArray()));

            SendReceive(comand.ToArray(), out dataIn);

            if (ModBusSlaveAddress == 0 && ThreadModbusID0AsNormalID == false)
            {
                throw new PackageException(PackageExceptionType.CAN_NOT_RECEIVE_DATA_FROM_BROADCAST);
            }

            return ByteArrayHelpers.GetUShortArrayFromByte(dataIn, 3, count);
        }

        public enum BootLoaderInputRegisters : UInt16
        {
            SW_Version = 0x0000,
            Product_ID = 0x0001,
        }

        public enum BootLoaderStatusRegister : UInt16
        {
            APPFlashCRC_OK = 0x0000,
        }

        /// <summary>
        /// One line from ConvertHexFileToNewFormat: an absolute address and its bytes. Empty Data
        /// marks the end-of-file record.
        /// </summary>
        public struct ProgrammingLine
        {
            public UInt32 Address;
            public Byte[] Data;
        }

        /// <summary>
        /// Works out the full reply length from the first four bytes received: slave id, function
        /// code and two more bytes. The length is read either from a byte-count field in the reply
        /// or from fixed sizes per function. Unknown codes throw a PackageException, which
        /// SendReceive retries like any other failure.
        /// </summary>
        private int DetermineByteCount(byte[] dataRx, byte[] dataTx)
        {
            int byteCount = 0;
            MB_cmd functionCode = (MB_cmd)dataRx[1];

            // The high bit marks a slave exception reply; it is masked off to find which request
            // failed.
            if ((byte)functionCode >= 0x80) //Error
            {
                functionCode = (MB_cmd)(((byte)functionCode) & 0x7F);
                // Subcommand error replies, other than illegal-function, have sizes that depend on
                // the subcommand in byte 2. An illegal-function reply falls through to the plain
                // 5-byte case.
                if (functionCode == MB_cmd.OJ_SUB_CMD
                    && (dataRx[2] != (byte)ModbusExceptionType.ILLEGAL_FUNCTION))
                {
                    OJ_SUB_cmd subCmd = (OJ_SUB_cmd)dataRx[2];
                    switch (subCmd)
                    {
                        case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ALL:
                        case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ALL:
                            byteCount = 5;
                            break;
                        case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ONE:
                        case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ONE:
                            byteCount = 7;
                            break;
                        case OJ_SUB_cmd.LOG_READ:
                        case OJ_SUB_cmd.LOG_READ_EXT_ALARM:
                        case OJ_SUB_cmd.LOG_READ_EVENT:
                        case OJ_SUB_cmd.LOG_READ_VIBRATION:
                        case OJ_SUB_cmd.LOG_VIBRATION_CLEAR:
                        case OJ_SUB_cmd.LOG_EVENT_CLEAR:
                        case OJ_SUB_cmd.LOG_EXT_ALARM_CLEAR:
                        case OJ_SUB_cmd.LOG_CLEAR:
                        case OJ_SUB_cmd.CONFIG_CONTROLLER_WRITE:
                        case OJ_SUB_cmd.CONFIG_CONTROLLER_READ:
                        case OJ_SUB_cmd.CONFIG_MOTOR_WRITE:
                        case OJ_SUB_cmd.CONFIG_MOTOR_READ:
                        case OJ_SUB_cmd.CONFIG_LOAD_WRITE:
                        case OJ_SUB_cmd.CONFIG_LOAD_READ:
                        case OJ_SUB_cmd.CONFIG_MOTOR_LIST_GET:
                        case OJ_SUB_cmd.CONFIG_LOAD_LIST_GET:
                        case OJ_SUB_cmd.CONFIG_GRID_WRITE:
                        case OJ_SUB_cmd.CONFIG_GRID_READ:
                        case OJ_SUB_cmd.CONFIG_USER_WRITE:
                        case OJ_SUB_cmd.CONFIG_USER_READ:
                            byteCount = 6;
                            break;
                        default:
                            log.DebugFormat("Got unknown LANNERIO subcommand : {0}", dataRx[2]);
                            throw new PackageException("unknown LANNERIO sub command  : " + dataRx[2], PackageExceptionType.UNKOWEN_OJ_SUBCOMMAND);
                    }
                }
                else if (functionCode == MB_cmd.PROGRAM_APP)
                {
                    byteCount = 5;
                }
                else
                {
                    //Exepiton package has always 5 bytes
                    byteCount = 5;
                }

            }
            else
            {
                log.DebugFormat("Modbus command : {0} : {1}", dataRx[1], functionCode);

                switch (functionCode)
                {
                    case MB_cmd.READ_COIL_BITS:
                    case MB_cmd.READ_INPUT_BITS:
                    case MB_cmd.READ_HOLDING_REGS:
                    case MB_cmd.READ_INPUT_REGS:
                        {
                            // Header of three bytes, the byte count from the reply, then two CRC
                            // bytes; for example, reading 2 registers gives 3 + 4 + 2 = 9.
                            byteCount = 3 + dataRx[2] + 2;

                        }; break;
                    case MB_cmd.WRITE_SINGLE_COIL:
                    case MB_cmd.WRITE_SINGLE_REG:
                    case MB_cmd.WRITE_MULTI_COIL:
                    case MB_cmd.WRITE_MULTI_REG:
                        {
                            // Write replies echo address and quantity or value, so they are always
                            // 8 bytes long.
                            byteCount = 8;
                        }; break;
                    case MB_cmd.OJ_SUB_CMD:
                        {
                            log.DebugFormat("Modbus LANNERIO sub command : {0} : {1}", dataRx[2], (OJ_SUB_cmd)dataRx[2]);
                            switch ((OJ_SUB_cmd)dataRx[2])
                            {
                                case OJ_SUB_cmd.LOG_READ:
                                case OJ_SUB_cmd.LOG_READ_EXT_ALARM:
                                case OJ_SUB_cmd.LOG_READ_EVENT:
                                case OJ_SUB_cmd.LOG_READ_VIBRATION:
                                case OJ_SUB_cmd.CONFIG_CONTROLLER_READ:
                                case OJ_SUB_cmd.CONFIG_MOTOR_READ:
                                case OJ_SUB_cmd.CONFIG_LOAD_READ:
                                case OJ_SUB_cmd.CONFIG_MOTOR_LIST_GET:
                                case OJ_SUB_cmd.CONFIG_LOAD_LIST_GET:
                                case OJ_SUB_cmd.CONFIG_GRID_READ:
                                // Read-style subcommands carry their own length in byte 3; for
                                // example, a length of 10 gives a 16-byte frame.
                                case OJ_SUB_cmd.CONFIG_USER_READ: byteCount = 4 + dataRx[3] + 2; break;
                                case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ONE:
                                case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ONE: byteCount = 7; break;
                                case OJ_SUB_cmd.LOG_VIBRATION_CLEAR:
                                case OJ_SUB_cmd.LOG_EVENT_CLEAR:
                                case OJ_SUB_cmd.LOG_EXT_ALARM_CLEAR:
                                case OJ_SUB_cmd.LOG_CLEAR:
                                case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ALL:
                                case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ALL: byteCount = 5; break;
                                case OJ_SUB_cmd.CONFIG_CONTROLLER_WRITE:
                                case OJ_SUB_cmd.CONFIG_MOTOR_WRITE:
                                case OJ_SUB_cmd.CONFIG_LOAD_WRITE:
                                case OJ_SUB_cmd.CONFIG_GRID_WRITE:
                                case OJ_SUB_cmd.CONFIG_USER_WRITE: byteCount = 6; break;
                                default:
                                    log.DebugFormat("Got unknown LANNERIO sub command : {0}", dataRx[2]);
                                    throw new PackageException("unknown LANNERIO sub command  : " + dataRx[2], PackageExceptionType.UNKOWEN_OJ_SUBCOMMAND);
                            }
                            break;
                        }
                    case MB_cmd.PROGRAM_APP:
                        {
                            // A reply with zero in byte 2 answers a start frame (5 bytes).
                            // Anything else answers an address or data line (9 bytes), unless the
                            // field forces 9.
                            if (VCH1212_programmingActive)
                            {
                                byteCount = 9;
                            }
                            else
                            {
                                // Byte 2 is zero only in the reply to a start frame.
                                if (dataRx[2] == 0)
                                    byteCount = 5;
                                else
                                    byteCount = 9;
                            }

                            break;
                        }
                    default:
                        log.DebugFormat("Got unknown modbus command : {0}", dataRx[1]);
                        // Reaching this throws, so SendReceive retries the request.
                        throw new PackageException("unknown modbus command : " + dataRx[1], PackageExceptionType.UNKOWEN_COMMAND);
                }
            }
            return byteCount;

        }

        /// <summary>
        /// Every branch assigns an exception, so this method always throws. The exception passes
        /// through SendReceive's catch like a transport error, so a slave that keeps refusing is
        /// asked up to Retries times.
        /// </summary>
        private void HandelExceptionPackage(byte[] dataRx)
        {
            Exception exception = null;
            MB_cmd functionCode = (MB_cmd)(dataRx[1] & 0x7F);
            if (functionCode == MB_cmd.OJ_SUB_CMD)
            {
                OJ_SUB_cmd subCmd = (OJ_SUB_cmd)dataRx[2];
                switch (subCmd)
                {
                    case OJ_SUB_cmd.CONFIG_CONTROLLER_WRITE:
                    case OJ_SUB_cmd.CONFIG_MOTOR_WRITE:
                    case OJ_SUB_cmd.CONFIG_LOAD_WRITE:
                    case OJ_SUB_cmd.CONFIG_GRID_WRITE:
                    case OJ_SUB_cmd.CONFIG_USER_WRITE:
                        // For configuration writes, byte 3 is a status: 0 means verify failure,
                        // 0xFF a size mismatch, and any other value the expected size.
                        if (dataRx[3] == 0)
                            exception = new ModbusException(dataRx, "Error under verifying of data. EEPROM error");
                        else if (dataRx[3] == 0xFF)
                            exception = new ModbusException(dataRx, "NBytes and the number of bytes received in the request didn’t match.");
                        else
                            exception = new ModbusException(dataRx, "Got a wrong config size. The expected size is : " + dataRx[3]);
                        break;
                    case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ONE:
                    case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ONE:
                        exception = new ModbusException(dataRx, "Variant not found");
                        break;
                    case OJ_SUB_cmd.LOG_READ:
                    case OJ_SUB_cmd.LOG_VIBRATION_CLEAR:
                    case OJ_SUB_cmd.LOG_EVENT_CLEAR:
                    case OJ_SUB_cmd.LOG_EXT_ALARM_CLEAR:
                    case OJ_SUB_cmd.LOG_CLEAR:
                    case OJ_SUB_cmd.CONFIG_CONTROLLER_READ:
                    case OJ_SUB_cmd.CONFIG_MOTOR_READ:
                    case OJ_SUB_cmd.CONFIG_LOAD_READ:
                    case OJ_SUB_cmd.CONFIG_MOTOR_LIST_GET:
                    case OJ_SUB_cmd.CONFIG_LOAD_LIST_GET:
                    case OJ_SUB_cmd.CONFIG_MOTOR_DELETE_ALL:
                    case OJ_SUB_cmd.CONFIG_LOAD_DELETE_ALL:
                    case OJ_SUB_cmd.CONFIG_GRID_READ:
                    case OJ_SUB_cmd.CONFIG_USER_READ:
                        // Other known subcommands report the raw exception code from byte 3 in the
                        // message.
                        exception = new ModbusException(dataRx, "MBcmd:" + functionCode + " OJcmd:" + subCmd + " excCode:" + dataRx[3]);
                        break;
                    default:
                        log.Warn("Unknown LANNERIO Subcommand:" + functionCode);
                        exception = new ModbusException(dataRx, "MBcmd:" + functionCode + " OJcmd:" + subCmd + " excCode:" + dataRx[3]);
                        break;
                }
            }
            else if (functionCode == MB_cmd.PROGRAM_APP)
            {
                // For programming, byte 2 is a bootloader status wrapped in ProgramingException.
                exception = new ProgramingException((BOOTLOADER_STATUS)dataRx[2]);
            }
            else
            {
                // Standard function codes map byte 2 directly to a ModbusExceptionType.
                if (functionCode == MB_cmd.READ_COIL_BITS
                    || functionCode == MB_cmd.READ_HOLDING_REGS
                    || functionCode == MB_cmd.READ_INPUT_BITS
                    || functionCode == MB_cmd.READ_INPUT_REGS
                    || functionCode == MB_cmd.WRITE_MULTI_COIL
                    || functionCode == MB_cmd.WRITE_MULTI_REG
                    || functionCode == MB_cmd.WRITE_SINGLE_COIL
                    || functionCode == MB_cmd.WRITE_SINGLE_REG
                )
                {
                    ModbusExceptionType code = (ModbusExceptionType)dataRx[2];
                    exception = new ModbusException(dataRx, code);
                }
                else if (dataRx[2] == (byte)ModbusExceptionType.ILLEGAL_FUNCTION)
                {
                    exception = new ModbusException(dataRx, ModbusExceptionType.ILLEGAL_FUNCTION);
                }
                else
                {
                    exception = new ModbusException(dataRx, (ModbusExceptionType)dataRx[2]);
                    log.WarnFormat("Got unknown exception");
                }
            }
            if (exception != null)
            {
                log.InfoFormat("Got slave exception : {0}", exception.Message);
                throw exception;// Send exception
            }
        }

        /// <summary>
        /// Validates a complete reply against its request, in order: slave id, CRC, exception flag,
        /// echoed function code, then a length or address check that depends on the function. It
        /// returns true or throws, and SendReceive ignores the return value.
        /// </summary>
        private bool CheckReceivedPackage(byte[] dataRx, byte[] dataTx)
        {
            // The CRC runs over the whole reply including its own trailing CRC bytes, so a correct
            // frame yields zero.
            UInt16 crc = CalculateCrc<UInt16>(dataRx);
            if (dataRx[0] != dataTx[0])
            {
                log.DebugFormat("Got modbus package with wrong modbus id");
                throw new PackageException(PackageExceptionType.WRONG_MODBUSID);
            }
            else if (crc != 0)
            {
                log.InfoFormat("CRC Error : {0:X2} {1:X2} != {2:X2} {3:X2}",
                    (crc & 0xff), (crc >> 8), dataRx[dataRx.Length - 2], dataRx[dataRx.Length - 1]);
                throw new PackageException(PackageExceptionType.CRCError);

            }
            else if (dataRx[1] >= 0x80) // Check if its an exception package
            {
                HandelExceptionPackage(dataRx);
            }
            else
            {
                if (dataRx[1] != dataTx[1])
                {
                    log.DebugFormat("Got package with wrong command");
                    throw new PackageException(PackageExceptionType.WRONG_COMMAND);
                }
                else if (dataRx[1] == (byte)MB_cmd.READ_COIL_BITS || dataRx[1] == (byte)MB_cmd.READ_INPUT_BITS)
                {
                    // The requested bit count is read back from request bytes 4 and 5, high byte
                    // first. For example, 10 bits need 10 / 8 + 1 = 2 bytes.
                    int requestedBitCount = (dataTx[4] << 8) + dataTx[5];
                    int receivedByteCount = dataRx[2];
                    int calculatedByteCount = (requestedBitCount / 8) + ((requestedBitCount % 8) > 0 ? 1 : 0);
                    if (receivedByteCount != calculatedByteCount)
                    {
                        throw new PackageException(PackageExceptionType.WRONG_LENGTH);
                    }
                }
                else if ((dataRx[1] == (byte)MB_cmd.READ_HOLDING_REGS || dataRx[1] == (byte)MB_cmd.READ_INPUT_REGS)
                    && ((dataRx[2] / 2) != ((dataTx[4] << 8) + dataTx[5])))
                {
                    throw new PackageException(PackageExceptionType.WRONG_LENGTH);
                }
                else if (dataRx[1] == (byte)MB_cmd.PROGRAM_APP)
                {
                    // A 9-byte reply answers an address or data line and must echo the four
                    // address bytes from index 3.
                    if (dataRx.Length > 8)// Normal response to programing
                    {
                        int txAddress = dataTx.GetIntFromByte(3);
                        int rxAddress = dataRx.GetIntFromByte(3);

                        int txPackLength = dataTx[2];
                        int rxPackLength = dataRx[2];
                        if (txAddress != rxAddress)
                        {
                            log.InfoFormat("Address in received package does not match");
                            throw new PackageException(PackageExceptionType.WRONG_ADDRESS_IN_RECEIVE_DATA);
                        }

                        // A 9-byte request with length 4 is an address-only line, and the slave
                        // must answer with length 4.
                        if (dataTx.Length == 9
                            && txPackLength == 0x04
                            && rxPackLength != 0x04)
                        {
                            log.InfoFormat("Wrong length of programmed bytes");
                            log.InfoFormat("TxAddress:{0}, RxAddress:{1}, txPackLength:{2}, rxPackLength:{3}",
                                txAddress, rxAddress, txPackLength, rxPackLength);
                            throw new PackageException(PackageExceptionType.WRONG_LENGTH);
                        }
                        // For a data line the slave reports only the data count. For example, a
                        // request length of 0x14 (4 address plus 16 data bytes) expects 16.
                        if (dataTx.Length > 9
                            && ((txPackLength - 4) != rxPackLength))
                        {
                            log.InfoFormat("Wrong length of programmed bytes");
                            log.InfoFormat("TxAddress:{0}, RxAddress:{1}, txPackLength:{2}, rxPackLength:{3}",
                                txAddress, rxAddress, txPackLength, rxPackLength);
                            throw new PackageException(PackageExceptionType.WRONG_LENGTH);
                        }

                    }
                    else if (dataRx.Length == 5)
                    {
                        // A 5-byte reply answers the start frame, and its length byte must equal
                        // the request's, which is zero.
                        int txCommandLength = dataTx[2];
                        int rxCommandLength = dataRx[2];

                        if (txCommandLength != rxCommandLength)
                        {
                            log.InfoFormat("Wrong length of programmed bytes");
                            throw new PackageException(PackageExceptionType.WRONG_LENGTH);
                        }
                    }

                }
            }
            log.InfoFormat("Received package is ok");

            return true;
        }
        /// <summary>
        /// Sends one request and fills dataRx with the validated reply, or with null for a
        /// broadcast. Each attempt clears stale input, writes the frame and reads a 4-byte header,
        /// sizes the rest with DetermineByteCount, and then reads and checks the full frame. Any
        /// exception, including a slave exception reply, leads to a new attempt until Retries is
        /// used up.
        /// </summary>
        private void SendReceive(byte[] dataTx, out byte[] dataRx)
        {
            byte modBusTry = 0;
            do
            {
                // A fresh 300-byte buffer for each attempt; after the header it is resized to the
                // exact frame length.
                dataRx = new byte[300];
                int numOfBytesNeeded = 4;
                int numOfBytesTotal = 0;
                DateTime timeStamp;
                bool modbusIdFound = false;

                try
                {
                    // Leftover bytes would be taken for the start of the reply, so they are
                    // discarded before writing.
                    if (serialPort.BytesToRead > 0)
                    {
                        log.DebugFormat("Receive buffer not empty, There is a other master or bus or there is noise on the bus.");
                        ClearBuffer();
                    }

                    DateTime transmitTimestamp = DateTime.UtcNow;
                    Write(dataTx);

                    // A broadcast gets no reply: dataRx becomes null, and the break leaves the
                    // retry loop as a success.
                    if (dataTx[0] == 0 && ThreadModbusID0AsNormalID == false)
                    {
                        dataRx = null;
                        break;
                    }

                    // One deadline covers both the header and the body phases, ReadTimeout
                    // milliseconds after Write returns.
                    timeStamp = DateTime.UtcNow.AddMilliseconds(ReadTimeout);

                    while (numOfBytesTotal < 4)
                    {
                        int temp = 4 - numOfBytesTotal;
                        // Sleeps for the time the missing header bytes need on the line plus 4 ms;
                        // for example, 4 bytes at 38400 baud with 8N1 give about 1 + 4 = 5 ms.
                        Delays.accurateSleep(checked((int)(calcTimeNedded(temp) + 3 + 1)));
                        if (serialPort.BytesToRead > 0)
                        {

                            if (modbusIdFound == false)
                            {
                                DateTime firstByteTimeStamp = DateTime.UtcNow;
                                // Until the slave id is found, it reads directly from the stream
                                // without Read's extra wait.
                                numOfBytesTotal += serialPort.BaseStream.Read(dataRx, numOfBytesTotal, temp);
                                int startOfPackage = 0;
                                // Finds the first byte equal to the request's slave address. Bytes
                                // before it are logged and shifted out, so noise ahead of the
                                // reply is dropped.
                                for (; dataRx[startOfPackage] != dataTx[0] && startOfPackage < numOfBytesTotal; startOfPackage++) ;

                                if (startOfPackage > 0)
                                {
                                    log.Info("Dropped bytes : " + ByteArrayHelpers.ByteArrayToHexString(dataRx, 0, startOfPackage));
                                    System.Array.Copy(dataRx, startOfPackage, dataRx, 0, numOfBytesTotal);
                                    numOfBytesTotal -= startOfPackage;
                                }
                                if (dataRx[0] == dataTx[0])
                                {
                                    // Once the buffer starts with the slave address, later header
                                    // bytes are appended through Read without scanning.
                                    modbusIdFound = true;
                                }
                            }
                            else
                            {
                                numOfBytesTotal += Read(dataRx, numOfBytesTotal, temp);
                            }
                        }

                        if (DateTime.UtcNow >= timeStamp)
                        {
                            log.DebugFormat("Got timeout in pre receive");
                            throw new TimeoutException();
                        }

                    }

                    log.DebugFormat("Rx pre : {0}", ByteArrayHelpers.ByteArrayToHexString(dataRx, 0, numOfBytesTotal));
                    // With the header in hand, the full length is known; an unknown code or
                    // subcommand throws here.
                    numOfBytesNeeded = DetermineByteCount(dataRx, dataTx);
                    log.Debug("Bytes to read : " + numOfBytesNeeded);
                    System.Array.Resize(ref dataRx, numOfBytesNeeded);

                    // Reads until the rest of the frame has been read or is already waiting in the
                    // input buffer. Timing out requires both a short frame and a passed deadline.
                    do
                    {
                        numOfBytesTotal += Read(dataRx, numOfBytesTotal, numOfBytesNeeded - numOfBytesTotal);
                        if (numOfBytesTotal < numOfBytesNeeded && DateTime.UtcNow >= timeStamp)
                        {
                            log.Debug("Got timeout");
                            throw new TimeoutException();
                        }
                    } while (serialPort.BytesToRead < (numOfBytesNeeded - numOfBytesTotal));

                    // Picks up a remainder that was buffered when the loop above stopped.
                    if (serialPort.BytesToRead >= (numOfBytesNeeded - numOfBytesTotal)
                        && (numOfBytesNeeded - numOfBytesTotal) > 0)
                    {
                        numOfBytesTotal += Read(dataRx, numOfBytesTotal, numOfBytesNeeded - numOfBytesTotal);
                    }


                    // Trims to what was actually received, so a short frame fails the CRC or
                    // length checks.
                    System.Array.Resize(ref dataRx, numOfBytesTotal);

                    log.InfoFormat("Rx : {0}", ByteArrayHelpers.ByteArrayToHexString(dataRx));
                    CheckReceivedPackage(dataRx, dataTx);

                    DateTime endTime = DateTime.UtcNow;


                    // For logging only: the measured round trip is compared with the pure line
                    // time of both frames plus 3 ms.
                    float minTime = calcTimeNedded(dataTx.Length) + calcTimeNedded(dataRx.Length) + 3;
                    log.DebugFormat("Communication time used {0}ms min calculated time {1}ms.  ratio:{2:0.##}x", (endTime - transmitTimestamp).TotalMilliseconds, minTime, (endTime - transmitTimestamp).TotalMilliseconds / minTime);
                    break;

                }
                catch (Exception)
                {
                  
                    // Example with Retries = 3: failures on attempts 1 and 2 continue, and the
                    // third failure is rethrown. With Retries at 0 or 1, the first failure is
                    // rethrown.
                    if (modBusTry + 1 >= (modBusPortConfig.Retries))
                    {
                        throw;
                    }
                    log.ErrorFormat("Try : {0}", modBusTry + 1);
                    continue;
                }

            } while (++modBusTry <= modBusPortConfig.Retries);
        }

        #region LANNERIO Subcommands

        /// <summary>
        /// The reply carries its payload length in byte 3 and the payload from byte 4. This matches
        /// the 4 + length + 2 size that DetermineByteCount gives read-style subcommands.
        /// </summary>
        private byte[] OJWriteCommandResponseData(OJ_SUB_cmd cmd)
        {
            List<byte> command = new List<byte>();
            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.OJ_SUB_CMD);
            command.Add((byte)cmd);
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));

            byte[] dataOut;
            SendReceive(command.ToArray(), out dataOut);

            if (ModBusSlaveAddress == 0 && ThreadModbusID0AsNormalID == false)
            {
                throw new PackageException(PackageExceptionType.CAN_NOT_RECEIVE_DATA_FROM_BROADCAST);
            }

            // Example: byte 3 = 10 copies reply bytes 4 to 13.
            byte[] dataIn = new byte[dataOut[3]];
            Array.Copy(dataOut, 4, dataIn, 0, dataOut[3]);
            return dataIn;
        }

        /// <summary>
        /// Same as the payload-less version, with one extra request byte after the subcommand.
        /// </summary>
        private byte[] OJWriteCommandResponseData(OJ_SUB_cmd cmd, byte data)
        {
            List<byte> command = new List<byte>();
            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.OJ_SUB_CMD);
            command.Add((byte)cmd);
            command.Add(data);
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));

            byte[] dataOut;
            SendReceive(command.ToArray(), out dataOut);

            if (ModBusSlaveAddress == 0 && ThreadModbusID0AsNormalID == false)
            {
                throw new PackageException(PackageExceptionType.CAN_NOT_RECEIVE_DATA_FROM_BROADCAST);
            }

            byte[] dataRx = new byte[dataOut[3]];
            Array.Copy(dataOut, 4, dataRx, 0, dataOut[3]);
            return dataRx;
        }

        /// <summary>
        /// Sends a two-byte value after the subcommand and decodes one register from the reply,
        /// starting at byte 3.
        /// </summary>
        private UInt16 OJWriteUShortResponseUShort(OJ_SUB_cmd cmd, ushort value)
        {
            List<byte> command = new List<byte>();
            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.OJ_SUB_CMD);
            command.Add((byte)cmd);
            command.AddRange(ByteArrayHelpers.GetBytes(value));
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));

            byte[] dataOut;
            SendReceive(command.ToArray(), out dataOut);

            if (ModBusSlaveAddress == 0 && ThreadModbusID0AsNormalID == false)
            {
                throw new PackageException(PackageExceptionType.CAN_NOT_RECEIVE_DATA_FROM_BROADCAST);
            }

            return ByteArrayHelpers.GetUShortArrayFromByte(dataOut, 3, 1)[0];
        }

        /// <summary>
        /// Sends a length-prefixed block after the subcommand. The 6-byte reply is taken as a
        /// single status byte at index 3.
        /// </summary>
        private byte OJWriteDataResponseByte(OJ_SUB_cmd cmd, byte[] data)
        {
            List<byte> command = new List<byte>();
            command.Add(ModBusSlaveAddress);
            command.Add((byte)MB_cmd.OJ_SUB_CMD);
            command.Add((byte)cmd);
            command.Add((byte)data.Length);
            command.AddRange(data);
            command.AddRange(CalculateCrc<byte[]>(command.ToArray()));

            byte[] dataOut;
            SendReceive(command.ToArray(), out dataOut);

            if (ModBusSlaveAddress == 0 && ThreadModbusID0AsNormalID == false)
            {
                throw new PackageException(PackageExceptionType.CAN_NOT_RECEIVE_DATA_FROM_BROADCAST);
            }
            return dataOut[3];
        }

        #endregion Publics

        #region Privates
        #endregion Privates


        #region Serial Port
        /// <summary>
        /// Closes an open port but keeps the object so Open can reuse it. The 200 ms pause runs
        /// whenever a port object exists, before a reopen can follow, and any error is only logged.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.serialPort != null)
                {
                    if (IsOpen)
                        this.serialPort.Close();
                    Delays.accurateSleep(200);
                }
            }
            catch (Exception ex)
            {

                log.WarnFormat("{0}", ex);
            }
            finally
            {

            }
        }

        /// <summary>
        /// Creates the port if needed, copies every stored setting onto it, then opens it.
        /// </summary>
        public void Open()
        {
            if (this.serialPort == null)
            {
                this.serialPort = new SerialPort();
            }

            serialPort.PortName = portName;
            serialPort.StopBits = modBusPortConfig.StopBits;
            serialPort.Parity = modBusPortConfig.Parity;
            serialPort.BaudRate = modBusPortConfig.BaudRate;
            serialPort.ReadTimeout = ReadTimeout;
            serialPort.WriteTimeout = modBusPortConfig.WriteTimeout;
            // DiscardNull is written only while it is on or was on the last time, and
            // serialPortDiscardNull records the value applied.
            if (modBusPortConfig.DiscardNull || serialPortDiscardNull)
                serialPortDiscardNull = serialPort.DiscardNull = modBusPortConfig.DiscardNull;
            serialPort.DataBits = modBusPortConfig.DataBits;

            // An IOException on open is retried up to ten attempts in total, 50 ms apart, and the
            // tenth is rethrown; any other exception propagates at once.
            int tries = 10;
            do
            {
                try
                {
                    serialPort.Open();
                    break;
                }
                catch (System.IO.IOException)
                {
                    if (tries == 1)
                        throw;
                    Delays.accurateSleep(50);
                    continue;
                }
            } while (--tries > 0);

        }

        /// <summary>
        /// Does nothing when the port is closed.
        /// </summary>
        public void Flush()
        {
            if (serialPort.IsOpen)
                serialPort.BaseStream.Flush();
        }

        /// <summary>
        /// Writes the frame and then sleeps for its computed transmit time, so the caller's reply
        /// deadline starts roughly when the last byte has left. A closed port is only logged and
        /// nothing is sent.
        /// </summary>
        public void Write(byte[] buffer)
        {
            if (serialPort.IsOpen)
            {
                serialPort.BaseStream.Write(buffer, 0, buffer.Length);

                log.Info("Tx : " + ByteArrayHelpers.ByteArrayToHexString(buffer));

                float _calcTimeNedded = calcTimeNedded(buffer.Length);
                if (_calcTimeNedded > serialPort.WriteTimeout)
                {
                    log.WarnFormat("Write timeout is to short. It is atleast {0}ms needed for sending data. Current write timeout is {1}ms", _calcTimeNedded, WriteTimeout);
                }

                Delays.accurateSleep((int)(_calcTimeNedded));
            }
            else
            {
                log.ErrorFormat("Cant send data. Port {0} is closed. Tx : {1}", PortName, ByteArrayHelpers.ByteArrayToHexString(buffer));
            }
        }

        /// <summary>
        /// Milliseconds to transmit length bytes: always 8 data bits plus a start bit, the stop
        /// bits and an optional parity bit. Example: 38400 baud with 8N1 gives 10 bits, about 0.26
        /// ms per byte, so an 8-byte frame takes about 2.08 ms.
        /// </summary>
        public float calcTimeNedded(int length)
        {
            float bitCount = 8;//Data bits
            bitCount += 1;//Start bit

            switch (modBusPortConfig.StopBits)
            {
                case StopBits.None:
                    break;
                case StopBits.One:
                    bitCount += 1;//Stop bit
                    break;
                case StopBits.Two:
                    bitCount += 2;//Stop bit
                    break;
                case StopBits.OnePointFive:
                    bitCount += 1.5F;//Stop bit
                    break;
                default:
                    throw new Exception("Invalid value for StopBits");
            }
            if (modBusPortConfig.Parity != System.IO.Ports.Parity.None)
            {
                bitCount++;
            }

            return ((1000 / (float)modBusPortConfig.BaudRate) * bitCount * (float)length);
        }

        /// <summary>
        /// Reads up to count bytes and may return fewer, because the stream read returns whatever
        /// is available. Returns -1 when the port is closed. Callers add the result to their
        /// running total.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int read = -1;


            if (serialPort.IsOpen)
            {

                float _calcTimeNedded = calcTimeNedded(count);
                if (_calcTimeNedded > serialPort.ReadTimeout)
                {
                    log.WarnFormat("Read timeout to short. It is atleast {0}ms needed for receiving data. Current read timeout is {1}ms", _calcTimeNedded, ReadTimeout);
                }



                if (serialPort.BytesToRead < count)
                {
                    // Sleeps 70 percent of the time the missing bytes need, when that is over 1
                    // ms. Example: 20 missing bytes at 38400 baud with 8N1 take about 5.2 ms, so
                    // the sleep is 3 ms.
                    float minTime = calcTimeNedded((count - serialPort.BytesToRead));
                    if (minTime > 1)
                        Delays.accurateSleep((int)(minTime * 0.7f));

                }

                read = serialPort.BaseStream.Read(buffer, offset, count);
                log.DebugFormat("received some bytes : {0}", ByteArrayHelpers.ByteArrayToHexString(buffer, offset, read));

            }
            else
            {
                log.ErrorFormat("Can't read data. Port {0} is closed.", PortName);
            }

            return read;
        }

        /// <summary>
        /// Drops both pending input and unsent output.
        /// </summary>
        public void ClearBuffer()
        {
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();
        }
        #endregion Serial Port



        /// <summary>
        /// Returns the ProductID of the given controller.
        ///
        /// The product ID is read from the input registers starting at offset 8192
        /// using function code 0x04.
        /// </summary>
        public ProductID GetProductId()
        {
            // ReadInputRegister has already checked that the reply holds exactly 19 registers
            // before they are decoded.
            var dataRead = ReadInputRegister(SmartModbusDataModel.PID_AREA_OFFSET, 19);

            return ProductID.FromModbusRegisters(dataRead);
        }

        /// <summary>
        /// Sets the new product
        ///
        /// 1. the unlock code is written to the unlock register(SmartModbusDataModel.PID_UNLOCK_OFFSET == 8211)
        /// 2. the ProductID registers is written (SmartModbusDataModel.PID_AREA_OFFSET == 8192)
        /// </summary>
        public void SetProductId(ProductID id, ushort password)
        {
            // If the unlock write still fails after its retries, the exception propagates and the
            // ID registers are never written.
            this.WriteSingleRegister(SmartModbusDataModel.PID_UNLOCK_OFFSET, password);

            // WriteMultipleRegister rejects fewer than 1 or more than 123 registers, so
            // GetModbusRegisters must return a count in that range.
            this.WriteMultipleRegister(SmartModbusDataModel.PID_AREA_OFFSET, id.GetModbusRegisters());
        }
    }
}
