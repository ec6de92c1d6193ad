using System;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Thrown when the remote host cannot be reached: a timeout or a name that can't be resolved
    /// </summary>
    public class RemoteDownloadException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the RemoteDownloadException class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that caused it.</param>
        public RemoteDownloadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
