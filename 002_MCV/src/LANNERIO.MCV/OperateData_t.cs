using LANNERIO.DataTypes;
using LANNERIO.DV.Common;
using System;
using System.Text;

namespace LANNERIO.MCV
{
    /// <summary>
    /// Holds all live data for the controller.
    /// Both input and output is contained in this class.
    /// </summary>
    public struct OperateData_t
    {
        /// <summary>
        /// Flag to know if ANY data has been changed
        /// </summary>
        private bool userHasChangedControlData;

        /// <summary>
        /// Holds current version
        /// </summary>
        private Version_t version;

        // Output to controller.
        /// <summary>
        /// Flag to know if On_Off has been changed
        /// </summary>
        public bool On_OffDataToSet;

        /// <summary>
        /// StartStop refer to output signal thats controls the fan. This signal is always present before any speed is output from the controller.
        /// </summary>
        /// <remarks>
        /// In AC-SIO-01 version: "On_Off"
        /// In AC-SIO-02 version: "StartStop"
        /// In AC-SIO-03 version: "StartStop"                       ** No Change
        /// In AC-SIO-04 version: "StartStop"                       ** No Change
        /// In AC-SIO-05 version: "StartStop"                       ** No Change
        /// In AC-SIO-06 version: "StartStop"                       ** No Change
        /// In AC-SIO-07 version: "StartStop"                       ** No Change
        /// In AC-SIO-08 version: "StartStop, PWM"                  ** Added: "PWM"
        /// In AC-SIO-09 version: "StartStop"                       ** 'PWM' removed
        /// In AC-SIO-0A version: "StartStop"                       ** No Change
        /// In AC-SIO-0B version: "StartStop"                       ** No Change
        /// In AC-SIO-0C version: "StartStop"                       ** No Change
        /// In AC-SIO-0D version: "StartStop"                       ** No Change
        /// In AC-SIO-0E version: "StartStop"                       ** No Change
        /// In AC-SIO-0F version: "StartStop"                       ** No Change
        /// In AC-SIO-100 version: "StartStop"                      ** No Change
        /// In AC-SIO-101 version: "StartStop"                      ** No Change
        /// In AC-SIO-102 version: "StartStop"                      ** No Change
        /// In AC-SIO-103 version: "StartStop"                      ** No Change
        /// In AC-SIO-104 version: "StartStop"                      ** No Change
        /// In AC-SIO-105 version: "StartStop"                      ** No Change
        /// In AC-SIO-106 version: "StartStop"                      ** No Change
        /// In AC-SIO-107 version: "StartStop"                      ** No Change
        /// In AC-SIO-108 version: "StartStop"                      ** No Change
        /// In AC-SIO-109 version: "StartStop"                      ** No Change
        /// In AC-SIO-10A version: "StartStop"                      ** No Change
        /// In AC-SIO-10B version: "StartStop"                      ** No Change
        /// In AC-SIO-10C version: "StartStop"                      ** No Change
        /// In AC-SIO-10D version: "StartStop"                      ** No Change
        /// </remarks>
        private bool on_Off;

        /// <summary>
        /// Control_10V_Input defines the control mode of the controller as follows.
        /// A value of 0: The fan will operate using MODBUS control.
        /// A value of 1: The fan will operate by analog 0-10VDC control.
        /// NOTE: This coil is excluded when the controller version is AC-SIO-08 or lower ( speed control is always via MODBUS )
        /// </summary>
        /// <remarks>
        /// In AC-SIO-08 version: Excluded
        /// In AC-SIO-09 version: "Control_10V_Input"
        /// In AC-SIO-0A version: "Control_10V_Input"               ** No Change
        /// In AC-SIO-0B version: "Control_10V_Input"               ** No Change
        /// In AC-SIO-0C version: "Control_10V_Input"               ** No Change
        /// In AC-SIO-0D version: "Control_10V_Input"               ** No Change
        /// In AC-SIO-0E version: "Control_10V_Input"               ** No Change
        /// In AC-SIO-0F version: "Control_10V_Input"               ** No Change
        /// In AC-SIO-100 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-101 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-102 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-103 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-104 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-105 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-106 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-107 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-108 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-109 version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-10A version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-10B version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-10C version: "Control_10V_Input"              ** No Change
        /// In AC-SIO-10D version: "Control_10V_Input"              ** No Change
        /// </remarks>
        public bool Control_10V_Input;

