using System;
using System.Net;
using System.Threading;
using Torritix.Asimov.Logger;
using Torritix.Asimov.Update;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Downloads a remote file over HTTP(S), FTP or a file URI in one call
    /// </summary>
    public interface IHttpWebRequestFileTransferManager : IFileTransferManager
    {
        /// <summary>
        /// Downloads the remote file to the local path
        /// </summary>
        /// <returns>The status of the transfer.</returns>
        WebExceptionStatus DownLoad(string appName, Uri remote, string local, ProxyInfo proxyInfo = null,
            CancellationToken? cancellationToken = null, bool useLongTimeOut = false,
            Action<IFileTransferOperation> interruptFunction = null, ILog customLogger = null);
    }
}
