// Stand-in for Microsoft.AspNet.Identity.Core: PasswordHasher, the PBKDF2 hash (HMAC-SHA1, 1000
// iterations, 16-byte salt, 32-byte key, a 0x00 format byte) of ASP.NET Identity 2.
using System;
using System.Security.Cryptography;

namespace Microsoft.AspNet.Identity
{
    public enum PasswordVerificationResult { Failed, Success, SuccessRehashNeeded }

    public interface IPasswordHasher
    {
        string HashPassword(string password);
        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }

    public class PasswordHasher : IPasswordHasher
    {
        private const int Pbkdf2IterCount = 1000;
        private const int Pbkdf2SubkeyLength = 256 / 8;
        private const int SaltSize = 128 / 8;

        public virtual string HashPassword(string password)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));
            byte[] salt, subkey;
            using (var deriveBytes = new Rfc2898DeriveBytes(password, SaltSize, Pbkdf2IterCount))
            {
                salt = deriveBytes.Salt;
                subkey = deriveBytes.GetBytes(Pbkdf2SubkeyLength);
            }
            var outputBytes = new byte[1 + SaltSize + Pbkdf2SubkeyLength];
            Buffer.BlockCopy(salt, 0, outputBytes, 1, SaltSize);
            Buffer.BlockCopy(subkey, 0, outputBytes, 1 + SaltSize, Pbkdf2SubkeyLength);
            return Convert.ToBase64String(outputBytes);
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null) return PasswordVerificationResult.Failed;
            if (providedPassword == null) throw new ArgumentNullException(nameof(providedPassword));
            byte[] hashedPasswordBytes;
            // Text that is not valid Base64 gives Failed in this stub, unlike the library, which
            // lets the FormatException from Convert.FromBase64String escape to the caller.
            try { hashedPasswordBytes = Convert.FromBase64String(hashedPassword); }
            catch (FormatException) { return PasswordVerificationResult.Failed; }
            if (hashedPasswordBytes.Length != 1 + SaltSize + Pbkdf2SubkeyLength || hashedPasswordBytes[0] != 0x00)
                return PasswordVerificationResult.Failed;

            var salt = new byte[SaltSize];
            Buffer.BlockCopy(hashedPasswordBytes, 1, salt, 0, SaltSize);
            var storedSubkey = new byte[Pbkdf2SubkeyLength];
            Buffer.BlockCopy(hashedPasswordBytes, 1 + SaltSize, storedSubkey, 0, Pbkdf2SubkeyLength);
            byte[] generatedSubkey;
            using (var deriveBytes = new Rfc2898DeriveBytes(providedPassword, salt, Pbkdf2IterCount))
                generatedSubkey = deriveBytes.GetBytes(Pbkdf2SubkeyLength);

            var difference = 0;
            for (var i = 0; i < Pbkdf2SubkeyLength; i++) difference |= storedSubkey[i] ^ generatedSubkey[i];
            return difference == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }
    }
}
