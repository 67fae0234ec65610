using System;

namespace LANNERIO.ModBus
{
    public static class SmartModbusDataModel
    {
        /// <summary>First register of the product ID area (19 registers).</summary>
        public const UInt16 PID_AREA_OFFSET = 8192;

        /// <summary>Register the unlock code is written to before the product ID area.</summary>
        public const UInt16 PID_UNLOCK_OFFSET = 8211;
    }
}
