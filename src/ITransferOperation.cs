using System;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// A transfer that can be started and cancelled, with its state
    /// </summary>
    public interface ITransferOperation
    {
        Guid Guid { get; }
        TransferOperationStatus TransferStatus { get; }
        /// <summary>
        /// The error that made the transfer fail, if any
        /// </summary>
        Exception Exception { get; }
        long TotalBytesToTransfer { get; }
        long BytesTransferred { get; }

        void Start();
        void Cancel();
    }
}
