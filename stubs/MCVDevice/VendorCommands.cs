// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// FC 0x43 vendor sub-commands: extension point. Later work adds here the four log buffers
// (subs D1-D4, DC-DF) and the config store (E0-F1), each gated by the password register
// (Registers.Password) as /work/shared/device.md lists. The request lengths per sub are
// already known to FrameSplitter. For now every sub answers exception 01 ILLEGAL_FUNCTION
// ([id C3 01 crc], which the tool reads as a 5-byte standard exception).
using LANNERIO.ModBus;

namespace MCVDevice
{
    internal sealed class VendorCommands
    {
        private readonly Registers regs;

        public VendorCommands(Registers regs)
        {
            this.regs = regs;
        }

        /// <param name="request">the complete request [id 43 sub ... crc], CRC already checked</param>
        /// <param name="length">its length</param>
        /// <param name="reply">to fill; leave it empty to stay silent</param>
        public void Handle(byte[] request, int length, Reply reply)
        {
            var sub = (OJ_SUB_cmd)request[2];
            Log.Line("vendor sub-command " + sub + " not implemented in the stand-in");
            reply.Exception(request[0], request[1], ModbusExceptionType.ILLEGAL_FUNCTION);
        }
    }
}
