using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Keeps the proxy credential key of the current user in the registry (CurrentUser).
    /// </summary>
    internal static class ProxyCredentialHandler
    {
        private const string PROXY_CREDENTIAL_KEY_REG_ENTRY = "ProxyCredentialKey";

        /// <summary>
        /// The stored key, or <c>null</c> when none is stored.
        /// </summary>
        public static string ReadKey()
        {
            return RegistryUtilities.ReadSettingFromRegistry(PROXY_CREDENTIAL_KEY_REG_ENTRY, RegistryHive.CurrentUser) as string;
        }

        /// <summary>
        /// Derives the key from the user name and the product key (SHA-256, Base64) and stores it.
        /// </summary>
        public static void Save(string userName, string productKey)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(userName + productKey));
                RegistryUtilities.WriteSettingToRegistry(PROXY_CREDENTIAL_KEY_REG_ENTRY, Convert.ToBase64String(hash), RegistryHive.CurrentUser);
            }
        }
    }
}
