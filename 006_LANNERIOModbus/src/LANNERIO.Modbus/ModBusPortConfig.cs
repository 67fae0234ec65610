/*
 * Describes a serial Modbus link as a value type: the line settings, the slave address to talk to,
 * timeouts and a retry count, with two preset instances built from object initializers. Because it
 * is a struct, each assignment copies it, so changing a property on a copy leaves the presets
 * untouched. NeedReconfigSerialPort compares a new config with the current one to tell whether
 * only request-level settings changed or the line settings differ.
 */
using System;
using System.IO.Ports;

namespace LANNERIO.ModBus
{
    public enum ModBusAddress:byte
    {
        /// <summary>
        /// DEFAULD_MCV and DEFAULD_DVI share the value 0x36, so a byte of 0x36 cast back to this
        /// enum cannot tell them apart.
        /// </summary>
        DEFAULD_MCV = 0x36,
        DEFAULD_DVI = 0x36,
        DEFAULD_DC = 0x46,
        DEFAULD_VCH1212 = 0x4A,
        DEFAULD_DRHX = 0x4F,
        BOOTLOADER = 0xF8,
    }


    public struct ModBusPortConfig
    {
        /// <summary>
        /// ThreadModbusID0AsNormalID is not set in either preset, so it keeps its default of false.
        /// </summary>
        public static readonly ModBusPortConfig BootloaderAOC = new ModBusPortConfig
        {
            
            BaudRate = 38400,
            DataBits = 8,
            DiscardNull = false,
            ModBusSlaveAddress = (byte)ModBusAddress.BOOTLOADER,
            Parity = Parity.None,
            ReadTimeout = 1000,
            Retries = 6,
            StopBits = StopBits.One,
            WriteTimeout = 500,
        };
        
        public static readonly ModBusPortConfig OJDefault = new ModBusPortConfig { 
            BaudRate = 38400, 
            DataBits = 8, 
            DiscardNull = false, 
            ModBusSlaveAddress = (byte)ModBusAddress.DEFAULD_MCV,  
            Parity = Parity.None, 
            ReadTimeout = 200,
            Retries = 3,
            StopBits = StopBits.One,
            WriteTimeout = 500,       

        };

        public int BaudRate { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public bool DiscardNull { get; set; }
        public Byte ModBusSlaveAddress { get; set; }
        public bool ThreadModbusID0AsNormalID { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public int Retries { get; set; }
                
        public override string ToString()
        {
            return string.Format("[ModBusPortConfig BaudRate={0}, Parity={1}, DataBits={2}, StopBits={3}, DiscardNull={4}, ModBusSlaveAddress={5}, ReadTimeout={6}, WriteTimeout={7}, Retries={8}]",
            new object[] { BaudRate, Parity, DataBits, StopBits, DiscardNull, ModBusSlaveAddress, ReadTimeout, WriteTimeout, Retries });
        }

        public string ToStringModbusDevice()
        {
            return string.Format("ModBusSlaveAddress={0} BaudRate={1}, Parity={2}, StopBits={3}",
            new object[] { ModBusSlaveAddress, BaudRate, Parity, StopBits });
        }

        /// <summary>
        /// Only BaudRate, StopBits, Parity, DataBits and DiscardNull are compared. Slave address,
        /// timeouts, retries and ThreadModbusID0AsNormalID are ignored, so comparing BootloaderAOC
        /// with OJDefault returns false.
        /// </summary>
        public bool NeedReconfigSerialPort(ModBusPortConfig other)
        {
            bool ret = false;

            if (this.BaudRate != other.BaudRate || this.StopBits != other.StopBits || this.Parity != other.Parity || this.DataBits != other.DataBits || this.DiscardNull != other.DiscardNull)
            {
                ret = true;
            }
            
            return ret;
        }
    }
}
