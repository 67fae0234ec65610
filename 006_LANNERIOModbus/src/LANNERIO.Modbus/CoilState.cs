/*
 * Two 16-bit values that switch a coil on or off.
 */
using System;

namespace LANNERIO.ModBus
{
    public enum CoilState : UInt16
    {
        CoilOn = 0xFF00,
        CoilOff = 0x0000
    }
}
