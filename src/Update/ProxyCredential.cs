namespace Torritix.Asimov.Update
{
    /// <summary>
    /// A proxy credential whose password is stored protected
    /// </summary>
    public class ProxyCredential
    {
        public string UserName { get; set; }

        /// <summary>
        /// The password, protected; ProtectionUtil.Unprotect opens it
        /// </summary>
        public string EncryptedCredential { get; set; }

        public string Domain { get; set; }
    }
}
