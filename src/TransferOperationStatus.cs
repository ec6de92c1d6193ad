namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// The states of a transfer operation
    /// </summary>
    public enum TransferOperationStatus
    {
        /// <summary>
        /// Created, not started yet
        /// </summary>
        Created = 0,
        Transferring,
        Transferred,
        Failed,
        Cancelled
    }
}
