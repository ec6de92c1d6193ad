using Microsoft.AspNetCore.DataProtection;

namespace Torritix.Asimov.Protection
{
    /// <summary>
    /// Opens secrets stored protected by ASP.NET Core Data Protection, with the application name
    /// "Torritix.Asimov" and the purpose "Torritix.Asimov.Protection"
    /// </summary>
    public static class ProtectionUtil
    {
        private static readonly IDataProtector Protector =
            DataProtectionProvider.Create("Torritix.Asimov").CreateProtector("Torritix.Asimov.Protection");

        /// <summary>
        /// Gives the plain text of a protected secret
        /// </summary>
        /// <param name="protectedText">The protected secret</param>
        /// <returns>The plain text</returns>
        public static string Unprotect(string protectedText)
        {
            return Protector.Unprotect(protectedText);
        }
    }
}