        /// <summary>
        /// AutoDetectControlMode defines if the controller shall evaluate the MODBUS speed control signal,
        /// or if it whould only evaluate the analog 0-10V control.
        /// A value of 0: The fan will operate using MODBUS control if it is available, otherwise evaluation of analog control.
        /// A value of 1: The fan will operate by analog 0-10VDC control and not evaluate MODBUS ctrl at all.
        /// NOTE 1: Setting AutoDetectControlMode while IsFanRunning==True has no effect until IsFanRunning==False.
        /// NOTE 2: Deprecated to add full support for identifying the UI control-mode.
        /// NOTE 3: Only valid from controller version AC-SIO-0A to AC-SIO-0F and AC-SIO-101, AC-SIO-103 and AC-SIO-105
        /// </summary>
        /// <remarks>
        /// In AC-SIO-08 version: Excluded
        /// In AC-SIO-09 version: Excluded
        /// In AC-SIO-0A version: "AutoDetectControlModeSet"
        /// In AC-SIO-0B version: "AutoDetectControlModeSet"        ** No Change
        /// In AC-SIO-0C version: "AutoDetectControlModeSet"        ** No Change
        /// In AC-SIO-0D version: "AutoDetectControlModeSet"        ** No Change
        /// In AC-SIO-0E version: "AutoDetectControlModeSet"        ** No Change
        /// In AC-SIO-0F version: "AutoDetectControlModeSet"        ** No Change
        /// In AC-SIO-100 version: Deprecated / Replaced by MonitorMode
        /// In AC-SIO-101 version: "AutoDetectControlModeSet"       ** No Change
        /// In AC-SIO-102 version: Deprecated / Replaced by MonitorMode
        /// In AC-SIO-103 version: "AutoDetectControlModeSet"       ** No Change
        /// In AC-SIO-104 version: Deprecated / Replaced by MonitorMode
        /// In AC-SIO-105 version: "AutoDetectControlModeSet"       ** No Change
        /// In AC-SIO-106 version: Deprecated / Replaced by MonitorMode
        /// In AC-SIO-107 version: Deprecated / Replaced by MonitorMode
        /// In AC-SIO-108 version: Deprecated / Replaced by MonitorMode
        /// In AC-SIO-109 version: Deprecated / Replaced by MonitorMode
        /// In AC-SIO-10A version: Deprecated / Replaced by MonitorMode
        /// In AC-SIO-10B version: Deprecated / Replaced by MonitorMode ** No Change
        /// In AC-SIO-10C version: Deprecated / Replaced by MonitorMode ** No Change
        /// In AC-SIO-10D version: Deprecated / Replaced by MonitorMode ** No Change
        /// </remarks>
        public bool AutoDetectControlMode;

        /// <summary>
        /// FiremodeActive It set the controller in firemode.
        /// A value of 0: The fan will run normal operation.
        /// A value of 1: The fan will run as defined in Firemodesetup.
        /// </summary>
        /// <remarks>
        /// In AC-SIO-08 version: Excluded
        /// In AC-SIO-09 version: Excluded
        /// In AC-SIO-0A version: Excluded
        /// In AC-SIO-0B version: Excluded
        /// In AC-SIO-0C version: Excluded
        /// In AC-SIO-0D version: Excluded
        /// In AC-SIO-0E version: Excluded
        /// In AC-SIO-0F version: Excluded
        /// In AC-SIO-100 version: "FiremodeActive"
        /// In AC-SIO-101 version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-102 version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-103 version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-104 version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-105 version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-106 version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-107 version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-108 version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-109 version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-10A version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-10B version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-10C version: "FiremodeActive"                 ** No Change
        /// In AC-SIO-10D version: "FiremodeActive"                 ** No Change
        /// </remarks>
        public bool FiremodeActive;


