using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Allows the download of files from an FTP server
    /// </summary>
    internal class FTPFileTransferOperation : WebRequestFileTransferOperation
    {
        public FTPFileTransferOperation(Uri remoteUri, string localPathName, string appID)
            : base(remoteUri, localPathName, appID)
        {
            if (remoteUri.Scheme != Uri.UriSchemeFtp)
            {
                throw new ArgumentException("Invalid uri parameter! FTP-FTO-01");
            }
        }

        protected override async Task<Stream> OpenResponseStreamAsync()
        {
            // An ftp URI always gives an FtpWebRequest, so the download method can be set.
            _request.Method = WebRequestMethods.Ftp.DownloadFile;
            var response = await _request.GetResponseAsync().ConfigureAwait(false);
            TotalBytesToTransfer = response.ContentLength;
            return response.GetResponseStream();
        }
    }
}
