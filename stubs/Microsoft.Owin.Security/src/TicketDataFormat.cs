// Stands in for Microsoft.Owin.Security.dll: the authentication ticket, the protected (encrypted
// and signed, base64url) format it travels in, and the data protector behind it. Katana on
// HttpListener protects with DPAPI; here a key made for the process (AES-256 + HMAC-SHA256) does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Owin;

namespace Microsoft.Owin.Security
{
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }

    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType) { AuthenticationType = authenticationType; }
        public string AuthenticationType { get; set; }
    }
}

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);
        byte[] Unprotect(byte[] protectedData);
    }

    /// <summary>Katana's DPAPI provider: here its protectors are the process key's, for the application's name and the purposes.</summary>
    public class DpapiDataProtectionProvider
    {
        private readonly string _appName;

        public DpapiDataProtectionProvider(string appName) { _appName = appName; }

        public IDataProtector Create(params string[] purposes) => new AesDataProtector(new[] { _appName }.Concat(purposes).ToArray());
    }

    /// <summary>AES-256-CBC then HMAC-SHA256 with keys derived from the process key and the purposes.</summary>
    internal class AesDataProtector : IDataProtector
    {
        /// <summary>
        /// The key is drawn afresh for each process, so text protected in this stub cannot be
        /// unprotected after a restart or by another process. Katana's DPAPI provider keeps
        /// protected data readable across restarts for the same user.
        /// </summary>
        private static readonly byte[] ProcessKey = NewKey();
        private readonly byte[] _encryptionKey;
        private readonly byte[] _signingKey;

        public AesDataProtector(params string[] purposes)
        {
            using (var hmac = new HMACSHA256(ProcessKey))
            {
                var purpose = string.Join("\0", purposes ?? new string[0]);
                _encryptionKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("enc\0" + purpose));
                _signingKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("sig\0" + purpose));
            }
        }

        private static byte[] NewKey()
        {
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
            return key;
        }

        public byte[] Protect(byte[] userData)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _encryptionKey;
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(userData, 0, userData.Length);
                var body = aes.IV.Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(_signingKey)) return body.Concat(hmac.ComputeHash(body)).ToArray();
            }
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            if (protectedData == null || protectedData.Length < 16 + 32) throw new CryptographicException("The data is not protected.");
            var body = protectedData.Take(protectedData.Length - 32).ToArray();
            byte[] mac;
            using (var hmac = new HMACSHA256(_signingKey)) mac = hmac.ComputeHash(body);
            var given = protectedData.Skip(body.Length).ToArray();
            if (mac.Zip(given, (a, b) => a ^ b).Aggregate(0, (acc, x) => acc | x) != 0) throw new CryptographicException("The signature is wrong.");
            using (var aes = Aes.Create())
            {
                aes.Key = _encryptionKey;
                aes.IV = body.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor()) return decryptor.TransformFinalBlock(body, 16, body.Length - 16);
            }
        }
    }
}

namespace Microsoft.Owin.Security.DataHandler
{
    /// <summary>A ticket as protected base64url text; Unprotect gives null for anything it did not protect.</summary>
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private readonly IDataProtector _protector;

        public TicketDataFormat(IDataProtector protector) { _protector = protector; }

        public string Protect(AuthenticationTicket data)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    var identity = data.Identity;
                    writer.Write(identity.AuthenticationType ?? string.Empty);
                    writer.Write(identity.NameClaimType);
                    writer.Write(identity.RoleClaimType);
                    var claims = identity.Claims.ToList();
                    writer.Write(claims.Count);
                    foreach (var claim in claims)
                    {
                        writer.Write(claim.Type);
                        writer.Write(claim.Value);
                        writer.Write(claim.ValueType);
                        writer.Write(claim.Issuer);
                    }
                    writer.Write(data.Properties.Dictionary.Count);
                    foreach (var pair in data.Properties.Dictionary)
                    {
                        writer.Write(pair.Key);
                        writer.Write(pair.Value ?? string.Empty);
                    }
                }
                return Convert.ToBase64String(_protector.Protect(stream.ToArray())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>
        /// A null text throws NullReferenceException here, since the catch takes only four
        /// exception types. Katana's format returns null for null input or any failure.
        /// </summary>
        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                var text = protectedText.Replace('-', '+').Replace('_', '/');
                text += new string('=', (4 - text.Length % 4) % 4);
                using (var reader = new BinaryReader(new MemoryStream(_protector.Unprotect(Convert.FromBase64String(text))), Encoding.UTF8))
                {
                    var authenticationType = reader.ReadString();
                    var nameClaimType = reader.ReadString();
                    var roleClaimType = reader.ReadString();
                    var claims = Enumerable.Range(0, reader.ReadInt32())
                        .Select(_ => new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString())).ToList();
                    var properties = new Dictionary<string, string>(StringComparer.Ordinal);
                    for (var count = reader.ReadInt32(); count > 0; count--) properties[reader.ReadString()] = reader.ReadString();
                    return new AuthenticationTicket(new ClaimsIdentity(claims, authenticationType, nameClaimType, roleClaimType), new AuthenticationProperties(properties));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is IOException || ex is ArgumentException)
            {
                return null;
            }
        }
    }
}

namespace Owin
{
    public static class AppBuilderExtensions
    {
        /// <summary>A protector for the given purposes: the host's provider when it sets one, else the process key's.</summary>
        public static IDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes)
            => app.Properties.TryGetValue("security.DataProtectionProvider", out var provider) && provider is Func<string[], IDataProtector> create
                ? create(purposes)
                : new AesDataProtector(purposes);
    }
}
