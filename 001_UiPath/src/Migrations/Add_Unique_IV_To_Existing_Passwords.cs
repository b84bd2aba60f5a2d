/*
 * Re-encrypts two sets of stored secrets: robot credential passwords and credential asset values.
 * It converts them between an older AES scheme with a constant IV and the scheme of the
 * Protect/Unprotect string extensions. Up and Down run the same pipeline in opposite directions.
 * GetDbPasswords reads (id, stored value) rows through its own SqlConnection, ReEncrypt rewrites
 * each element's Password in memory, and UpdateDbPasswords queues one parameterized UPDATE per
 * element through Sql. Asset values keep their secret inside a JSON credential, so
 * EmbeddedPassword swaps only that field. Reads run at once, while the queued updates run later
 * with the migration.
 */
using System.Linq;
using Mirabeau.MsSql.Library;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Migrations;
using System.Data.SqlClient;
using System.Security.Cryptography;
using UiPath.Core;
using UiPath.Core.Extensions;
using UiPath.Core.Model.Assets;
using UiPath.Core.Settings;
using UiPath.Migrations.Clauses;

namespace UiPath.Migrations
{
    /// <summary>
    /// Added unique IV to encrypted passwords from Robot Credentials and Asset Credentials
    /// Sync with Orchestrator
    /// </summary>
    public sealed partial class Add_Unique_IV_To_Existing_Passwords : DbMigration
    {
        /// <summary>
        /// Reads open a fresh connection with this string instead of going through the migration's
        /// operations, so they see the data before any statement queued by this migration runs.
        /// </summary>
        private static string ConnectionString => ApplicationSettings.DefaultConnectionString;

        /// <summary>
        /// Pairs a row key with the raw column value. Password is the encrypted part, which for
        /// this base type is the whole column value.
        /// </summary>
        private class PasswordElement
        {
            public long EntityId { get; set; }

            public string DbPasswordValue { get; set; }

            public virtual string Password
            {
                get => DbPasswordValue;
                set => DbPasswordValue = value;
            }
        }

        /// <summary>
        /// Used for asset values, whose column holds a serialized UiEncryptedCredential; only its
        /// Password member is re-encrypted and everything else is carried through.
        /// </summary>
        private class EmbeddedPassword : PasswordElement
        {
            public override string Password
            {
                // Every get parses DbPasswordValue again and caches nothing, so the stored value
                // must deserialize into a UiEncryptedCredential or this throws.
                get => JsonConvert.DeserializeObject<UiEncryptedCredential>(DbPasswordValue).Password;
                set
                {
                    // The setter parses, replaces Password alone and serializes the whole object
                    // back into DbPasswordValue, which is the string UpdateDbPasswords later
                    // writes.
                    var credential = JsonConvert.DeserializeObject<UiEncryptedCredential>(DbPasswordValue);
                    credential.Password = value;
                    DbPasswordValue = JsonConvert.SerializeObject(credential);
                }
            }
        }

        public override void Up()
        {
            var robotPasswords = GetRobotPasswords();
            // A null or empty set skips both re-encryption and the update for that set.
            if (robotPasswords?.Any() == true)
            {
                // ReEncrypt changes the elements in place, which is why the same list object is
                // passed on to UpdateRobotPasswords. Because GetDbPasswords returns a materialized
                // list, Any does not run the query a second time.
                ReEncrypt(robotPasswords, EncryptionType.StaticIV, EncryptionType.EmbededIV);
                UpdateRobotPasswords(robotPasswords);
            }

            var credentialAssetPasswords = GetCredentialAssetPasswords();
            if (credentialAssetPasswords?.Any() == true)
            {
                ReEncrypt(credentialAssetPasswords, EncryptionType.StaticIV, EncryptionType.EmbededIV);
                UpdateCredentialAssetPasswords(credentialAssetPasswords);
            }
        }

