/*
 * Names each coil address the drive exposes, so code reads and writes a single control bit by
 * member rather than by raw number. The ushort underlying type matches a 16-bit Modbus address.
 */
namespace LANNERIO.MCV
{
    /// <summary>
    /// Coil Address for Holding Registers
    /// </summary>
    public enum CoilBits : ushort
    {
        MOTOR_ON_OFF = 0,
        RESET_ALARM = 1,
        MOTOR_SINGLE_PHASE = 2,
        FIRE_MODE_ACTIVE = 3,
        JUMP_TO_BOOTLOADER = 4,
        ROTATION_DIRECTION = 5,
        DISABLE_I_RIPPLE_PROTECTION = 6,
        CONTROL_ANALOG_INPUT = 7,
        USE_ALTERNATE_COMMUNICATION_SETTINGS = 8,
        AUTO_DETECT_COMMUNICATION = 9,
        ANALOG_START_SIGNAL = 10,
        INVERSE_ANALOG_SPEED_INPUT = 11,
        ALLOW_USING_FIELD_WEAKENING = 12,
        ALLOW_USING_BRAKE_CHOPPER = 13,
        /// <summary>
        /// Shares value 13 with ALLOW_USING_BRAKE_CHOPPER, so both names address the same coil, and
        /// Enum.GetName may return either of them.
        /// </summary>
        INTERNAL_BUZZER = 13,
        ALLOW_USING_COOLING_FAN = 14,
        CONFIG_3x230V = 15,
        START_VOLTAGE_1V = 16,
        VERY_HIGH_SWITCH_FREQUENCY = 17,

        /// <summary>
        /// Coil for holding register. Protects the drive's parameters against accidental change. 
        /// Writing to parameters is only possible when this parameter is 0.
        /// </summary>
        WRITING_PROTECT_CONFIG = 18,
        CLEAR_POWER_LOG = 19,
        MOTOR_OUTPUT_OFF = 20,
        SHOW_ALARM_TYPE_WITH_LED_BLINK = 21, 
        AUTODETECT_CONTROL_MODE = 22,
        SET_OUTPUT_PIN = 23,
        CONTROL_ON_OFF_AI_2 = 24,
        INVERT_AO_1 = 25,
        INVERT_AO_2 = 26,
        FIRE_MODE_POLARITY = 27,
        /// <summary>
        /// Addresses 28 and 29 have no member; the numbering resumes at 30.
        /// </summary>
        ANALOG_FIREMODE = 30,
        HMI_MANUAL_OVERRRIDE = 31,
        SET_RELAY_1 = 32,
        SET_RELAY_2 = 33,
        FIRMWARE_LOCKED = 34,
        BACNET_ENABLE = 35,
        BACNET_AUTODETECT_ENABLE = 36,
        CONTINUE_AT_COMM_TIMEOUT = 37,
        ZERO_PERCENT_AS_ZERO_RPM = 38,
        SET_MOC_TIME = 39,
    }
}
