// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// FC 0x42 programming and the bootloader at Modbus ID 248: extension point. Later work adds
// here the bootloader (start [id 42 00], in-order data lines, end line per target, the
// JUMP_TO_BOOTLOADER coil, input 0/1 at ID 248 = bootloader version / product ID).
// For now the stand-in never is in the bootloader (it does not answer at 248) and FC 0x42
// at its own ID answers exception 01 ([id C2 01 crc]; note that the tool reads any C2 frame
// as a ProgramingException with BOOTLOADER_STATUS = the code byte, here BS_WAIT_TIMEOUT).
using LANNERIO.ModBus;

namespace MCVDevice
{
    internal sealed class Bootloader
    {
        public const byte BootloaderId = (byte)ModBusAddress.BOOTLOADER;

        private readonly Registers regs;

        public Bootloader(Registers regs)
        {
            this.regs = regs;
        }

        /// <summary>Whether the stand-in answers at this ID because it is in the bootloader.</summary>
        public bool AnswersAt(byte id)
        {
            return false;
        }

        /// <summary>A request addressed to the bootloader ID (only called when AnswersAt(id)).</summary>
        public void HandleAtBootloaderId(byte[] request, int length, Reply reply)
        {
            reply.Exception(request[0], request[1], ModbusExceptionType.ILLEGAL_FUNCTION);
        }

        /// <summary>FC 0x42 [id 42 L data(L) crc] at the application's ID.</summary>
        public void HandleProgram(byte[] request, int length, Reply reply)
        {
            Log.Line("FC 0x42 not implemented in the stand-in");
            reply.Exception(request[0], request[1], ModbusExceptionType.ILLEGAL_FUNCTION);
        }

        /// <summary>Coil JUMP_TO_BOOTLOADER written (plain coil for now).</summary>
        public void OnJumpCoil(bool value)
        {
        }
    }
}