        /// <summary>
        /// HMIManualOverrride enforces the fan controller in a specific speed.
        /// A value of True will set the controller to run at speed as 10VDC analog or MODBUS at speed "PrcSet". Overriding "Control_10V_Input"
        /// A value of False fan will operate as specified by "Control_10V_Input"
        /// </summary>
        /// <remarks>
        /// In AC-SIO-08 version: Excluded
        /// In AC-SIO-09 version: Excluded
        /// In AC-SIO-0A version: Excluded
        /// In AC-SIO-0B version: Excluded
        /// In AC-SIO-0C version: Excluded
        /// In AC-SIO-0D version: Excluded
        /// In AC-SIO-0E version: Excluded
        /// In AC-SIO-0F version: Excluded
        /// In AC-SIO-100 version: Excluded
        /// In AC-SIO-101 version: Excluded
        /// In AC-SIO-102 version: Excluded
        /// In AC-SIO-103 version: Excluded
        /// In AC-SIO-104 version: Excluded
        /// In AC-SIO-105 version: Excluded
        /// In AC-SIO-106 version: "HMIOverride"
        /// In AC-SIO-107 version: "HMIManualOverride"              ** Name Change
        /// In AC-SIO-108 version: "HMIManualOverride"              ** No Change
        /// In AC-SIO-109 version: "HMIManualOverride"              ** No Change
        /// In AC-SIO-10A version: "HMIManualOverride"              ** No Change
        /// In AC-SIO-10B version: "HMIManualOverride"              ** No Change
        /// In AC-SIO-10C version: "HMIManualOverride"              ** No Change
        /// In AC-SIO-10D version: "HMIManualOverride"              ** No Change
        /// </remarks>
        public bool HMIManualOverrride;

        /// <summary>
        /// Flag to know if ResetAlarm has been changed
        /// </summary>
        public bool ResetAlarmDataToSet;
        /// <summary>
        /// ResetAlarm If the controller is stopped due to an alarm state, a reset is 
        /// possible by writing a state value '1', to the controller. NOTE that writing 
        /// can happen immediately after another alarm or signal as the internal state machine
        /// still possess the alarm state. In order to reset the alarm a reset must be given
        /// while the alarm is still active.
        /// </summary>
        /// <remarks>
        /// In AC-SIO-08 version: "AlarmReset"
        /// In AC-SIO-09 version: "ResetAlarm"                      ** Name Change
        /// In AC-SIO-0A version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0B version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0C version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0D version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0E version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0F version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-100 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-101 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-102 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-103 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-104 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-105 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-106 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-107 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-108 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-109 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-10A version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-10B version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-10C version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-10D version: "ResetAlarm"                     ** No Change
        /// </remarks>
        private bool resetAlarm;


        /// <summary>
        /// Flag to know if PrcSet has been changed
        /// </summary>
        public bool PrcSetDataToSet;

        /// <summary>
        /// Internal data for PrcSet
        /// </summary>
        /// <remarks>
        /// Value in 2 decimals ex 4535 => 45,35%
        /// In AC-SIO-08 version: "SetMODBUS"
        /// In AC-SIO-09 version: "PRCsetMODBUS"                    ** Name Change
        /// In AC-SIO-0A version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0B version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0C version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0D version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0E version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0F version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-100 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-101 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-102 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-103 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-104 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-105 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-106 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-107 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-108 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-109 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-10A version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-10B version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-10C version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-10D version: "PRCsetMODBUS"                   ** No Change
        /// </remarks>
        private ushort prcSet;

        /// <summary>
        /// Minimum speed in RPM for fan
        /// </summary>
        /// <remarks>
        /// "MinRPM" only present for version AC-SIO-08, AC-SIO-0A, AC-SIO-0C, AC-SIO-0E
        /// In AC-SIO-08 version: "MinRPM"
        /// In AC-SIO-09 version: Excluded
        /// In AC-SIO-0A version: "MinrpmModbus"                    ** Name Change
        /// In AC-SIO-0B version: Excluded
        /// In AC-SIO-0C version: "MinrpmDZ"                        ** Name Change
        /// In AC-SIO-0D version: Excluded
        /// In AC-SIO-0E version: "MinrpmDZ"                        ** No Change
        /// In AC-SIO-0F version: Excluded
        /// In AC-SIO-100 version: Excluded
        /// In AC-SIO-101 version: Excluded
        /// In AC-SIO-102 version: Excluded
        /// In AC-SIO-103 version: Excluded
        /// In AC-SIO-104 version: Excluded
        /// In AC-SIO-105 version: Excluded
        /// In AC-SIO-106 version: Excluded
        /// In AC-SIO-107 version: Excluded
        /// In AC-SIO-108 version: Excluded
        /// In AC-SIO-109 version: Excluded
        /// In AC-SIO-10A version: Excluded
        /// In AC-SIO-10B version: Excluded                         ** No Change
        /// In AC-SIO-10C version: Excluded                         ** No Change
        /// In AC-SIO-10D version: Excluded                         ** No Change
        /// </remarks>
        public float MinRPM;

