using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IXRIVIA.SerialNumber;

namespace IXRIVIA.Installer.Helpers
{
    /// <summary>
    /// The passwords of the accounts the installer creates or logs on automatically: one given on
    /// the command line, the static default, or a secure one derived from the system serial number.
    /// </summary>
    internal static class Passwords
    {
        /// <summary>
        /// The static default password (the `*-use-default-password` options).
        /// </summary>
        public const string DefaultPassword = "IXRIVIA-Signage-2!";

        /// <summary>
        /// The given password wins, then the secure one, then the default; null when none was
        /// chosen.
        /// </summary>
        public static string Choose(string userName, string password, bool useSecurePassword, bool useDefaultPassword)
        {
            if (password != null)
            {
                return password;
            }
            if (useSecurePassword)
            {
                return GenerateSecurePassword(userName);
            }
            return useDefaultPassword ? DefaultPassword : null;
        }

        /// <summary>
        /// Derived from the effective system serial number and the account name, so the same
        /// account gets the same password on every run on this machine (auto-logon finds the
        /// password the account was created with). The fixed frame keeps Windows' complexity rules.
        /// </summary>
        public static string GenerateSecurePassword(string userName)
        {
            return GenerateSecurePassword(SerialNumberFetcher.GetEffectiveSystemSerialNumber(), userName);
        }

        internal static string GenerateSecurePassword(string serialNumber, string userName)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{serialNumber}:{userName?.ToLowerInvariant()}"));
                var body = new string(Convert.ToBase64String(hash).Where(char.IsLetterOrDigit).Take(16).ToArray());
                return $"Ix-{body}!";
            }
        }
    }
}
