namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Common String Literals
    /// </summary>
    static class Literals
    {
        /// <summary>
        /// Application ID to set (in case of HTTP - User Agent value)
        /// </summary>
        public static string ASIMOV_LITERAL = "Torritix_Asimov";
    }
}
