using System;

namespace Torritix.Asimov.Update
{
    /// <summary>
    /// The proxy to download through
    /// </summary>
    public class ProxyInfo
    {
        /// <summary>
        /// The proxy's address; no proxy is used when it is null
        /// </summary>
        public Uri Address { get; set; }

        /// <summary>
        /// Connects directly, without the proxy, even when an address is given
        /// </summary>
        public bool ProxyFallbackToDirectConnection { get; set; }

        /// <summary>
        /// The credential that the proxy asks for, can be null
        /// </summary>
        public ProxyCredential Credential { get; set; }
    }
}
