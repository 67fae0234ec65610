/*
 * Declares a logging level scale and a serializable serial-link setting made of port, baud rate,
 * parity, stop bits and Modbus ID.
 */
using System;

using LANNERIO.DV.Common;


namespace LANNERIO.MCV
{
    public enum LoggingLevel { Debug, Info, Warning, Error }
    [Serializable]
    public struct PortSetting_t
    {
        public string ComPort;
        public int BaudRate;
        public System.IO.Ports.Parity parity;
        public System.IO.Ports.StopBits stopBits;
        public byte ModBusID;
    }
}
