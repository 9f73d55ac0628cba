using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Serilog;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    ///     <para>
    ///         Controls the processing of a forced (automatic) update through SWU.
    ///     </para>
    /// </summary>
    public static class ForcedUpdateHelper
    {
        /// <summary>
        /// Returns 32 random bytes; this is both the HMAC key and the PBKDF2 salt. Filling it ten
        /// times leaves only the last fill in effect.
        /// </summary>
        private static byte[] GenerateSecureSalt()
        {
            var salt = new byte[32];
            using (var random = new RNGCryptoServiceProvider())
            {
                for (var i = 0; i < 10; i++)
                    // Fill the salt with cryptographically strong byte values
                    random.GetBytes(salt);
            }
            return salt;
        }

        /// <summary>
        ///     <para>
        ///         Prepares the next update for an automatic update by encrypting the file
        ///         <see cref="UpdateHistory.LastSuccessfulDownloadPath" /> of <paramref name="history" />, if available.
        ///         The first bytes of the file are saved to the registry, the rest is encrypted with an Aes key derived
        ///         from the product key and a random salt. The salt is written at the beginning of the encrypted file.
        ///     </para>
        ///     <para>
        ///         This mechanism prevents an attacker to find the correct binary file for an illicit installation of an own
        ///         attack payload through an automatic update process executed as NT AUTHORITY\SYSTEM.
        ///     </para>
        /// </summary>
        /// <param name="history">
        ///     Single <see cref="UpdateHistory" /> object that belongs to the next update scheduled for automatic
        ///     update.
        /// </param>
        /// <returns>
        ///     The salted SHA512 hash (HMAC) of the update file that <paramref name="history" /> is pointing to. Or empty
        ///     string in case the product was incompletely downloaded and no file exists.
        /// </returns>
        public static string PrepareAutomaticUpdate(UpdateHistory history)
        {
            return PrepareAutomaticUpdateCore(history);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Both InputStream and OutputStream objects shouldn't closed here. It is possible disturb the flow  of copying through CryptoStream.")]
        private static string PrepareAutomaticUpdateCore(UpdateHistory history)
        {
            var fileHashSha512 = string.Empty;
            // Runs only for a complete download whose file exists; otherwise nothing is written
            // and the empty string is returned.
            if (history.DownloadProgress == 100 && !string.IsNullOrEmpty(history.LastSuccessfulDownloadPath) && File.Exists(history.LastSuccessfulDownloadPath))
            {
                var salt = GenerateSecureSalt();

                // Salted hash of the downloaded file
                using (var hashFunction = new HMACSHA512(salt))
                {
                    using (var fileStream = File.OpenRead(history.LastSuccessfulDownloadPath))
                    {
                        fileHashSha512 = Convert.ToBase64String(hashFunction.ComputeHash(fileStream));
                    }
                }

                // The file is opened a second time so the read starts again at offset 0 after
                // hashing.
                using (FileStream inputStream = File.OpenRead(history.LastSuccessfulDownloadPath))
                {
                    // The beginning of the file is kept in the registry, not in the encrypted file
                    byte[] packageHeader = new byte[128];
                    // The return value of Read is ignored; a file shorter than 128 bytes leaves
                    // the rest of the header as zeros.
                    inputStream.Read(packageHeader, 0, 128);
                    RegistryUtilities.WriteSettingToRegistry(Constants.SOFTWAREUPDATE_MEF_FANTOM_INSTALLATIONPACKAGE_REG_ENTRY, Convert.ToBase64String(packageHeader));

                    Aes encryptorAes = Aes.Create();

                    // PBKDF2 with 500000 iterations: the first 32 bytes become the AES-256 key and
                    // the next 16 the IV, so the salt and product key alone determine both.
                    using (var passHash = new Rfc2898DeriveBytes(RegistryUtilities.ReadProductKeyFromRegistry(false), salt, 500000))
                    {

                        encryptorAes.KeySize = 256;
                        encryptorAes.BlockSize = 128;

                        encryptorAes.Key = passHash.GetBytes(encryptorAes.KeySize / 8);
                        encryptorAes.IV = passHash.GetBytes(encryptorAes.BlockSize / 8);
                        encryptorAes.Mode = CipherMode.CFB;
                    }

                    using (var outputStream = new FileStream(history.LastSuccessfulDownloadPath + Constants.SOFTWARE_UPDATE_AUTO_UPDATE_ENCRYPTED_FILE_RIGHTS_POSTFIX, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        // The salt is written as plain text before the ciphertext, so whoever
                        // decrypts reads the first 32 bytes to derive the key again.
                        outputStream.Write(salt, 0, salt.Length);
                        using (var encryptStream = new CryptoStream(outputStream, encryptorAes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            // Copying starts after the 128-byte header, so the encrypted file
                            // holds only the rest of the package. Disposing the CryptoStream
                            // flushes the final block and closes outputStream.
                            inputStream.CopyTo(encryptStream);
                        }
                    }
                }
            }
            return fileHashSha512;
        }
    }
}
