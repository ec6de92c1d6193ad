using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Downloads a file through a WebRequest in the background, reporting its progress
    /// </summary>
    public abstract class WebRequestFileTransferOperation : IFileTransferOperation
    {
        private const int ReadBufferBytes = 80 * 1024;

        protected readonly WebRequest _request;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private TransferOperationStatus _transferStatus;

        /// <summary>
        /// Creates the operation and its request
        /// </summary>
        /// <param name="remoteUri">Remote File Path</param>
        /// <param name="localPathName">Saved File Path</param>
        /// <param name="appID">Application ID</param>
        protected WebRequestFileTransferOperation(Uri remoteUri, string localPathName, string appID)
        {
            RemoteUri = remoteUri;
            LocalPathName = localPathName;
            Guid = Guid.NewGuid();
            _request = WebRequest.Create(remoteUri);
        }

        /// <summary>
        /// Fired on every change of status and as the bytes transferred grow
        /// </summary>
        public event EventHandler<TransferOperationStatus> ProgressChanged;

        public Uri RemoteUri { get; }
        public String LocalPathName { get; }
        public Guid Guid { get; }
        public long TotalBytesToTransfer { get; protected set; }
        public long BytesTransferred { get; private set; }
        public Exception Exception { get; private set; }

        public TransferOperationStatus TransferStatus
        {
            get { return _transferStatus; }
            protected set
            {
                _transferStatus = value;
                ProgressChanged?.Invoke(this, value);
            }
        }

        public NetworkCredential ServerCredential
        {
            get { return _request.Credentials as NetworkCredential; }
            set { _request.Credentials = value; }
        }

        public WebProxy Proxy
        {
            get { return _request.Proxy as WebProxy; }
            set { _request.Proxy = value; }
        }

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
        /// Opens the stream of the remote file; null when the subclass has set the Failed status
        /// </summary>
        protected abstract Task<Stream> OpenResponseStreamAsync();

        /// <summary>
        /// Begins the transfer in the background and returns
        /// </summary>
        public void Start()
        {
            Task.Run(TransferAsync);
        }

        /// <summary>
        /// Stops the copy and the request
        /// </summary>
        public void Cancel()
        {
            _cancellation.Cancel();
            _request.Abort();
            TransferStatus = TransferOperationStatus.Cancelled;
        }

        private async Task TransferAsync()
        {
            try
            {
                TransferStatus = TransferOperationStatus.Transferring;
                using (var responseStream = await OpenResponseStreamAsync().ConfigureAwait(false))
                {
                    if (responseStream == null)
                    {
                        return;
                    }

                    using (var fileStream = new FileStream(LocalPathName, FileMode.Create))
                    {
                        var data = new byte[ReadBufferBytes];
                        int bytesRead;
                        while ((bytesRead = await responseStream.ReadAsync(data, 0, data.Length, _cancellation.Token).ConfigureAwait(false)) > 0)
                        {
                            await fileStream.WriteAsync(data, 0, bytesRead, _cancellation.Token).ConfigureAwait(false);
                            BytesTransferred += bytesRead;
                            ProgressChanged?.Invoke(this, TransferStatus);
                        }
                    }
                }
                TransferStatus = TransferOperationStatus.Transferred;
            }
            catch (Exception) when (_cancellation.IsCancellationRequested)
            {
                // Cancel has set the cancelled status already.
            }
            catch (Exception ex)
            {
                Exception = ex;
                TransferStatus = TransferOperationStatus.Failed;
            }
        }
    }
}