        /// <summary>
        /// Mirrors Up with the direction swapped: values are decrypted through the Unprotect
        /// extension and encrypted again with the constant-IV provider.
        /// </summary>
        public override void Down()
        {
            var robotPasswords = GetRobotPasswords();
            if (robotPasswords?.Any() == true)
            {
                ReEncrypt(robotPasswords, EncryptionType.EmbededIV, EncryptionType.StaticIV);
                UpdateRobotPasswords(robotPasswords);
            }

            var credentialAssetPasswords = GetCredentialAssetPasswords();
            if (credentialAssetPasswords?.Any() == true)
            {
                ReEncrypt(credentialAssetPasswords, EncryptionType.EmbededIV, EncryptionType.StaticIV);
                UpdateCredentialAssetPasswords(credentialAssetPasswords);
            }
        }

        private static IEnumerable<PasswordElement> GetRobotPasswords()
        {
            // Robot credential rows store the encrypted password directly, so plain
            // PasswordElement instances are built.
            return GetDbPasswords("GetRobotPasswords.sql", false);
        }

        private static IEnumerable<PasswordElement> GetCredentialAssetPasswords()
        {
            // Asset rows wrap the password in JSON, so true makes GetDbPasswords build
            // EmbeddedPassword instances.
            return GetDbPasswords("GetCredentialAssetPasswords.sql", true);
        }

        /// <summary>
        /// Materializes every row into a list before the connection is disposed, so callers can
        /// enumerate the result several times after the reader is gone. Each row must hold a bigint
        /// key in column 0 and a non-null string in column 1, because GetInt64 and GetString throw
        /// otherwise.
        /// </summary>
        private static IEnumerable<PasswordElement> GetDbPasswords(string selectQueryFile, bool passwordEmbededInCredential)
        {
            List<PasswordElement> credentials = new List<PasswordElement>();
            // The SELECT text comes from TSql by folder name and file name; only its first two
            // result columns are read.
            string sqlScript = TSql.GetSqlFromResouce("AddIVToPasswords", selectQueryFile);

            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                SqlCommand selectCommand = new SqlCommand(sqlScript, connection);
                SqlDataReader reader = selectCommand.ExecuteReader();
                while (reader.Read())
                {
                    long entityId = reader.GetInt64(0);
                    string passwordValue = reader.GetString(1);

                    // The flag picks the element type, and that type decides whether Password is
                    // the whole column or the field inside its JSON.
                    if (passwordEmbededInCredential)
                    {
                        credentials.Add(new EmbeddedPassword()
                        {
                            EntityId = entityId,
                            DbPasswordValue = passwordValue
                        });
                    }
                    else
                    {
                        credentials.Add(new PasswordElement()
                        {
                            EntityId = entityId,
                            DbPasswordValue = passwordValue
                        });
                    }
                }

                // Returning inside the using block still disposes the connection, and the list is
                // already complete at that point.
                return credentials;
            }
        }

        /// <summary>
        /// Only the two pairings below are accepted. Any other pairing throws ArgumentException on
        /// the first element, before that element is changed.
        /// </summary>
        private static void ReEncrypt(
            IEnumerable<PasswordElement> passwordElements,
            EncryptionType fromEncryptionType,
            EncryptionType toEncryptionType)
        {
            foreach (var passwordElement in passwordElements)
            {
                string encryptedPassword = passwordElement.Password;
                string plainTextPassword;
                string newEncryptedPassword;
                // The provider has only constants and no instance state, so creating one per
                // element changes nothing but allocations.
                var oldEncryptionProvider = new OldStyleEncryptionProvider();

                // Support only one type of spec encrypting for now.
                if (fromEncryptionType == EncryptionType.StaticIV && toEncryptionType == EncryptionType.EmbededIV)
                {
                    // If the old decryption fails, Unprotect returns an empty string, and that
                    // empty string is what Protect encrypts and what gets stored.
                    plainTextPassword = oldEncryptionProvider.Unprotect(encryptedPassword);
                    newEncryptedPassword = plainTextPassword.Protect();
                }
                else if (fromEncryptionType == EncryptionType.EmbededIV && toEncryptionType == EncryptionType.StaticIV)
                {
                    // This branch is the reverse path used by Down: the extension decrypts and the
                    // constant-IV provider encrypts.
                    plainTextPassword = encryptedPassword.Unprotect();
                    newEncryptedPassword = oldEncryptionProvider.Protect(plainTextPassword);
                }
                else
                {
                    throw new ArgumentException($"Cannot re-encrypt from {fromEncryptionType} to {toEncryptionType}.");
                }

                // For an EmbeddedPassword this assignment re-serializes the JSON; for the base
                // type it replaces the stored column value outright.
                passwordElement.Password = newEncryptedPassword;
            }
        }