        /// <summary>
        /// Maximum speed in RPM for fan
        /// </summary>
        /// <remarks>
        /// "MaxRPM" only present for version AC-SIO-08, AC-SIO-0A, AC-SIO-0C, AC-SIO-0E
        /// In AC-SIO-08 version: "MaxRPM"
        /// In AC-SIO-09 version: Excluded
        /// In AC-SIO-0A version: "MaxrpmModbus"                    ** Name Change
        /// In AC-SIO-0B version: Excluded
        /// In AC-SIO-0C version: "MaxrpmDZ"                        ** Name Change
        /// In AC-SIO-0D version: Excluded
        /// In AC-SIO-0E version: "MaxrpmDZ"                        ** No Change
        /// In AC-SIO-0F version: Excluded
        /// In AC-SIO-100 version: Excluded
        /// In AC-SIO-101 version: Excluded
        /// In AC-SIO-102 version: Excluded
        /// In AC-SIO-103 version: Excluded
        /// In AC-SIO-104 version: Excluded
        /// In AC-SIO-105 version: Excluded
        /// In AC-SIO-106 version: Excluded
        /// In AC-SIO-107 version: Excluded
        /// In AC-SIO-108 version: Excluded
        /// In AC-SIO-109 version: Excluded
        /// In AC-SIO-10A version: Excluded
        /// In AC-SIO-10B version: Excluded                         ** No Change
        /// In AC-SIO-10C version: Excluded                         ** No Change
        /// In AC-SIO-10D version: Excluded                         ** No Change
        /// </remarks>
        public float MaxRPM;

        /// <summary>
        /// Internal data for ConstantDCurrent
        /// </summary>
        /// <remarks>
        /// PRC used in GOC 'constant torque'-algorithm.
        /// This parameters only present for version AC-SIO-101 or higher
        /// </remarks>
        private float constantDCurrent_perc;

        /// <summary>
        /// Flag to know if ConstantDCurrent has been changed
        /// </summary>
        public bool ConstantDCurrentDataToSet;

        /// <summary>
        /// Input register data
        /// </summary>
        public InputRegister_t InputRegister;

        /// <summary>
        /// Internal data for Status
        /// </summary>
        public StateBits_t Status;

        /// <summary>
        /// Synchronization object 
        /// </summary>
        /// <remarks>
        /// This object is to be locked, for instance when using OperationApi and reading or writing data.
        /// </remarks>
        public object SyncLock;

        /// <summary>
        /// Flag to know if ANY data has been changed
        /// </summary>
        public bool UserHasChangedControlData => userHasChangedControlData;

