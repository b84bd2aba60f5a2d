// Stand-in for Microsoft.AspNet.Identity.Core: UserManager<TUser,TKey> and RoleManager<TRole,TKey>,
// which validate, hash passwords, stamp security stamps, count failed logins and hand every change
// to their store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public class UserManager<TUser, TKey> : IDisposable where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        private readonly Dictionary<string, IUserTokenProvider<TUser, TKey>> _factors = new Dictionary<string, IUserTokenProvider<TUser, TKey>>();
        /// <summary>
        /// No public method in this stub checks this flag, so calls after Dispose run on as before,
        /// unlike the library's UserManager, which throws ObjectDisposedException from its methods
        /// once disposed.
        /// </summary>
        private bool _disposed;

        protected internal IUserStore<TUser, TKey> Store { get; set; }
        public IPasswordHasher PasswordHasher { get; set; } = new PasswordHasher();
        public IIdentityValidator<TUser> UserValidator { get; set; }
        public IIdentityValidator<string> PasswordValidator { get; set; }
        public IClaimsIdentityFactory<TUser, TKey> ClaimsIdentityFactory { get; set; } = new ClaimsIdentityFactory<TUser, TKey>();
        public IIdentityMessageService EmailService { get; set; }
        public IIdentityMessageService SmsService { get; set; }
        public IUserTokenProvider<TUser, TKey> UserTokenProvider { get; set; }
        public bool UserLockoutEnabledByDefault { get; set; }
        public int MaxFailedAccessAttemptsBeforeLockout { get; set; }
        public TimeSpan DefaultAccountLockoutTimeSpan { get; set; } = TimeSpan.Zero;
        public IDictionary<string, IUserTokenProvider<TUser, TKey>> TwoFactorProviders => _factors;

        public virtual bool SupportsUserPassword => Store is IUserPasswordStore<TUser, TKey>;
        public virtual bool SupportsUserSecurityStamp => Store is IUserSecurityStampStore<TUser, TKey>;
        public virtual bool SupportsUserRole => Store is IUserRoleStore<TUser, TKey>;
        public virtual bool SupportsUserLogin => Store is IUserLoginStore<TUser, TKey>;
        public virtual bool SupportsUserEmail => Store is IUserEmailStore<TUser, TKey>;
        public virtual bool SupportsUserClaim => Store is IUserClaimStore<TUser, TKey>;
        public virtual bool SupportsUserLockout => Store is IUserLockoutStore<TUser, TKey>;
        public virtual bool SupportsQueryableUsers => Store is IQueryableUserStore<TUser, TKey>;

        public virtual IQueryable<TUser> Users
            => (Store as IQueryableUserStore<TUser, TKey> ?? throw new NotSupportedException("Store does not implement IQueryableUserStore<TUser>.")).Users;

        public UserManager(IUserStore<TUser, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            UserValidator = new UserValidator<TUser, TKey>(this);
        }

        private T GetStore<T>() where T : class
            => Store as T ?? throw new NotSupportedException($"Store does not implement {typeof(T).Name}.");

        internal IUserEmailStore<TUser, TKey> GetEmailStore() => GetStore<IUserEmailStore<TUser, TKey>>();

        private async Task<TUser> FindOrThrowAsync(TKey userId)
            => await FindByIdAsync(userId) ?? throw new InvalidOperationException($"UserId not found: {userId}.");

        public virtual Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
            => ClaimsIdentityFactory.CreateAsync(this, user, authenticationType);

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            await UpdateSecurityStampInternal(user);
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            if (UserLockoutEnabledByDefault && SupportsUserLockout)
                await GetStore<IUserLockoutStore<TUser, TKey>>().SetLockoutEnabledAsync(user, true);
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            var passwordStore = GetStore<IUserPasswordStore<TUser, TKey>>();
            var result = await UpdatePassword(passwordStore, user, password);
            return result.Succeeded ? await CreateAsync(user) : result;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> DeleteAsync(TUser user)
        {
            await Store.DeleteAsync(user);
            return IdentityResult.Success;
        }

        public virtual Task<TUser> FindByIdAsync(TKey userId) => Store.FindByIdAsync(userId);
        public virtual Task<TUser> FindByNameAsync(string userName) => Store.FindByNameAsync(userName);
        public virtual Task<TUser> FindByEmailAsync(string email) => GetEmailStore().FindByEmailAsync(email);

        public virtual async Task<TUser> FindAsync(string userName, string password)
        {
            var user = await FindByNameAsync(userName);
            return user != null && await CheckPasswordAsync(user, password) ? user : null;
        }

        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
            => user != null && await VerifyPasswordAsync(GetStore<IUserPasswordStore<TUser, TKey>>(), user, password);

        public virtual async Task<bool> HasPasswordAsync(TKey userId)
            => await GetStore<IUserPasswordStore<TUser, TKey>>().HasPasswordAsync(await FindOrThrowAsync(userId));

        public virtual async Task<IdentityResult> AddPasswordAsync(TKey userId, string password)
        {
            var passwordStore = GetStore<IUserPasswordStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            if (await passwordStore.GetPasswordHashAsync(user) != null) return IdentityResult.Failed("User already has a password set.");
            var result = await UpdatePassword(passwordStore, user, password);
            return result.Succeeded ? await UpdateAsync(user) : result;
        }

        public virtual async Task<IdentityResult> ChangePasswordAsync(TKey userId, string currentPassword, string newPassword)
        {
            var passwordStore = GetStore<IUserPasswordStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            if (!await VerifyPasswordAsync(passwordStore, user, currentPassword)) return IdentityResult.Failed("Incorrect password.");
            var result = await UpdatePassword(passwordStore, user, newPassword);
            return result.Succeeded ? await UpdateAsync(user) : result;
        }

        public virtual async Task<IdentityResult> RemovePasswordAsync(TKey userId)
        {
            var passwordStore = GetStore<IUserPasswordStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            await passwordStore.SetPasswordHashAsync(user, null);
            await UpdateSecurityStampInternal(user);
            return await UpdateAsync(user);
        }

        protected virtual async Task<IdentityResult> UpdatePassword(IUserPasswordStore<TUser, TKey> passwordStore, TUser user, string newPassword)
        {
            if (PasswordValidator != null)
            {
                var result = await PasswordValidator.ValidateAsync(newPassword);
                if (!result.Succeeded) return result;
            }
            await passwordStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(newPassword));
            await UpdateSecurityStampInternal(user);
            return IdentityResult.Success;
        }

        protected virtual async Task<bool> VerifyPasswordAsync(IUserPasswordStore<TUser, TKey> store, TUser user, string password)
        {
            var hash = await store.GetPasswordHashAsync(user);
            return PasswordHasher.VerifyHashedPassword(hash, password) != PasswordVerificationResult.Failed;
        }

        public virtual async Task<string> GetSecurityStampAsync(TKey userId)
            => await GetStore<IUserSecurityStampStore<TUser, TKey>>().GetSecurityStampAsync(await FindOrThrowAsync(userId));

        public virtual async Task<IdentityResult> UpdateSecurityStampAsync(TKey userId)
        {
            var user = await FindOrThrowAsync(userId);
            await GetStore<IUserSecurityStampStore<TUser, TKey>>().SetSecurityStampAsync(user, NewSecurityStamp());
            return await UpdateAsync(user);
        }

        private async Task UpdateSecurityStampInternal(TUser user)
        {
            if (SupportsUserSecurityStamp) await GetStore<IUserSecurityStampStore<TUser, TKey>>().SetSecurityStampAsync(user, NewSecurityStamp());
        }

        private static string NewSecurityStamp() => Guid.NewGuid().ToString();

        public virtual Task<string> GeneratePasswordResetTokenAsync(TKey userId) => GenerateUserTokenAsync("ResetPassword", userId);

        public virtual async Task<IdentityResult> ResetPasswordAsync(TKey userId, string token, string newPassword)
        {
            var user = await FindOrThrowAsync(userId);
            if (!await VerifyUserTokenAsync(userId, "ResetPassword", token)) return IdentityResult.Failed("Invalid token.");
            var result = await UpdatePassword(GetStore<IUserPasswordStore<TUser, TKey>>(), user, newPassword);
            return result.Succeeded ? await UpdateAsync(user) : result;
        }

        public virtual Task<string> GenerateEmailConfirmationTokenAsync(TKey userId) => GenerateUserTokenAsync("Confirmation", userId);

        public virtual async Task<IdentityResult> ConfirmEmailAsync(TKey userId, string token)
        {
            var store = GetEmailStore();
            var user = await FindOrThrowAsync(userId);
            if (!await VerifyUserTokenAsync(userId, "Confirmation", token)) return IdentityResult.Failed("Invalid token.");
            await store.SetEmailConfirmedAsync(user, true);
            return await UpdateAsync(user);
        }

        public virtual async Task<string> GenerateUserTokenAsync(string purpose, TKey userId)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No IUserTokenProvider is registered.");
            return await UserTokenProvider.GenerateAsync(purpose, this, await FindOrThrowAsync(userId));
        }

        public virtual async Task<bool> VerifyUserTokenAsync(TKey userId, string purpose, string token)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No IUserTokenProvider is registered.");
            return await UserTokenProvider.ValidateAsync(purpose, token, this, await FindOrThrowAsync(userId));
        }

        public virtual async Task<IdentityResult> AddLoginAsync(TKey userId, UserLoginInfo login)
        {
            var loginStore = GetStore<IUserLoginStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            if (await loginStore.FindAsync(login) != null) return IdentityResult.Failed("A user with that external login already exists.");
            await loginStore.AddLoginAsync(user, login);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveLoginAsync(TKey userId, UserLoginInfo login)
        {
            var loginStore = GetStore<IUserLoginStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            await loginStore.RemoveLoginAsync(user, login);
            await UpdateSecurityStampInternal(user);
            return await UpdateAsync(user);
        }

        public virtual async Task<IList<UserLoginInfo>> GetLoginsAsync(TKey userId)
            => await GetStore<IUserLoginStore<TUser, TKey>>().GetLoginsAsync(await FindOrThrowAsync(userId));

        public virtual Task<TUser> FindAsync(UserLoginInfo login) => GetStore<IUserLoginStore<TUser, TKey>>().FindAsync(login);

        public virtual async Task<IList<Claim>> GetClaimsAsync(TKey userId)
            => await GetStore<IUserClaimStore<TUser, TKey>>().GetClaimsAsync(await FindOrThrowAsync(userId));

        public virtual async Task<IdentityResult> AddToRoleAsync(TKey userId, string role)
        {
            var userRoleStore = GetStore<IUserRoleStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            if ((await userRoleStore.GetRolesAsync(user)).Contains(role)) return IdentityResult.Failed("User already in role.");
            await userRoleStore.AddToRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveFromRoleAsync(TKey userId, string role)
        {
            var userRoleStore = GetStore<IUserRoleStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            if (!await userRoleStore.IsInRoleAsync(user, role)) return IdentityResult.Failed("User is not in role.");
            await userRoleStore.RemoveFromRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        public virtual async Task<IList<string>> GetRolesAsync(TKey userId)
            => await GetStore<IUserRoleStore<TUser, TKey>>().GetRolesAsync(await FindOrThrowAsync(userId));

        public virtual async Task<bool> IsInRoleAsync(TKey userId, string role)
            => await GetStore<IUserRoleStore<TUser, TKey>>().IsInRoleAsync(await FindOrThrowAsync(userId), role);

        public virtual async Task<string> GetEmailAsync(TKey userId) => await GetEmailStore().GetEmailAsync(await FindOrThrowAsync(userId));

        public virtual async Task<IdentityResult> SetEmailAsync(TKey userId, string email)
        {
            var store = GetEmailStore();
            var user = await FindOrThrowAsync(userId);
            await store.SetEmailAsync(user, email);
            await store.SetEmailConfirmedAsync(user, false);
            await UpdateSecurityStampInternal(user);
            return await UpdateAsync(user);
        }

        public virtual async Task<bool> IsEmailConfirmedAsync(TKey userId) => await GetEmailStore().GetEmailConfirmedAsync(await FindOrThrowAsync(userId));

        public virtual async Task SendEmailAsync(TKey userId, string subject, string body)
        {
            if (EmailService != null)
                await EmailService.SendAsync(new IdentityMessage { Destination = await GetEmailAsync(userId), Subject = subject, Body = body });
        }

        public virtual async Task<bool> IsLockedOutAsync(TKey userId)
        {
            var store = GetStore<IUserLockoutStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            if (!await store.GetLockoutEnabledAsync(user)) return false;
            return await store.GetLockoutEndDateAsync(user) >= DateTimeOffset.UtcNow;
        }

        public virtual async Task<IdentityResult> SetLockoutEnabledAsync(TKey userId, bool enabled)
        {
            var user = await FindOrThrowAsync(userId);
            await GetStore<IUserLockoutStore<TUser, TKey>>().SetLockoutEnabledAsync(user, enabled);
            return await UpdateAsync(user);
        }

        public virtual async Task<bool> GetLockoutEnabledAsync(TKey userId)
            => await GetStore<IUserLockoutStore<TUser, TKey>>().GetLockoutEnabledAsync(await FindOrThrowAsync(userId));

        public virtual async Task<DateTimeOffset> GetLockoutEndDateAsync(TKey userId)
            => await GetStore<IUserLockoutStore<TUser, TKey>>().GetLockoutEndDateAsync(await FindOrThrowAsync(userId));

        public virtual async Task<IdentityResult> SetLockoutEndDateAsync(TKey userId, DateTimeOffset lockoutEnd)
        {
            var store = GetStore<IUserLockoutStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            if (!await store.GetLockoutEnabledAsync(user)) return IdentityResult.Failed("Lockout is not enabled for this user.");
            await store.SetLockoutEndDateAsync(user, lockoutEnd);
            return await UpdateAsync(user);
        }

        /// <summary>Counts a failed attempt; at the limit the user is locked out for the default span and the count restarts.</summary>
        public virtual async Task<IdentityResult> AccessFailedAsync(TKey userId)
        {
            var store = GetStore<IUserLockoutStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            var count = await store.IncrementAccessFailedCountAsync(user);
            if (count >= MaxFailedAccessAttemptsBeforeLockout)
            {
                await store.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.Add(DefaultAccountLockoutTimeSpan));
                await store.ResetAccessFailedCountAsync(user);
            }
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> ResetAccessFailedCountAsync(TKey userId)
        {
            var store = GetStore<IUserLockoutStore<TUser, TKey>>();
            var user = await FindOrThrowAsync(userId);
            if (await store.GetAccessFailedCountAsync(user) == 0) return IdentityResult.Success;
            await store.ResetAccessFailedCountAsync(user);
            return await UpdateAsync(user);
        }

        public virtual async Task<int> GetAccessFailedCountAsync(TKey userId)
            => await GetStore<IUserLockoutStore<TUser, TKey>>().GetAccessFailedCountAsync(await FindOrThrowAsync(userId));

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                Store.Dispose();
                _disposed = true;
            }
        }
    }

    public class RoleManager<TRole, TKey> : IDisposable where TRole : class, IRole<TKey> where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// As in the user manager above, this flag only guards Dispose, whereas the library's
        /// RoleManager throws ObjectDisposedException from its methods after disposal.
        /// </summary>
        private bool _disposed;
        protected IRoleStore<TRole, TKey> Store { get; private set; }
        public IIdentityValidator<TRole> RoleValidator { get; set; }

        public virtual IQueryable<TRole> Roles
            => (Store as IQueryableRoleStore<TRole, TKey> ?? throw new NotSupportedException("Store does not implement IQueryableRoleStore<TRole>.")).Roles;

        public RoleManager(IRoleStore<TRole, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            RoleValidator = new RoleValidator<TRole, TKey>(this);
        }

        public virtual async Task<IdentityResult> CreateAsync(TRole role)
        {
            var result = await RoleValidator.ValidateAsync(role);
            if (!result.Succeeded) return result;
            await Store.CreateAsync(role);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TRole role)
        {
            var result = await RoleValidator.ValidateAsync(role);
            if (!result.Succeeded) return result;
            await Store.UpdateAsync(role);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> DeleteAsync(TRole role)
        {
            await Store.DeleteAsync(role);
            return IdentityResult.Success;
        }

        /// <summary>
        /// A null role name is passed straight to the store here, unlike the library, which throws
        /// ArgumentNullException for it.
        /// </summary>
        public virtual async Task<bool> RoleExistsAsync(string roleName) => await FindByNameAsync(roleName) != null;
        public virtual Task<TRole> FindByIdAsync(TKey roleId) => Store.FindByIdAsync(roleId);
        public virtual Task<TRole> FindByNameAsync(string roleName) => Store.FindByNameAsync(roleName);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                Store.Dispose();
                _disposed = true;
            }
        }
    }
}
