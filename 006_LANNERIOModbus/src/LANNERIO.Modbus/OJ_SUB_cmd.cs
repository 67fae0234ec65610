/*
 * Sub command bytes in blocks: 0xD1 to 0xD4 read logs, 0xDC to 0xDF clear them, 0xE0 to 0xED
 * handle controller, motor, load and grid configuration, and 0xF0 to 0xF1 user configuration.
 */
namespace LANNERIO.ModBus
{
    public enum OJ_SUB_cmd : byte
    {
        // Read data sub command
        LOG_READ = 0xD1,
        LOG_READ_EXT_ALARM = 0xD2,
        LOG_READ_EVENT = 0xD3,
        LOG_READ_VIBRATION = 0xD4,

        // Clear data sub command
        LOG_VIBRATION_CLEAR = 0xDC,
        LOG_EVENT_CLEAR = 0xDD,
        LOG_EXT_ALARM_CLEAR = 0xDE,
        LOG_CLEAR = 0xDF,

        // Read/Write configure sub command
        CONFIG_CONTROLLER_WRITE = 0xe0,
        CONFIG_CONTROLLER_READ = 0xe1,
        CONFIG_MOTOR_WRITE = 0xe2,
        CONFIG_MOTOR_READ = 0xe3,
        CONFIG_LOAD_WRITE = 0xe4,
        CONFIG_LOAD_READ = 0xe5,
        CONFIG_MOTOR_LIST_GET = 0xe6,
        CONFIG_LOAD_LIST_GET = 0xe7,
        CONFIG_MOTOR_DELETE_ONE = 0xe8,
        CONFIG_LOAD_DELETE_ONE = 0xe9,
        CONFIG_MOTOR_DELETE_ALL = 0xea,
        CONFIG_LOAD_DELETE_ALL = 0xeb,
        CONFIG_GRID_WRITE = 0xec,
        CONFIG_GRID_READ = 0xed,

        CONFIG_USER_WRITE = 0xf0,
        CONFIG_USER_READ = 0xf1,

    }

}
