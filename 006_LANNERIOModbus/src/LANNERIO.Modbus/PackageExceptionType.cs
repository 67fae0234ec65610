/*
 * Faults found in a frame, such as bad CRC, ID, command, length, sub command or address, with
 * UnKnown at zero.
 */
namespace LANNERIO.ModBus
{
    public enum PackageExceptionType : byte
    {
        UnKnown = 0x00,

        CRCError = 0x01,

        WRONG_MODBUSID = 0x02,

        WRONG_COMMAND = 0x03,

        WRONG_LENGTH = 0x04,

        UNKOWEN_COMMAND = 0x05,

        UNKOWEN_OJ_SUBCOMMAND = 0x06,

        CAN_NOT_RECEIVE_DATA_FROM_BROADCAST = 0x07,

        WRONG_ADDRESS_IN_RECEIVE_DATA = 0x08,
    }
}
