/*
 * Function codes, one byte each, for Modbus reads, writes and two extra operations.
 */
using System;

namespace LANNERIO.ModBus
{
    public enum MB_cmd:Byte
    {
        READ_COIL_BITS = 0x01,
        READ_INPUT_BITS = 0x02,
        READ_HOLDING_REGS = 0x03,
        READ_INPUT_REGS = 0x04,
        WRITE_SINGLE_COIL = 0x05,
        WRITE_SINGLE_REG = 0x06,
        WRITE_MULTI_COIL = 0x0F ,
        WRITE_MULTI_REG = 0x10,
        PROGRAM_APP = 0x42,
        /// <summary>
        /// ModbusException reads this code's sub command from response byte 2.
        /// </summary>
        OJ_SUB_CMD = 0x43
    }
}
