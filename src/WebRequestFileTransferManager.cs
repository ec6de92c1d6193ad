/*
 * Creates and tracks asynchronous transfer operations for FTP and file URIs and wires each one's
 * progress to the caller's IProgress. Operations live in a list guarded by one lock. Creation adds
 * to it, GetOperationListAsync copies it, and Dispose cancels each entry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Allows the download of file over HTTP/FTP protocol and asynchronous access to transfer operations and transfer progress
    /// </summary>
    public class WebRequestFileTransferManager : IFileTransferManager
    {
        private List<IFileTransferOperation> _webReqOperations;
        private object _operationsLock = new object();
        private string _appID;

        /// <summary>
        /// The appID is passed to every operation this manager creates.
        /// </summary>
        public WebRequestFileTransferManager(string appID)
        {
            _webReqOperations = new List<IFileTransferOperation>();
            _appID = appID;
        }

        public Task<IFileTransferOperation> CreateOperationAsync(Uri remoteUri, string localPathName, IProgress<IFileTransferOperation> progress) 
        {           
            // Runs as a task, so a protocol or constructor error faults the returned task rather
            // than throwing to the caller.
            return Task<IFileTransferOperation>.Factory.StartNew(() =>
            {
                var protocol = ProtocolMapper.GetProtocolType(remoteUri);
                try
                {
                    WebRequestFileTransferOperation webOp;
                    if (protocol == ProtocolMapper.ProtocolType.FTP)
                    {
                        webOp = new FTPFileTransferOperation(remoteUri, localPathName, _appID);
                    }
                    else if (protocol == ProtocolMapper.ProtocolType.SMB)
                    {
                        webOp = new SMBFileTransferOperation(remoteUri, localPathName, _appID);
                    }
                    else
                    {
                        // HTTP, HTTPS and unknown schemes are all rejected here.
                        throw new NotImplementedException("Invalid protocol: " + remoteUri.Scheme + ", WEB-FTM-01");
                    }

                    // Each progress event reports the operation itself. With a null progress,
                    // nothing is reported.
                    webOp.ProgressChanged += (sender, status) => { progress?.Report(webOp); };                    
                    addOperation(webOp);

                    return webOp;
                }
                catch (Exception ) 
                {
                    // Rethrows with the original stack trace, which faults the task.
                    throw;
                }
              
            });
        }

        public Task<IReadOnlyList<ITransferOperation>> GetOperationListAsync()
        {
            // A copy taken under the lock; operations added later do not show up in it.
            lock (_operationsLock)
            {
                return Task.FromResult<IReadOnlyList<ITransferOperation>>(_webReqOperations.ToArray());
            }
        }

        private void addOperation(IFileTransferOperation op)
        {
            lock (_operationsLock)
            {                
                // Reached only after construction succeeded and the handler was attached, so the
                // list holds no half-built operations.
                _webReqOperations.Add(op);
            }
        }

        /// <summary>
        /// Cancels all operations
        /// </summary>
        public void Dispose()
        {
            // Iterates under the lock, so an operation added at the same moment waits for it.
            lock (_operationsLock)
            {
                // Entries are cancelled but stay in the list.
                foreach (var op in _webReqOperations)
                {
                    op.Cancel();
                }
            }            
        }
    }
}
