/*
 * Slave error codes as carried in a Modbus exception reply, with UNKNOWN as the zero value a
 * property holds when no code was set.
 */
namespace LANNERIO.ModBus
{
    public enum ModbusExceptionType : byte
    {
        UNKNOWN = 0x00,

        // Modbus standard response error codes
        ILLEGAL_FUNCTION = 0x01,
        ILLEGAL_DATA_ADDRESS = 0x02,
        ILLEGAL_DATA_VALUE = 0x03,
        SLAVE_DEVICE_FAILURE = 0x04,
        ACKNOWLEDGE = 0x05,
        SLAVE_DEVICE_BUSY = 0x06,
        NEGATIVE_ACKNOWLEDGE = 0x07,
        MEMORY_PARITY_ERROR = 0x08,
        GATEWAY_PATH_UNAVAILABLE = 0x0A,
        GATEWAY_TARGET_DEVICE_FAILED_TO_RESPOND = 0x0B,
    }
}
