/*
 * Numbers each state bit the drive reports by its position in the status bitmap that StateBits_t
 * indexes. Several members share a value because a position can carry different meanings, as the
 * grouping comments show. A value alone therefore does not identify a name, and Enum.GetName
 * returns only one of the names that share it.
 */
using System;

namespace LANNERIO.MCV
{
    public enum StateBits : ushort
    {
        V_LO_Alarm = 0,                     //2.2
        V_HI_Alarm = 1,                     //2.2
        I_HI_Alarm = 2,                     //2.2
        Temperature_High = 3,               //2.2
        Input_Phase_Error = 4,              //2.2
        Rotor_Blocked = 5,                  //2.2
        Current_Limit = 6,                  //2.2
        Voltage_Limit = 7,                  //2.2
        Rotor_Direction_Fault = 8,          //2.2
        EEPROM_Error = 9,                   //2.2
        Internal_Stop = 10,                 //2.2
        Earth_Fault = 11,
        Brake_Chopper_Fault = 12,            // < 3.0
        /// <summary>
        /// Has the same position as Brake_Chopper_Fault, so StateBits_t describes bit 12 only
        /// through the Brake_Chopper_Fault rows, and its row from version 400 upward is named "STO
        /// Fault".
        /// </summary>
        STO_Error = 12,

        Motor_Phase_Error = 13,             //2.2
        Communication_Error_MOC = 14,       //2.2
        V_Ripple = 15,                      //2.2
        Digital_Input_1 = 16,               //2.2
        Digital_Input_2 = 17,               //2.2
        Ext_24V_Supply_Overload = 18,       //2.2
        MOC_In_Bootloader = 19,             //2.2
        DigitalInput3_IOM = 20,             //2.2
        DigitalInput4_IOM = 21,             //2.2
        Communication_Error_IOM = 22,       //2.2
        Motor_Overheat_IOM = 23,            //2.2
        Windmilling = 24,                   //2.2
        Rotation_Ok = 25,                   //2.2
        IO_Config_Mismatch = 26,
        Config_Write_Attempt = 27,
        Unsaved_User_Data = 28,

        // Pump specific
        I_in_Limit = 29,
        LowSpeed = 30,
        PreheatActive = 31,
        UNDERVOLTAGE_17V = 32,

        // Grid specific
        Communication_Error_GOC = 32,
        GOC_In_Bootloader = 33,
        GOC_VoltageUnbalance_Fault = 34,
        GOC_OverVoltage_Fault = 35,
        GOC_Earth_Fault = 36,
        GOC_OverCurrent_Fault = 37,

        //Specific Version
        DigitalOutAsInput_3 = 33,           // 2.5 up to 2.9
        TachWasLow = 34,                    // 2.5 up to 2.9
        DIGITAL_INPUT_5_AOC = 38,           // Since 4.0

        STO_Test_Failed = 39,               // Since 2.5 < 3.0; Since 4.0
        COOLING_FAN_MISSING = 40            // Since 4.0
    }
}