        /// <summary>
        /// StartStop refer to output signal thats controls the fan. This signal is always present before any speed is output from the controller.
        /// </summary>
        /// <remarks>
        /// In AC-SIO-01 version: "On_Off"
        /// In AC-SIO-02 version: "StartStop"
        /// In AC-SIO-03 version: "StartStop"                       ** No Change
        /// In AC-SIO-04 version: "StartStop"                       ** No Change
        /// In AC-SIO-05 version: "StartStop"                       ** No Change
        /// In AC-SIO-06 version: "StartStop"                       ** No Change
        /// In AC-SIO-07 version: "StartStop"                       ** No Change
        /// In AC-SIO-08 version: "StartStop, PWM"                  ** Added: "PWM"
        /// In AC-SIO-09 version: "StartStop"                       ** 'PWM' removed
        /// In AC-SIO-0A version: "StartStop"                       ** No Change
        /// In AC-SIO-0B version: "StartStop"                       ** No Change
        /// In AC-SIO-0C version: "StartStop"                       ** No Change
        /// In AC-SIO-0D version: "StartStop"                       ** No Change
        /// In AC-SIO-0E version: "StartStop"                       ** No Change
        /// In AC-SIO-0F version: "StartStop"                       ** No Change
        /// In AC-SIO-100 version: "StartStop"                      ** No Change
        /// In AC-SIO-101 version: "StartStop"                      ** No Change
        /// In AC-SIO-102 version: "StartStop"                      ** No Change
        /// In AC-SIO-103 version: "StartStop"                      ** No Change
        /// In AC-SIO-104 version: "StartStop"                      ** No Change
        /// In AC-SIO-105 version: "StartStop"                      ** No Change
        /// In AC-SIO-106 version: "StartStop"                      ** No Change
        /// In AC-SIO-107 version: "StartStop"                      ** No Change
        /// In AC-SIO-108 version: "StartStop"                      ** No Change
        /// In AC-SIO-109 version: "StartStop"                      ** No Change
        /// In AC-SIO-10A version: "StartStop"                      ** No Change
        /// In AC-SIO-10B version: "StartStop"                      ** No Change
        /// In AC-SIO-10C version: "StartStop"                      ** No Change
        /// In AC-SIO-10D version: "StartStop"                      ** No Change
        /// </remarks>
        public bool On_Off
        {
            get => on_Off;
            set
            {
                // Both flags are raised on every assignment, even when the value is unchanged.
                // Because OperateData_t is a struct, this only affects the instance the setter
                // runs on. Setting it on a copy, such as a value returned from a property, leaves
                // the original untouched.
                on_Off = value;
                On_OffDataToSet = true;
                this.userHasChangedControlData = true;
            }
        }

        /// <summary>
        /// ResetAlarm If the controller is stopped due to an alarm state, a reset is 
        /// possible by writing a state value '1', to the controller. NOTE that writing 
        /// can happen immediately after another alarm or signal as the internal state machine
        /// still possess the alarm state. In order to reset the alarm a reset must be given
        /// while the alarm is still active.
        /// </summary>
        /// <remarks>
        /// In AC-SIO-08 version: "AlarmReset"
        /// In AC-SIO-09 version: "ResetAlarm"                      ** Name Change
        /// In AC-SIO-0A version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0B version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0C version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0D version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0E version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-0F version: "ResetAlarm"                      ** No Change
        /// In AC-SIO-100 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-101 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-102 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-103 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-104 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-105 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-106 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-107 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-108 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-109 version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-10A version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-10B version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-10C version: "ResetAlarm"                     ** No Change
        /// In AC-SIO-10D version: "ResetAlarm"                     ** No Change
        /// </remarks>
        public bool ResetAlarm
        {
            get => resetAlarm;
            set
            {
                // Unlike On_Off and PrcSet, this setter does not raise userHasChangedControlData.
                // Only ResetAlarmDataToSet marks the pending write.
                resetAlarm = value;
                ResetAlarmDataToSet = true;
            }
        }

        /// <summary>
        /// Internal data for PrcSet
        /// </summary>
        /// <remarks>
        /// Value in 2 decimals ex 4535 => 45,35%
        /// In AC-SIO-08 version: "SetMODBUS"
        /// In AC-SIO-09 version: "PRCsetMODBUS"                    ** Name Change
        /// In AC-SIO-0A version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0B version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0C version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0D version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0E version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-0F version: "PRCsetMODBUS"                    ** No Change
        /// In AC-SIO-100 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-101 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-102 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-103 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-104 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-105 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-106 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-107 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-108 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-109 version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-10A version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-10B version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-10C version: "PRCsetMODBUS"                   ** No Change
        /// In AC-SIO-10D version: "PRCsetMODBUS"                   ** No Change
        /// </remarks>
        public ushort PrcSet
        {
            get => prcSet;
            set
            {
                prcSet = value;
                // PrcSet raises both its own flag and userHasChangedControlData. RPMSet also
                // writes through this setter, so both paths mark the change the same way.
                PrcSetDataToSet = true;
                this.userHasChangedControlData = true;
            }
        }

        /// <summary>
        /// Internal data for ConstantDCurrent
        /// </summary>
        public float ConstantDCurrent_perc
        {
            get => constantDCurrent_perc; set
            {
                // Only ConstantDCurrentDataToSet is raised, not userHasChangedControlData. SetData
                // never overwrites this value, so it keeps whatever was set locally or copied by
                // the second constructor.
                constantDCurrent_perc = value;
                ConstantDCurrentDataToSet = true;
            }
        }

