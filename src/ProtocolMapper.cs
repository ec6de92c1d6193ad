/*
 * Maps a URI's scheme to a protocol value and falls back to UNKNOWN for any scheme not listed.
 */
using System;

namespace Torritix.Asimov.Transfer
{
    public static class ProtocolMapper
    {
        public enum ProtocolType
        {
            UNKNOWN = 0,
            HTTP = 1,
            HTTPS = 2,
            SMB = 3,
            FTP = 4
        }
        public static ProtocolType GetProtocolType(Uri remoteUri)
        {
            if (remoteUri.Scheme == Uri.UriSchemeHttp)
                return ProtocolType.HTTP;
            if (remoteUri.Scheme == Uri.UriSchemeHttps)
                return ProtocolType.HTTPS;
            // Every file URI maps to SMB, whether it names a local path or a network share.
            if (remoteUri.Scheme == Uri.UriSchemeFile)
                return ProtocolType.SMB;
            if (remoteUri.Scheme == Uri.UriSchemeFtp)
                return ProtocolType.FTP;

            return ProtocolType.UNKNOWN;
        }
    }

}
