using System.Text.RegularExpressions;

namespace CYVITIX.TunnelBasics
{
    /// <summary>
    /// Small checks shared by the tunnel parts.
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// A label: 1 to 63 letters, digits or hyphens, neither starting nor ending with a hyphen.
        /// </summary>
        private static readonly Regex HostNamePattern = new Regex(
            @"^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// True when the name is a host name as RFC 1123 writes it (dot separated labels, at most
        /// 253 characters), so it can go into a certificate as a DNS name.
        /// </summary>
        public static bool IsWellFormedHostName(string hostName)
        {
            return !string.IsNullOrEmpty(hostName) && hostName.Length <= 253 && HostNamePattern.IsMatch(hostName);
        }
    }
}
