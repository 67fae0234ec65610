/*
 * Wraps a failed Modbus response frame and decodes its function code, sub command and optional
 * slave error code straight from the raw bytes. The properties read Response each time they are
 * called, so Response must hold at least three bytes or they throw. Message adds the slave code
 * only when a constructor taking one was used.
 */
using System;

namespace LANNERIO.ModBus
{
    public class ModbusException:System.Exception
    {
        public byte[] Response;

        /// <summary>
        /// Clears the top bit, which Modbus sets in an exception reply; e.g. 0x83 gives 0x03,
        /// READ_HOLDING_REGS.
        /// </summary>
        public MB_cmd MBCommand { get { return (MB_cmd)(Response[1] & 0x7F); } }
        public OJ_SUB_cmd MB_OJ_Sub_Command { get { return (OJ_SUB_cmd)Response[2]; } }
        public ModbusExceptionType SlaveExceptionCode
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Needed because the default SlaveExceptionCode is UNKNOWN (0), which cannot show whether
        /// a code was given.
        /// </summary>
        private bool errorCodeIsSet = false;

        public ModbusException(byte[] response)
        {
            Response = response;
        }

        public ModbusException(byte[] response, string message) : base(message)
        {
            Response = response;
        }

        public ModbusException(byte[] response, string message, System.Exception innerException) : base(message, innerException)
        {
            Response = response;
        }

        public ModbusException(byte[] response, string message, ModbusExceptionType errorCode) : base(message)
        {
            errorCodeIsSet = true;
            SlaveExceptionCode = errorCode;
            Response = response;
        }

        public ModbusException(byte[] response, ModbusExceptionType errorCode)
        {
            errorCodeIsSet = true;
            SlaveExceptionCode = errorCode;
            Response = response;
        }
        

        public override string Message
        {
            get {

                string msg = "";
                if (base.Message != null && base.Message != "")
                {
                    msg += base.Message ;
                }
                if (errorCodeIsSet)
                {
                    msg += " Got slave error code : " + SlaveExceptionCode.ToString();
                }

                return msg;
            }
        }
    }
}
