// Stand-in for Microsoft.AspNet.Identity.Owin's DataProtectorTokenProvider: a user token (e-mail
// confirmation, password reset) is the protected time, user id, purpose and security stamp, valid
// for a day and while the user's security stamp stays the same.
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    public class DataProtectorTokenProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public DataProtectorTokenProvider(IDataProtector protector) { Protector = protector; }

        public IDataProtector Protector { get; }
        public TimeSpan TokenLifespan { get; set; } = TimeSpan.FromDays(1);

        public async Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            var stamp = manager.SupportsUserSecurityStamp ? await manager.GetSecurityStampAsync(user.Id) : "";
            // Tokens here are newline-joined UTF-8 text, unlike the library, which writes the
            // time, id, purpose and stamp with a BinaryWriter.
            var text = string.Join("\n", DateTimeOffset.UtcNow.UtcTicks, user.Id, purpose, stamp);
            return Convert.ToBase64String(Protector.Protect(Encoding.UTF8.GetBytes(text)));
        }

        public async Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user)
        {
            string[] parts;
            try { parts = Encoding.UTF8.GetString(Protector.Unprotect(Convert.FromBase64String(token))).Split('\n'); }
            catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException || e is ArgumentNullException) { return false; }
            var stamp = manager.SupportsUserSecurityStamp ? await manager.GetSecurityStampAsync(user.Id) : "";
            return parts.Length == 4
                && new DateTimeOffset(long.Parse(parts[0]), TimeSpan.Zero) + TokenLifespan >= DateTimeOffset.UtcNow
                && parts[1] == user.Id.ToString() && parts[2] == purpose && parts[3] == (stamp ?? "");
        }

        public Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user) => Task.CompletedTask;

        public Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user) => Task.FromResult(true);
    }
}
