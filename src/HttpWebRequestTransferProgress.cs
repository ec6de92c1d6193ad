/*
 * Carries one progress snapshot: the remote URI, local path, total size and bytes transferred so
 * far. The HTTP manager builds one after each finished segment and passes it to its callback. Only
 * those values, TransferStatus and Exception hold data. The other interface members throw
 * NotSupportedException, so a consumer must not touch them.
 */
using System;
using System.Net;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Code for setting download progress
    /// </summary>
    internal class HttpWebRequestTransferProgress : IFileTransferOperation
    {
        /// <summary>
        /// Constructor for setting remote details
        /// </summary>
        /// <param name="remoteUri">Remote File Path</param>
        /// <param name="localPathName">Saved File Path</param>
        /// <param name="totalBytesToTransfer">Total file size</param>
        /// <param name="bytesTransferred">Transfered bytes</param>
        public HttpWebRequestTransferProgress(Uri remoteUri, String localPathName, long totalBytesToTransfer, long bytesTransferred)
        {
            RemoteUri = remoteUri;
            LocalPathName = localPathName;
            TotalBytesToTransfer = totalBytesToTransfer;
            BytesTransferred = bytesTransferred;
        }

        public Uri RemoteUri { get; set; }
        public String LocalPathName { get; set; }
        public long TotalBytesToTransfer { get; set; }
        public long BytesTransferred { get; set; }

        /// <summary>
        /// A snapshot keeps no credentials, proxy, retry delay or timeout, so reading or setting
        /// these throws.
        /// </summary>
        public NetworkCredential ServerCredential
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public WebProxy Proxy
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// No identity is assigned, so this getter throws as well.
        /// </summary>
        public Guid Guid
        {
            get { throw new NotSupportedException(); }
        }

        public TransferOperationStatus TransferStatus { get; set; }
        public Exception Exception { get; set; }

        public uint MinimumRetryDelay
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public uint NoProgressTimeout
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A snapshot cannot drive a transfer, so Cancel and Start both throw.
        /// </summary>
        public void Cancel()
        {
            throw new NotSupportedException();
        }

        public void Start()
        {
            throw new NotSupportedException();
        }
    }
}