        /// <summary>
        /// Internal data for ConstantDCurrent
        /// </summary>
        public UInt16 ConstantDCurrent_RAW => (UInt16)Frac16.ToFrac16ByScale(ConstantDCurrent_perc, 100).RAW;

        /// <summary>
        /// Source for Speed Control
        /// If SpeedControlSource==Analog then the System is running in "Monitor Mode".
        /// </summary>
        /// <remarks>
        /// If AutoDetectControlMode==1 then no other parameters has any effect.
        /// If HMIManualOverrride==1 then Control_10V_Input has no effect.
        /// SpeedControlSource:
        /// In AC-SIO-08 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-09 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-0A version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-0B version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-0C version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-0D version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-0E version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-0F version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-100 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-101 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-102 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-103 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-104 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-105 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-106 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-107 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-108 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-109 version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-10A version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-10B version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-10C version: Available as statebit '"SpeedControlSource"
        /// In AC-SIO-10D version: Available as statebit '"SpeedControlSource"
        /// </remarks>
        public Coils_t.SpeedControlSource_t SpeedControlSource => Coils_t.SpeedControlSourceFromCoils(AutoDetectControlMode, Control_10V_Input, version);

        /// <summary>
        /// Current version specified in communication.
        /// </summary>
        public LANNERIO.DV.Common.Version_t Version => version;

        /// <summary>
        /// Controller is Monitor-mode which means that it is controlled by peripherals.
        /// </summary>
        public bool MonitorMode => this.SpeedControlSource == Coils_t.SpeedControlSource_t.Analog || this.HMIManualOverrride;

        /// <summary>
        /// Set setpoint based in current speed range, MinRPM-MaxRPM
        /// </summary>
        public double RPMSet
        {
            // prcSet holds hundredths of a percent, so dividing by 100 gives percent. With MinRPM
            // 500, MaxRPM 1500 and prcSet 4535 this returns 500 + 10 * 45.35 = 953.5 rpm. There is
            // no range check here: with both bounds at 0 it returns 0 whatever prcSet is.
            get => PrcToRPM(prcSet / 100d);
            set
            {
                // For float, NaN.Equals(NaN) is true, so this rejects a NaN MaxRPM, which a plain
                // == test would not. Requiring MaxRPM > MinRPM keeps RPMToPrc from dividing by
                // zero or by a negative range. Without a usable range the setpoint falls back to
                // 0.
                if (!this.MaxRPM.Equals(float.NaN) && this.MaxRPM > 0 && this.MaxRPM > this.MinRPM)
                {
                    // RPMToPrc returns percent, and multiplying by 100 gives the two-decimal
                    // register format. Example with MinRPM 500 and MaxRPM 1500: 1000 rpm gives 50
                    // %, which becomes 5000, read as 50.00 %.
                    var newSetpoint = RPMToPrc(value) * 100;
                    // The value is clamped to 0..10000, that is 0.00 % to 100.00 %. A speed below
                    // MinRPM gives 0 and one above MaxRPM gives 10000. The ushort cast drops any
                    // remaining fraction, so 5000.7 becomes 5000.
                    PrcSet = (ushort)System.Math.Max(0, System.Math.Min(10000, newSetpoint));
                }
                else
                {
                    // Assigning through the property also raises PrcSetDataToSet and
                    // userHasChangedControlData, so the zero is marked as a pending write like any
                    // other setpoint.
                    PrcSet = 0;
                }
            }
        }

        /// <summary>
        /// Convert prc to rpm
        /// </summary>
        /// <param name="prc">Prc setpoint</param>
        public double PrcToRPM(double prc)
            => MinRPM + (MaxRPM - MinRPM) / 100d * prc;

        /// <summary>
        /// Convert rpm to prc
        /// </summary>
        /// <param name="rpm">RPM as double</param>
        public double RPMToPrc(double rpm)
            => ((rpm - MinRPM) * 100d) / (MaxRPM - MinRPM);

