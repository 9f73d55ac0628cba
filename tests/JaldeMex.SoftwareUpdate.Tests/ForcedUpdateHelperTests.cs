/*
 * Checks PrepareAutomaticUpdate on a downloaded package. The first 128 bytes are stored as base64
 * in a registry value. The remaining bytes are encrypted to a file with the postfix, written after
 * a 32-byte salt. The method returns the base64 HMAC-SHA512 of the whole content keyed with that
 * salt. The test recomputes the AES-256 CFB key and IV with PBKDF2 from the product key, that salt
 * and 500000 iterations, then decrypts the file. An incomplete download yields an empty string and
 * neither the registry value nor the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using JaldeMex.SesuBrick.DAD;
using Microsoft.Win32;
using Xunit;

namespace JaldeMex.SoftwareUpdate.Tests
{
    public class ForcedUpdateHelperTests : LibraryTest
    {
        /// <summary>
        /// Written to the registry so the encryption key is derived from it.
        /// </summary>
        private const string ProductKey = "TEST-PRODUCT-KEY";

        /// <summary>
        /// Writes the package, registers its history, records the download progress and the product
        /// key, and deletes any earlier header value, so the header read later comes only from this
        /// test's preparation.
        /// </summary>
        private UpdateHistory DownloadedPackage(byte[] content, int progress)
        {
            string path = Path.Combine(TempDir, "package.exe");
            File.WriteAllBytes(path, content);
            MultiPlatformUpdate update = new MultiPlatformUpdate { Id = "forced" };
            UpdateManagerPersistent.RefreshUpdateHistories(new List<ISesuUpdate> { update });
            UpdateManagerPersistent.SetDownloadProgress(update, path, progress, content.Length, false);
            using (RegistryKey key = OpenBaseKey(RegistryHive.LocalMachine).CreateSubKey(Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT))
            {
                key.SetValue("ProductKey", ProductKey);
                key.DeleteValue(Constants.SOFTWAREUPDATE_MEF_FANTOM_INSTALLATIONPACKAGE_REG_ENTRY, false);
            }
            return UpdateManagerPersistent.GetUpdateHistory(update);
        }

        private static object PackageHeader()
        {
            using (RegistryKey key = OpenBaseKey(RegistryHive.LocalMachine).OpenSubKey(Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT))
            {
                return key.GetValue(Constants.SOFTWAREUPDATE_MEF_FANTOM_INSTALLATIONPACKAGE_REG_ENTRY);
            }
        }

        [Fact]
        public void DownloadedPackageIsHashedSplitAndEncrypted()
        {
            // 300 bytes: 128 go to the registry and the remaining 172 are encrypted.
            byte[] content = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            UpdateHistory history = DownloadedPackage(content, 100);

            string hash = ForcedUpdateHelper.PrepareAutomaticUpdate(history);

            Assert.Equal(Convert.ToBase64String(content.Take(128).ToArray()), PackageHeader());
            byte[] encrypted = File.ReadAllBytes(history.LastSuccessfulDownloadPath + Constants.SOFTWARE_UPDATE_AUTO_UPDATE_ENCRYPTED_FILE_RIGHTS_POSTFIX);
            // The first 32 bytes of the file are the salt, which also keys the HMAC.
            byte[] salt = encrypted.Take(32).ToArray();
            using (HMACSHA512 hmac = new HMACSHA512(salt))
            {
                Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(content)), hash);
            }
            using (Aes aes = Aes.Create())
            using (Rfc2898DeriveBytes keyDerivation = new Rfc2898DeriveBytes(ProductKey, salt, 500000))
            {
                aes.KeySize = 256;
                // The key (32 bytes) and then the IV (16 bytes) are taken in this order from one
                // derivation stream.
                aes.Key = keyDerivation.GetBytes(32);
                aes.IV = keyDerivation.GetBytes(16);
                aes.Mode = CipherMode.CFB;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Decrypts everything after the 32-byte salt.
                    byte[] rest = decryptor.TransformFinalBlock(encrypted, 32, encrypted.Length - 32);
                    Assert.Equal(content.Skip(128), rest);
                }
            }
        }

        [Fact]
        public void IncompleteDownloadIsNotPrepared()
        {
            // A progress of 50 marks the download as incomplete, so nothing may be prepared.
            UpdateHistory history = DownloadedPackage(new byte[200], 50);

            Assert.Equal(string.Empty, ForcedUpdateHelper.PrepareAutomaticUpdate(history));
            Assert.Null(PackageHeader());
            Assert.False(File.Exists(history.LastSuccessfulDownloadPath + Constants.SOFTWARE_UPDATE_AUTO_UPDATE_ENCRYPTED_FILE_RIGHTS_POSTFIX));
        }
    }
}
