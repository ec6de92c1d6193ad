using System;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Excpetions on Transfer
    /// </summary>
    public class TransferException: Exception
    {
        /// <summary>
        /// Initializes a new instance of the TransferException class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="errorCode">Error Code</param>
        public TransferException(string message,int errorCode) : base(message) 
        {
            ErrorCode = errorCode;
            this.Description = message;
        }

        public string Description { get; private set; }
        public int ErrorCode { get; private set; }

    }
}