        /// <summary>
        /// Speed in prc out to controller. This property reflects the current state of the speed-controller.
        /// It is the abs controlling signal.
        /// </summary>
        /// <remarks>
        /// May alter based on the controlling state in MODBUS, 10v input etc.
        /// </remarks>
        public float AbsPrcOut => ((this.InputRegister.RPMout - this.MinRPM) / (this.MaxRPM - this.MinRPM)) * 100.0f;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ver">Version</param>
        public OperateData_t(Version_t ver)
        {
            // version is assigned first so that Status and InputRegister below are built for it.
            this.version = ver;

            // A struct constructor has to assign every field before it returns. All flags start
            // false and all values start at zero, so nothing is pending and no change is reported.
            this.On_OffDataToSet = false;
            this.on_Off = false;
            this.ResetAlarmDataToSet = false;
            this.resetAlarm = false;
            this.FiremodeActive = false;
            this.HMIManualOverrride = false;
            this.Control_10V_Input = false;
            this.AutoDetectControlMode = false;
            this.userHasChangedControlData = false;
            this.PrcSetDataToSet = false;
            this.prcSet = 0;
            this.MinRPM = 0;
            this.MaxRPM = 0;
            this.ConstantDCurrentDataToSet = false;
            this.constantDCurrent_perc = 0;

            this.Status = new StateBits_t(this.version);
            this.InputRegister = new InputRegister_t(this.version);

            // Each instance gets its own lock object. A default(OperateData_t) has SyncLock null,
            // and lock on a null reference throws ArgumentNullException. Instances meant to be
            // locked must therefore come from one of the constructors.
            this.SyncLock = new object();
        }

        /// <summary>
        /// Constructor using another OperateData_t
        /// </summary>
        /// <param name="ver">Drive firmware version</param>
        /// <param name="operateData">Operation Data</param>
        public OperateData_t(Version_t ver, OperateData_t operateData)
        {
            // The version comes from ver, not from operateData. Status and InputRegister below are
            // rebuilt for that version rather than copied as they are.
            this.version = ver;
            this.userHasChangedControlData = operateData.userHasChangedControlData;
            this.On_OffDataToSet = operateData.On_OffDataToSet;
            this.on_Off = operateData.On_Off;
            this.ResetAlarmDataToSet = operateData.ResetAlarmDataToSet;
            this.resetAlarm = operateData.ResetAlarm;

            this.FiremodeActive = operateData.FiremodeActive;
            // HMIManualOverrride is copied as is; MonitorMode reads it directly.
            this.HMIManualOverrride = operateData.HMIManualOverrride;
            this.Control_10V_Input = operateData.Control_10V_Input;
            this.AutoDetectControlMode = operateData.AutoDetectControlMode;

            this.PrcSetDataToSet = operateData.PrcSetDataToSet;
            this.prcSet = operateData.PrcSet;
            this.MinRPM = operateData.MinRPM;
            this.MaxRPM = operateData.MaxRPM;
            this.ConstantDCurrentDataToSet = operateData.ConstantDCurrentDataToSet;
            // Unlike SetData, this constructor also carries over constantDCurrent_perc and its
            // pending flag.
            this.constantDCurrent_perc = operateData.constantDCurrent_perc;
            this.Status = new StateBits_t(this.version, operateData.Status);
            this.InputRegister = new InputRegister_t(this.version, operateData.InputRegister);
            // This is a new lock, not the one from operateData. Code locking the copy and code
            // locking the source are not serialized against each other.
            this.SyncLock = new object();
        }

        /// <summary>
        /// CSV Header
        /// </summary>
        public string GetCSVHeader()
        {
            StringBuilder sb = new StringBuilder();

            // This text is passed to AppendFormat as a format string. A literal brace in a column
            // name would be read as a format item and make the call throw FormatException.
            sb.AppendFormat($"On_Off;ResetAlarm;Control_10V_Input;PrcSet;MinRPM;MaxRPM;FiremodeActive;");
            // Each optional column here must be matched by the same version check in GetCsv, in
            // the same position. Otherwise data rows shift against the header.
            if (this.Version >= Version_t.AcSio0A)
            {
                sb.Append($"AutoDetectControlMode;");
            }
            if (this.Version >= Version_t.AcSio0D)
            {
                sb.Append($"HMIManualOverride;");
            }
            // Status contributes its own header block followed by a separator. InputRegister ends
            // the line with none, matching GetCsv.
            sb.Append($"{this.Status.GetCSVHeader()};");
            sb.Append($"{this.InputRegister.GetCSVHeader()}");


            return sb.ToString();
        }

