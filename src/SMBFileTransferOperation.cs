/*
 * Downloads a file named by a file URI, local or on a share, through the asynchronous base
 * operation. The constructor rejects other schemes, and the override opens the response stream and
 * records its length.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Allows the download of files from a SMB/CIFS share
    /// </summary>
    internal class SMBFileTransferOperation : WebRequestFileTransferOperation
    {
        public SMBFileTransferOperation(Uri remoteUri, string localPathName, string appID)
            : base(remoteUri, localPathName, appID) 
        {
            if (remoteUri.Scheme != Uri.UriSchemeFile)
            {
                throw new ArgumentException("Invalid uri parameter! SMB-FTO-01");
            }
        }

        protected override async Task<Stream> OpenResponseStreamAsync()
        {
            // If the base request is not a FileWebRequest, the operation is marked Failed and no
            // stream is returned.
            var fr = _request as FileWebRequest;
            if (fr != null)
            {
                _request.Method = WebRequestMethods.File.DownloadFile;
            }
            else
            {
                TransferStatus = TransferOperationStatus.Failed;
                return null;
            }
            
            var response = await fr.GetResponseAsync().ConfigureAwait(false);
            if (response == null)
            {
                TransferStatus = TransferOperationStatus.Failed;
                return null;
            }
            // The total size is taken from the response length before the stream is handed back to
            // the base class.
            TotalBytesToTransfer = response.ContentLength;
            return response.GetResponseStream();
        }
    }
}
