// Stand-in for Microsoft.AspNet.Identity.Core (ASP.NET Identity 2): user and role contracts,
// their stores, validators, results, and the UserManager / RoleManager that run every operation
// through the store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUser<out TKey> { TKey Id { get; } string UserName { get; set; } }
    public interface IUser : IUser<string> { }
    public interface IRole<out TKey> { TKey Id { get; } string Name { get; set; } }
    public interface IRole : IRole<string> { }

    public class IdentityResult
    {
        public bool Succeeded { get; private set; }
        public IEnumerable<string> Errors { get; private set; }
        public static IdentityResult Success { get; } = new IdentityResult(true);
        public IdentityResult(params string[] errors) : this((IEnumerable<string>)errors) { }
        public IdentityResult(IEnumerable<string> errors)
        {
            Succeeded = false;
            Errors = errors == null || !errors.Any() ? new[] { "An unknown failure has occurred." } : errors;
        }
        protected IdentityResult(bool success) { Succeeded = success; Errors = new string[0]; }
        public static IdentityResult Failed(params string[] errors) => new IdentityResult(errors);
    }

    public sealed class UserLoginInfo
    {
        public string LoginProvider { get; set; }
        public string ProviderKey { get; set; }
        public UserLoginInfo(string loginProvider, string providerKey) { LoginProvider = loginProvider; ProviderKey = providerKey; }
    }

    public static class DefaultAuthenticationTypes
    {
        public const string ApplicationCookie = "ApplicationCookie";
        public const string ExternalCookie = "ExternalCookie";
        public const string ExternalBearer = "ExternalBearer";
        public const string TwoFactorCookie = "TwoFactorCookie";
        public const string TwoFactorRememberBrowserCookie = "TwoFactorRememberBrowser";
    }

    public interface IUserStore<TUser, in TKey> : IDisposable where TUser : class, IUser<TKey>
    {
        Task CreateAsync(TUser user);
        Task UpdateAsync(TUser user);
        Task DeleteAsync(TUser user);
        Task<TUser> FindByIdAsync(TKey userId);
        Task<TUser> FindByNameAsync(string userName);
    }

    public interface IUserPasswordStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetPasswordHashAsync(TUser user, string passwordHash);
        Task<string> GetPasswordHashAsync(TUser user);
        Task<bool> HasPasswordAsync(TUser user);
    }

    public interface IUserSecurityStampStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetSecurityStampAsync(TUser user, string stamp);
        Task<string> GetSecurityStampAsync(TUser user);
    }

    public interface IUserRoleStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task AddToRoleAsync(TUser user, string roleName);
        Task RemoveFromRoleAsync(TUser user, string roleName);
        Task<IList<string>> GetRolesAsync(TUser user);
        Task<bool> IsInRoleAsync(TUser user, string roleName);
    }

    public interface IUserLoginStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task AddLoginAsync(TUser user, UserLoginInfo login);
        Task RemoveLoginAsync(TUser user, UserLoginInfo login);
        Task<IList<UserLoginInfo>> GetLoginsAsync(TUser user);
        Task<TUser> FindAsync(UserLoginInfo login);
    }

    public interface IUserClaimStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<IList<Claim>> GetClaimsAsync(TUser user);
        Task AddClaimAsync(TUser user, Claim claim);
        Task RemoveClaimAsync(TUser user, Claim claim);
    }

    public interface IUserEmailStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetEmailAsync(TUser user, string email);
        Task<string> GetEmailAsync(TUser user);
        Task<bool> GetEmailConfirmedAsync(TUser user);
        Task SetEmailConfirmedAsync(TUser user, bool confirmed);
        Task<TUser> FindByEmailAsync(string email);
    }

    public interface IUserLockoutStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<DateTimeOffset> GetLockoutEndDateAsync(TUser user);
        Task SetLockoutEndDateAsync(TUser user, DateTimeOffset lockoutEnd);
        Task<int> IncrementAccessFailedCountAsync(TUser user);
        Task ResetAccessFailedCountAsync(TUser user);
        Task<int> GetAccessFailedCountAsync(TUser user);
        Task<bool> GetLockoutEnabledAsync(TUser user);
        Task SetLockoutEnabledAsync(TUser user, bool enabled);
    }

    public interface IQueryableUserStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        IQueryable<TUser> Users { get; }
    }

    public interface IRoleStore<TRole, in TKey> : IDisposable where TRole : IRole<TKey>
    {
        Task CreateAsync(TRole role);
        Task UpdateAsync(TRole role);
        Task DeleteAsync(TRole role);
        Task<TRole> FindByIdAsync(TKey roleId);
        Task<TRole> FindByNameAsync(string roleName);
    }

    public interface IQueryableRoleStore<TRole, in TKey> : IRoleStore<TRole, TKey> where TRole : IRole<TKey>
    {
        IQueryable<TRole> Roles { get; }
    }

    public interface IIdentityValidator<in T>
    {
        Task<IdentityResult> ValidateAsync(T item);
    }

    public interface IUserTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user);
        Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user);
        Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user);
        Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user);
    }

    public class IdentityMessage
    {
        public virtual string Destination { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Body { get; set; }
    }

    public interface IIdentityMessageService
    {
        Task SendAsync(IdentityMessage message);
    }

    public interface IClaimsIdentityFactory<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        Task<ClaimsIdentity> CreateAsync(UserManager<TUser, TKey> manager, TUser user, string authenticationType);
    }

    public class ClaimsIdentityFactory<TUser, TKey> : IClaimsIdentityFactory<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        internal const string IdentityProviderClaimType = "http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider";
        internal const string DefaultIdentityProviderClaimValue = "ASP.NET Identity";
        public string RoleClaimType { get; set; } = ClaimsIdentity.DefaultRoleClaimType;
        public string UserIdClaimType { get; set; } = ClaimTypes.NameIdentifier;
        public string UserNameClaimType { get; set; } = ClaimsIdentity.DefaultNameClaimType;
        public string SecurityStampClaimType { get; set; } = "AspNet.Identity.SecurityStamp";

        public virtual async Task<ClaimsIdentity> CreateAsync(UserManager<TUser, TKey> manager, TUser user, string authenticationType)
        {
            var id = new ClaimsIdentity(authenticationType, UserNameClaimType, RoleClaimType);
            id.AddClaim(new Claim(UserIdClaimType, ConvertIdToString(user.Id), ClaimValueTypes.String));
            id.AddClaim(new Claim(UserNameClaimType, user.UserName, ClaimValueTypes.String));
            id.AddClaim(new Claim(IdentityProviderClaimType, DefaultIdentityProviderClaimValue, ClaimValueTypes.String));
            if (manager.SupportsUserSecurityStamp)
                id.AddClaim(new Claim(SecurityStampClaimType, await manager.GetSecurityStampAsync(user.Id)));
            if (manager.SupportsUserRole)
                foreach (var roleName in await manager.GetRolesAsync(user.Id))
                    id.AddClaim(new Claim(RoleClaimType, roleName, ClaimValueTypes.String));
            if (manager.SupportsUserClaim)
                id.AddClaims(await manager.GetClaimsAsync(user.Id));
            return id;
        }

        public virtual string ConvertIdToString(TKey key) => key?.ToString();
    }

    public class PasswordValidator : IIdentityValidator<string>
    {
        public int RequiredLength { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }
        public bool RequireDigit { get; set; }

        public virtual Task<IdentityResult> ValidateAsync(string item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item) || item.Length < RequiredLength) errors.Add($"Passwords must be at least {RequiredLength} characters.");
            // char.IsLetterOrDigit, char.IsDigit, char.IsLower and char.IsUpper follow Unicode
            // here, so a password such as 'Åbc1' meets RequireUppercase; the real validator counts
            // only ASCII 'A'-'Z', 'a'-'z' and '0'-'9', and treats any other character, 'Å' too, as
            // a non letter or digit.
            if (RequireNonLetterOrDigit && item.All(char.IsLetterOrDigit)) errors.Add("Passwords must have at least one non letter or digit character.");
            if (RequireDigit && item.All(c => !char.IsDigit(c))) errors.Add("Passwords must have at least one digit ('0'-'9').");
            if (RequireLowercase && item.All(c => !char.IsLower(c))) errors.Add("Passwords must have at least one lowercase ('a'-'z').");
            if (RequireUppercase && item.All(c => !char.IsUpper(c))) errors.Add("Passwords must have at least one uppercase ('A'-'Z').");
            return Task.FromResult(errors.Count == 0 ? IdentityResult.Success : IdentityResult.Failed(string.Join(" ", errors)));
        }
    }

    public class UserValidator<TUser, TKey> : IIdentityValidator<TUser> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public bool AllowOnlyAlphanumericUserNames { get; set; } = true;
        public bool RequireUniqueEmail { get; set; }
        private UserManager<TUser, TKey> Manager { get; }

        public UserValidator(UserManager<TUser, TKey> manager) { Manager = manager ?? throw new ArgumentNullException(nameof(manager)); }

        public virtual async Task<IdentityResult> ValidateAsync(TUser item)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item.UserName)) errors.Add("Name cannot be null or empty.");
            else if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(item.UserName, @"^[A-Za-z0-9@_\.]+$")) errors.Add($"User name {item.UserName} is invalid, can only contain letters or digits.");
            else
            {
                var owner = await Manager.FindByNameAsync(item.UserName);
                if (owner != null && !EqualityComparer<TKey>.Default.Equals(owner.Id, item.Id)) errors.Add($"Name {item.UserName} is already taken.");
            }
            if (RequireUniqueEmail && Manager.SupportsUserEmail)
            {
                var email = await Manager.GetEmailStore().GetEmailAsync(item);
                if (string.IsNullOrWhiteSpace(email)) errors.Add("Email cannot be null or empty.");
                else
                {
                    // An email that is not empty is looked up as it stands; the real validator
                    // first rejects an email that MailAddress cannot parse.
                    var owner = await Manager.FindByEmailAsync(email);
                    if (owner != null && !EqualityComparer<TKey>.Default.Equals(owner.Id, item.Id)) errors.Add($"Email '{email}' is already taken.");
                }
            }
            return errors.Count > 0 ? IdentityResult.Failed(errors.ToArray()) : IdentityResult.Success;
        }
    }

    public class RoleValidator<TRole, TKey> : IIdentityValidator<TRole> where TRole : class, IRole<TKey> where TKey : IEquatable<TKey>
    {
        private RoleManager<TRole, TKey> Manager { get; }
        public RoleValidator(RoleManager<TRole, TKey> manager) { Manager = manager ?? throw new ArgumentNullException(nameof(manager)); }

        public virtual async Task<IdentityResult> ValidateAsync(TRole item)
        {
            if (string.IsNullOrWhiteSpace(item.Name)) return IdentityResult.Failed("Name cannot be null or empty.");
            var owner = await Manager.FindByNameAsync(item.Name);
            if (owner != null && !EqualityComparer<TKey>.Default.Equals(owner.Id, item.Id)) return IdentityResult.Failed($"Name {item.Name} is already taken.");
            return IdentityResult.Success;
        }
    }
}