        private void UpdateRobotPasswords(IEnumerable<PasswordElement> newRobotPasswords)
        {
            UpdateDbPasswords(newRobotPasswords, EncryptionTarget.Robot);
        }

        private void UpdateCredentialAssetPasswords(IEnumerable<PasswordElement> newCredentialAssetPasswords)
        {
            UpdateDbPasswords(newCredentialAssetPasswords, EncryptionTarget.Asset);
        }

        /// <summary>
        /// Queues one UPDATE per element. The target picks the table and key column:
        /// RobotCredentials keyed by RobotId, or AssetValues keyed by Id.
        /// </summary>
        private void UpdateDbPasswords(IEnumerable<PasswordElement> newPasswordElements, EncryptionTarget encryptionTarget)
        {
            foreach (var passwordElement in newPasswordElements)
            {
                var generator = new SqlGenerator();
                string updateQuery = encryptionTarget == EncryptionTarget.Robot
                    ? "UPDATE RobotCredentials SET[Password] = @value WHERE RobotId = @entityId;"
                    : "UPDATE AssetValues SET[Value] = @value WHERE Id = @entityId;";

                // SqlGenerator inlines both parameters into one executable SQL string because Sql
                // takes plain text. The value written is the full DbPasswordValue, including the
                // JSON wrapper for assets.
                string sqlWithParameters = generator.CreateExecutableSqlStatement(updateQuery, CommandType.Text, new[]
                {
                new SqlParameter("value", passwordElement.DbPasswordValue),
                new SqlParameter("entityId", passwordElement.EntityId)
            });

                // Sql only queues the statement; it runs in order with the migration's other
                // operations.
                Sql(sqlWithParameters);
            }
        }

        /// <summary>
        /// Reproduces the older scheme: AES with a 128-bit block and a 256-bit key read from secure
        /// app settings under EncryptionKey. It uses one constant IV for every value, writes text
        /// through StreamWriter's default UTF-8, and exchanges ciphertext as Base64.
        /// </summary>
        private class OldStyleEncryptionProvider
        {
            private const int ENCRYPTION_BLOCK_SIZE = 128;

            private const int ENCRYPTION_KEY_SIZE = 256;

            private const string ENCRYPTION_KEY_CONFIG_KEY = "EncryptionKey";

            // This is only added to maintain consistency with
            // the way how the passwords were encrypted in previous
            // version and a different IV is defined in the latest version.
            private const string EncodedIV = "wHse3OcekUipffqVzIeQcg==";

