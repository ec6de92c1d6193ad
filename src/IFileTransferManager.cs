using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Hands out file transfer operations; disposing it cancels them
    /// </summary>
    public interface IFileTransferManager : IDisposable
    {
        /// <summary>
        /// Creates an operation that downloads the remote file to the local path; Start begins it
        /// </summary>
        Task<IFileTransferOperation> CreateOperationAsync(Uri remoteUri, string localPathName,
            IProgress<IFileTransferOperation> progress);

        /// <summary>
        /// Lists the operations created so far
        /// </summary>
        Task<IReadOnlyList<ITransferOperation>> GetOperationListAsync();
    }
}
