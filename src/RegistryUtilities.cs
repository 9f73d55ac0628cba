using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32;
using Serilog;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Reads and writes SWU's registry settings. LocalMachine is read through the 32-bit view, as
    /// <see cref="ConfigFilesReader"/> does.
    /// </summary>
    internal static class RegistryUtilities
    {
        private const string PRODUCT_KEY_REG_ENTRY = "ProductKey";

        private const string PROXY_REG_ENTRY = "Proxy";

        /// <summary>
        /// Hives that a version attribute may name, as older description files did.
        /// </summary>
        private static readonly Dictionary<string, RegistryHive> RegistryHives = new Dictionary<string, RegistryHive>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine },
            { "HKEY_CURRENT_USER", RegistryHive.CurrentUser },
        };

        /// <summary>
        ///     As older description files did, the version attribute may name the registry value that holds the
        ///     installed version, e.g. <c>HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Product\Version</c>.
        /// </summary>
        /// <param name="version">Version attribute of a description file</param>
        /// <returns>The data of the named registry value, or <c>null</c> if it names none or the value cannot be read</returns>
        public static string ReadRegistryLikeOldSesu(string version)
        {
            string value = null;
            RegistryHive hive;
            string keyPath;
            string valueName;
            if (TrySplitRegistryPath(version, out hive, out keyPath, out valueName))
            {
                value = ReadRegistryValue(hive, keyPath, valueName)?.ToString();
                if (value == null)
                {
                    Log.Warning("Product version not found in registry: " + version);
                }
            }
            return value;
        }

        /// <summary>
        /// Tells whether <paramref name="version"/> names a registry value instead of a version.
        /// </summary>
        internal static bool NamesRegistryValue(string version)
        {
            return TrySplitRegistryPath(version, out _, out _, out _);
        }

        /// <summary>
        /// Splits "hive\key path\value name"; false when the path does not start with a known hive.
        /// </summary>
        private static bool TrySplitRegistryPath(string path, out RegistryHive hive, out string keyPath, out string valueName)
        {
            hive = RegistryHive.LocalMachine;
            keyPath = null;
            valueName = null;
            int firstSeparator = path?.IndexOf('\\') ?? -1;
            int lastSeparator = path?.LastIndexOf('\\') ?? -1;
            if (firstSeparator <= 0 || lastSeparator <= firstSeparator || !RegistryHives.TryGetValue(path.Substring(0, firstSeparator), out hive))
            {
                return false;
            }
            keyPath = path.Substring(firstSeparator + 1, lastSeparator - firstSeparator - 1);
            valueName = path.Substring(lastSeparator + 1);
            return true;
        }

        /// <summary>
        /// Writes a string value under <see cref="Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT"/> of the hive, creating the key.
        /// Registry errors reach the caller.
        /// </summary>
        public static void WriteSettingToRegistry(string name, string value, RegistryHive hive = RegistryHive.LocalMachine)
        {
            using (RegistryKey baseKey32 = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
            {
                using (RegistryKey baseKey32subKey = baseKey32.CreateSubKey(Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    baseKey32subKey.SetValue(name, value);
                }
            }
        }

        /// <summary>
        /// Reads a value under <see cref="Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT"/> of the hive; <c>null</c> when
        /// it is missing or cannot be read.
        /// </summary>
        internal static object ReadSettingFromRegistry(string name, RegistryHive hive = RegistryHive.LocalMachine)
        {
            return ReadRegistryValue(hive, Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT, name);
        }

        /// <summary>
        /// Reads a value of a key of the hive (32-bit view); <c>null</c> when it is missing or cannot be read.
        /// </summary>
        private static object ReadRegistryValue(RegistryHive hive, string keyPath, string valueName)
        {
            object value = null;
            try
            {
                using (RegistryKey baseKey32 = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
                {
                    using (RegistryKey baseKey32subKey = baseKey32.OpenSubKey(keyPath, false))
                    {
                        value = baseKey32subKey?.GetValue(valueName);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error reading registry value " + keyPath + "\\" + valueName);
            }
            return value;
        }

        /// <summary>
        /// The product key that the product's installation keeps in the registry.
        /// </summary>
        /// <param name="logIfMissing">Logs a warning when no product key is found</param>
        /// <returns>The product key, or an empty string if none is found</returns>
        public static string ReadProductKeyFromRegistry(bool logIfMissing)
        {
            string productKey = ReadSettingFromRegistry(PRODUCT_KEY_REG_ENTRY) as string ?? string.Empty;
            if (logIfMissing && productKey.Length == 0)
            {
                Log.Warning("No product key found in registry.");
            }
            return productKey;
        }

        /// <summary>
        /// The proxy for requests to the update server, or <c>null</c> when none is set.
        /// </summary>
        public static IWebProxy GetProxyDescription()
        {
            string proxyAddress = ReadSettingFromRegistry(PROXY_REG_ENTRY) as string;
            return string.IsNullOrEmpty(proxyAddress) ? null : new WebProxy(proxyAddress);
        }
    }
}
