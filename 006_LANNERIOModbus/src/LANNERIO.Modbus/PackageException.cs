/*
 * Carries a communication error category and optional detail text, and builds its own Message from
 * them instead of using the base message.
 */
using System;

namespace LANNERIO.ModBus
{
    public class PackageException:System.Exception
    {
        public PackageExceptionType ErrorType
        {
            get;
            private set;
        }

        /// <summary>
        /// Only the constructor that takes both a message and an error type sets this. The other
        /// constructors leave it null, so Message shows no detail text for them.
        /// </summary>
        private string messageText;

        /// <summary>
        /// ErrorType keeps its default enum value here.
        /// </summary>
        public PackageException():base()
        {
           
        }

        private PackageException(string message)
            : base(message)
        {

        }

        private PackageException(string message, System.Exception innerException)
            : base(message, innerException)
        {

        }

        public PackageException(string message, PackageExceptionType errorCode)
            : base(message)
        {
            ErrorType = errorCode;
            messageText = message;
        }

        public PackageException(PackageExceptionType errorCode)
        {
            ErrorType = errorCode;
        }

        public override string Message
        {
            get
            {

                string msg = "Got communication error : " + ErrorType.ToString();
                if (messageText != null)
                    msg += " : " + messageText;
               
                return msg;
            }
        }
    }
}