        /// <summary>
        /// CSV data
        /// </summary>
        public string GetCsv()
        {
            StringBuilder sb = new StringBuilder();

            // Booleans are written as the characters 1 and 0. The column order here must stay
            // identical to GetCSVHeader.
            sb.Append($"{(On_Off ? '1' : '0')};");
            sb.Append($"{(ResetAlarm ? '1' : '0')};");
            sb.Append($"{(Control_10V_Input ? '1' : '0')};");
            sb.Append($"{PrcSet};");
            // Floats are formatted with the current culture, so the decimal separator can be a
            // comma. Because columns are separated by ';', the row still splits into the same
            // fields.
            sb.Append($"{MinRPM};");
            sb.Append($"{MaxRPM};");
            sb.Append($"{(FiremodeActive ? '1' : '0')};");

            if (this.Version >= Version_t.AcSio0A)
            {
                sb.Append($"{(AutoDetectControlMode ? '1' : '0')};");
            }
            if (this.Version >= Version_t.AcSio0D)
            {
                sb.Append($"{(HMIManualOverrride ? '1' : '0')};");
            }

            sb.Append($"{this.Status.GetCsv()};");
            // There is no trailing ';' after the last block, the same as in the header.
            sb.Append($"{this.InputRegister.GetCSV()}");


            return sb.ToString();
        }

        /// <summary>
        /// Reset data set flag
        /// </summary>
        public void ResetDataSetFlag()
        {
            // Only the pending-write flags are cleared here; userHasChangedControlData has its own
            // reset. Until this runs, SetData keeps the local On_Off, ResetAlarm and PrcSet values
            // instead of taking incoming ones.
            this.On_OffDataToSet = false;
            this.ResetAlarmDataToSet = false;

            this.PrcSetDataToSet = false;

            this.ConstantDCurrentDataToSet = false;
        }

        /// <summary>
        /// Reset userHasChangedDataFlag
        /// </summary>
        public void ResetUserHasChangedDataFlag()
        {
            // This is independent of ResetDataSetFlag. The pending-write flags stay as they are.
            this.userHasChangedControlData = false;
        }

        /// <summary>
        /// Sets the entire structure based on another OperateData_t
        /// </summary>
        /// <param name="operateData">Operation Data with new data</param>
        public void SetData(OperateData_t operateData)
        {
            // The version is taken first because Status and InputRegister are rebuilt below from
            // this.version. SyncLock, userHasChangedControlData, the pending flags and
            // constantDCurrent_perc are left as they are.
            this.version = operateData.version;

            // Fields with a pending write flag keep their local value. An incoming snapshot
            // therefore cannot overwrite a user change before ResetDataSetFlag has cleared the
            // flag. Only On_Off, ResetAlarm and PrcSet are protected this way.
            if (this.On_OffDataToSet == false)
            {
                this.on_Off = operateData.On_Off;
            }

            if (this.ResetAlarmDataToSet == false)
            {
                this.resetAlarm = operateData.ResetAlarm;
            }

            // FiremodeActive, HMIManualOverrride, Control_10V_Input and AutoDetectControlMode have
            // no pending flag. Any local change to them is replaced by the incoming value here.
            this.FiremodeActive = operateData.FiremodeActive;
            this.HMIManualOverrride = operateData.HMIManualOverrride;

            // Changing Control_10V_Input or AutoDetectControlMode here also changes
            // SpeedControlSource and MonitorMode. Both are derived from these fields on every
            // read.
            this.Control_10V_Input = operateData.Control_10V_Input;

            this.AutoDetectControlMode = operateData.AutoDetectControlMode;

            if (this.PrcSetDataToSet == false)
            {
                this.prcSet = operateData.PrcSet;
            }

            // The range is replaced unconditionally. RPMSet afterwards reads the same prcSet
            // against the new MinRPM..MaxRPM, so its rpm value can change without prcSet changing.
            this.MinRPM = operateData.MinRPM;
            this.MaxRPM = operateData.MaxRPM;

            // These are rebuilt with the version taken at the top of this method, not copied
            // unchanged from operateData.
            this.Status = new StateBits_t(this.version, operateData.Status);
            this.InputRegister = new InputRegister_t(this.version, operateData.InputRegister);
        }
    }
}
