using System;
using System.Net;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// A transfer of a remote file to a local path
    /// </summary>
    public interface IFileTransferOperation : ITransferOperation
    {
        Uri RemoteUri { get; }
        String LocalPathName { get; }
        NetworkCredential ServerCredential { get; set; }
        WebProxy Proxy { get; set; }
        uint MinimumRetryDelay { get; set; }
        uint NoProgressTimeout { get; set; }
    }
}
