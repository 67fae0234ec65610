/*
 * Lists the bootloader status codes and wraps a status in an exception whose Message names it.
 */
using System;

namespace LANNERIO.ModBus
{
    /// <summary>
    /// BS_OK is 0 and each later member takes the next value in order, so the codes run from 0 to
    /// 14.
    /// </summary>
    public enum BOOTLOADER_STATUS : byte
{
	BS_OK = 0,
	BS_WAIT_TIMEOUT,
	BS_END_ADDRESSES_FAULT,
	BS_DATA_SIZE_ERROR,
	BS_PACKET_ADDRESS_OUT_OF_ORDER,
	BS_FLASH_ERASE_ERROR,
	BS_FLASH_WRITE_ERROR,
	BS_FLASH_WRITE_OUT_OF_BOUNDS,
	BS_PROGRAMING_WITHOUT_START,
    BS_NO_APPLICATION_DATA,
	ERROR_FLASH_WRITE_PASSWORD,
	ERROR_NO_PASSWORD,
	ERROR_APPFLASH_NOT_ERASED,
	ERROR_PREPARATION_FOR_FLASH_WRITE,
	ERROR_SENDING_DATA_TO_FLASH,
}

    public class ProgramingException:System.Exception
    {
        public BOOTLOADER_STATUS Status
        {
            get;
            private set;
        }

        public ProgramingException(BOOTLOADER_STATUS statusCode)
            : base()
        {
            Status = statusCode;
        }


        /// <summary>
        /// A value outside the listed codes appears as its number, since Enum.ToString falls back
        /// to the numeric value.
        /// </summary>
        public override string Message
        {
            get
            {
                return "Got bootloader error code : " + Status.ToString();
            }
        }
    }
}