            /// <summary>
            /// Encrypts a string with the provided key and IV.
            /// </summary>
            /// <param name="plainText">The string to be encrypted.</param>
            /// <returns>The encrypted string.</returns>
            public string Protect(string plainText)
            {
                try
                {
                    using (var cryptoServiceProvider = new AesCryptoServiceProvider())
                    {
                        byte[] key;
                        byte[] IV;
                        GetKeyIVFromConfiguration(out key, out IV);

                        // These sizes expect the decoded key to be 32 bytes and the decoded IV to
                        // be 16 bytes.
                        cryptoServiceProvider.BlockSize = ENCRYPTION_BLOCK_SIZE;
                        cryptoServiceProvider.KeySize = ENCRYPTION_KEY_SIZE;

                        var encryptor = cryptoServiceProvider.CreateEncryptor(key, IV);
                        byte[] encryptedBytes;

                        using (var memoryStream = new System.IO.MemoryStream())
                        {
                            // The CryptoStream must be disposed first, which flushes the final
                            // padded block, before ToArray reads the buffer. ToArray still works
                            // after the MemoryStream has been closed.
                            using (var stream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            using (var writer = new System.IO.StreamWriter(stream))
                                writer.Write(plainText);

                            encryptedBytes = memoryStream.ToArray();
                        }

                        return Convert.ToBase64String(encryptedBytes);
                    }
                }
                catch (Exception)
                {
                    // Suppress the exceptions in the release configuration
                }

                // Reached only after an exception was caught, including a missing key. Callers get
                // an empty string instead of an error.
                return string.Empty;
            }

            /// <summary>
            /// Decrypts a string using the provided key and IV.
            /// </summary>
            /// <param name="encryptedText">The string to be decrypted. It should be in Base64 format (e.g. from Protect()).</param>
            /// <returns>The decrypted string if succeeded to decrypt, otherwise an empty string.</returns>
            public string Unprotect(string encryptedText)
            {
                try
                {
                    using (var cryptoServiceProvider = new AesCryptoServiceProvider())
                    {
                        byte[] key;
                        byte[] IV;
                        GetKeyIVFromConfiguration(out key, out IV);

                        cryptoServiceProvider.BlockSize = ENCRYPTION_BLOCK_SIZE;
                        cryptoServiceProvider.KeySize = ENCRYPTION_KEY_SIZE;

                        var descriptor = cryptoServiceProvider.CreateDecryptor(key, IV);
                        // The input must be Base64. Bad Base64, a wrong key or bad padding all
                        // land in the catch and produce an empty string.
                        using (var memoryStream = new System.IO.MemoryStream(Convert.FromBase64String(encryptedText)))
                        using (var stream = new CryptoStream(memoryStream, descriptor, CryptoStreamMode.Read))
                        using (var reader = new System.IO.StreamReader(stream))
                            return reader.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                    // Suppress the exceptions in the release configuration
                }

                return string.Empty;
            }

            /// <summary>
            /// Gets encryption key and IV from configuration.
            /// </summary>
            /// <param name="key">The encryption key.</param>
            /// <param name="IV">The IV.</param>
            /// <exception cref="ArgumentNullException">"Encryption key is not configured."</exception>
            private void GetKeyIVFromConfiguration(out byte[] key, out byte[] IV)
            {
                // The IV is decoded from the constant on every call; only the key comes from
                // configuration.
                IV = Convert.FromBase64String(EncodedIV);

                string base64Key = ApplicationSettings.GetSecureAppSettingsValue(ENCRYPTION_KEY_CONFIG_KEY);

                // A missing or empty setting throws here, and both Protect and Unprotect catch it
                // and return an empty string.
                if (string.IsNullOrEmpty(base64Key))
                    throw new ArgumentNullException("Encryption key is not configured.");

                key = Convert.FromBase64String(base64Key);

                if (key == null || key.Length == 0)
                    throw new ArgumentNullException("Key");
            }
        }

        /// <summary>
        /// Chooses the table and key column in UpdateDbPasswords.
        /// </summary>
        private enum EncryptionTarget
        {
            Robot,
            Asset
        }

        /// <summary>
        /// StaticIV names the OldStyleEncryptionProvider scheme and EmbededIV names the
        /// Protect/Unprotect extension scheme; ReEncrypt accepts only these two pairings.
        /// </summary>
        private enum EncryptionType
        {
            StaticIV,
            EmbededIV
        }
    }
}
