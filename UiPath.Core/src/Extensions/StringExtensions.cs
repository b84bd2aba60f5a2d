/*
 * Formats dates as SQL literals and encrypts or decrypts strings with AES, where Protect and
 * Unprotect must use the same configured key. Protect draws a fresh IV, writes it ahead of the
 * cipher text and base64-encodes the whole. Unprotect reverses this: it takes the first 16 bytes
 * as the IV and decrypts the rest.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UiPath.Core.Settings;

namespace UiPath.Core.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// A literal SQL can compare with ("yyyy-MM-dd HH:mm:ss.fff").
        /// </summary>
        public static string ToSqlString(this DateTime dateTime) =>
            dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Encryption at rest: AES-256 with the configured "EncryptionKey" and a new IV per value,
    /// stored in front of the cipher text (base64 of IV + cipher).
    /// </summary>
    public static class EncryptionExtensions
    {
        private const string EncryptionKeyConfigKey = "EncryptionKey";
        private const int IVLength = 16;

        /// <summary>
        /// The key is read on every call, so a changed setting applies to the next Protect or
        /// Unprotect. A missing or empty setting throws before any cipher work.
        /// </summary>
        private static byte[] Key()
        {
            var base64Key = ApplicationSettings.GetSecureAppSettingsValue(EncryptionKeyConfigKey);
            if (string.IsNullOrEmpty(base64Key))
                throw new ArgumentNullException("Encryption key is not configured.");
            return Convert.FromBase64String(base64Key);
        }

        public static string Protect(this string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                // A fresh IV per call makes the same plain text encrypt differently each time,
                // which is why the IV has to be stored with the result.
                aes.GenerateIV();
                using (var memoryStream = new MemoryStream())
                {
                    memoryStream.Write(aes.IV, 0, aes.IV.Length);
                    // Disposing the writer and the CryptoStream flushes the final padded block
                    // before ToArray runs. ToArray still works on the MemoryStream after the
                    // CryptoStream has closed it.
                    using (var stream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var writer = new StreamWriter(stream))
                        writer.Write(plainText);
                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
        }

        public static string Unprotect(this string encryptedText)
        {
            var bytes = Convert.FromBase64String(encryptedText);
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                // The first IVLength bytes are the IV that Protect wrote, and the cipher text
                // starts at offset 16. Decoded input shorter than 16 bytes makes the MemoryStream
                // constructor throw.
                aes.IV = bytes.Take(IVLength).ToArray();
                using (var memoryStream = new MemoryStream(bytes, IVLength, bytes.Length - IVLength))
                using (var stream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
    }
}
