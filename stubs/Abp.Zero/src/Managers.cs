// Stand-in for ASP.NET Boilerplate module zero (Abp.Zero): the user, role and tenant managers,
// the login manager (which records every attempt), the permission checker over users' and roles'
// granted permissions, and the Identity result check.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Transactions;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.IdentityFramework;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.Runtime.Caching;
using Abp.Runtime.Security;
using Abp.Runtime.Session;
using Abp.Timing;
using Abp.UI;
using Abp.Zero.Configuration;
using Microsoft.AspNet.Identity;

namespace Abp.IdentityFramework
{
    public static class IdentityResultExtensions
    {
        public static void CheckErrors(this IdentityResult identityResult)
        {
            if (!identityResult.Succeeded) throw new UserFriendlyException(string.Join(" ", identityResult.Errors));
        }

        /// <summary>
        /// The localizationManager argument is ignored in this stub, so the message is the raw
        /// Identity errors joined with spaces. ABP's overload localizes the errors before throwing.
        /// </summary>
        public static void CheckErrors(this IdentityResult identityResult, ILocalizationManager localizationManager) => identityResult.CheckErrors();
    }

    public class AbpIdentityResult : IdentityResult
    {
        public AbpIdentityResult() : base(true) { }
        public AbpIdentityResult(IEnumerable<string> errors) : base(errors) { }
        public AbpIdentityResult(params string[] errors) : base(errors) { }
        public new static AbpIdentityResult Failed(params string[] errors) => new AbpIdentityResult(errors);
    }
}

namespace Abp.Authorization.Roles
{
    public class AbpRoleManager<TRole, TUser> : RoleManager<TRole, int>, IDomainService
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;
        protected AbpRoleStore<TRole, TUser> AbpStore { get; }
        protected IPermissionManager PermissionManager { get; }
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public AbpRoleManager(AbpRoleStore<TRole, TUser> store, IPermissionManager permissionManager, IUnitOfWorkManager unitOfWorkManager) : base(store)
        {
            AbpStore = store;
            PermissionManager = permissionManager;
            UnitOfWorkManager = unitOfWorkManager;
        }

        public virtual Task<bool> IsGrantedAsync(string roleName, string permissionName) => IsGrantedAsync(roleName, PermissionManager.GetPermission(permissionName));
        public virtual async Task<bool> IsGrantedAsync(string roleName, Permission permission) => await IsGrantedAsync((await GetRoleByNameAsync(roleName)).Id, permission);
        public virtual Task<bool> IsGrantedAsync(int roleId, string permissionName) => IsGrantedAsync(roleId, PermissionManager.GetPermission(permissionName));

        /// <summary>A permission granted by default holds unless the role prohibits it; any other holds only where the role grants it.</summary>
        public virtual async Task<bool> IsGrantedAsync(int roleId, Permission permission)
        {
            var settings = await AbpStore.GetPermissionsAsync(roleId);
            var setting = settings.FirstOrDefault(p => p.Name == permission.Name);
            return permission.IsGrantedByDefault ? setting == null || setting.IsGranted : setting != null && setting.IsGranted;
        }

        public virtual async Task<IReadOnlyList<Permission>> GetGrantedPermissionsAsync(int roleId) => await GetGrantedPermissionsAsync(await GetRoleByIdAsync(roleId));
        public virtual async Task<IReadOnlyList<Permission>> GetGrantedPermissionsAsync(string roleName) => await GetGrantedPermissionsAsync(await GetRoleByNameAsync(roleName));

        public virtual async Task<IReadOnlyList<Permission>> GetGrantedPermissionsAsync(TRole role)
        {
            var permissionList = new List<Permission>();
            foreach (var permission in PermissionManager.GetAllPermissions())
                if (await IsGrantedAsync(role.Id, permission)) permissionList.Add(permission);
            return permissionList;
        }

        public virtual async Task SetGrantedPermissionsAsync(int roleId, IEnumerable<Permission> permissions) => await SetGrantedPermissionsAsync(await GetRoleByIdAsync(roleId), permissions);

        public virtual async Task SetGrantedPermissionsAsync(TRole role, IEnumerable<Permission> permissions)
        {
            var oldPermissions = await GetGrantedPermissionsAsync(role);
            var newPermissions = permissions.ToArray();
            foreach (var permission in oldPermissions.Where(p => !newPermissions.Contains(p))) await ProhibitPermissionAsync(role, permission);
            foreach (var permission in newPermissions.Where(p => !oldPermissions.Contains(p))) await GrantPermissionAsync(role, permission);
        }

        public virtual async Task GrantPermissionAsync(TRole role, Permission permission)
        {
            if (await IsGrantedAsync(role.Id, permission)) return;
            if (permission.IsGrantedByDefault) await AbpStore.RemovePermissionAsync(role, new PermissionGrantInfo(permission.Name, false));
            else await AbpStore.AddPermissionAsync(role, new PermissionGrantInfo(permission.Name, true));
        }

        public virtual async Task ProhibitPermissionAsync(TRole role, Permission permission)
        {
            if (!await IsGrantedAsync(role.Id, permission)) return;
            if (permission.IsGrantedByDefault) await AbpStore.AddPermissionAsync(role, new PermissionGrantInfo(permission.Name, false));
            else await AbpStore.RemovePermissionAsync(role, new PermissionGrantInfo(permission.Name, true));
        }

        public virtual async Task ProhibitAllPermissionsAsync(TRole role)
        {
            foreach (var permission in PermissionManager.GetAllPermissions()) await ProhibitPermissionAsync(role, permission);
        }

        public virtual Task ResetAllPermissionsAsync(TRole role) => AbpStore.RemoveAllPermissionSettingsAsync(role);

        public override async Task<IdentityResult> CreateAsync(TRole role)
        {
            var result = await CheckDuplicateRoleNameAsync(role.Id, role.Name, role.DisplayName);
            if (!result.Succeeded) return result;
            var tenantId = AbpSession.TenantId;
            if (tenantId.HasValue && !role.TenantId.HasValue) role.TenantId = tenantId.Value;
            return await base.CreateAsync(role);
        }

        public override async Task<IdentityResult> UpdateAsync(TRole role)
        {
            var result = await CheckDuplicateRoleNameAsync(role.Id, role.Name, role.DisplayName);
            return result.Succeeded ? await base.UpdateAsync(role) : result;
        }

        public override async Task<IdentityResult> DeleteAsync(TRole role)
        {
            // This message, like the other failure texts in these managers, is fixed English here.
            // ABP builds it from its localized AbpZero texts.
            if (role.IsStatic) return IdentityResult.Failed($"Can not delete a static role: {role.Name}");
            return await base.DeleteAsync(role);
        }

        public virtual async Task<TRole> GetRoleByIdAsync(int roleId)
            => await FindByIdAsync(roleId) ?? throw new AbpException("There is no role with id: " + roleId);

        public virtual async Task<TRole> GetRoleByNameAsync(string roleName)
            => await FindByNameAsync(roleName) ?? throw new AbpException("There is no role with name: " + roleName);

        public virtual async Task<IdentityResult> CheckDuplicateRoleNameAsync(int? expectedRoleId, string name, string displayName)
        {
            var role = await FindByNameAsync(name);
            if (role != null && role.Id != expectedRoleId) return IdentityResult.Failed($"Role name {name} is already taken.");
            role = await AbpStore.FindByDisplayNameAsync(displayName);
            if (role != null && role.Id != expectedRoleId) return IdentityResult.Failed($"Role display name {displayName} is already taken.");
            return IdentityResult.Success;
        }
    }
}

namespace Abp.Authorization.Users
{
    public class AbpUserManager<TRole, TUser> : UserManager<TUser, long>, IDomainService
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;
        public ILocalizationManager LocalizationManager { get; set; } = NullLocalizationManager.Instance;
        protected AbpRoleManager<TRole, TUser> RoleManager { get; }
        public AbpUserStore<TRole, TUser> AbpStore { get; }
        protected IPermissionManager PermissionManager { get; }
        protected IUnitOfWorkManager UnitOfWorkManager { get; }
        protected ICacheManager CacheManager { get; }
        protected IRepository<OrganizationUnit, long> OrganizationUnitRepository { get; }
        protected IRepository<UserOrganizationUnit, long> UserOrganizationUnitRepository { get; }
        protected ISettingManager SettingManager { get; }

        public AbpUserManager(AbpUserStore<TRole, TUser> userStore, AbpRoleManager<TRole, TUser> roleManager, IPermissionManager permissionManager,
            IUnitOfWorkManager unitOfWorkManager, ICacheManager cacheManager, IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository, ISettingManager settingManager)
            : base(userStore)
        {
            AbpStore = userStore;
            RoleManager = roleManager;
            PermissionManager = permissionManager;
            UnitOfWorkManager = unitOfWorkManager;
            CacheManager = cacheManager;
            OrganizationUnitRepository = organizationUnitRepository;
            UserOrganizationUnitRepository = userOrganizationUnitRepository;
            SettingManager = settingManager;
            UserValidator = new UserValidator<TUser, long>(this) { AllowOnlyAlphanumericUserNames = false };
        }

        public override async Task<IdentityResult> CreateAsync(TUser user)
        {
            var result = await CheckDuplicateUsernameOrEmailAddressAsync(user.Id, user.UserName, user.EmailAddress);
            if (!result.Succeeded) return result;
            var tenantId = GetCurrentTenantId();
            if (tenantId.HasValue && !user.TenantId.HasValue) user.TenantId = tenantId.Value;
            return await base.CreateAsync(user);
        }

        public override async Task<IdentityResult> UpdateAsync(TUser user)
        {
            var result = await CheckDuplicateUsernameOrEmailAddressAsync(user.Id, user.UserName, user.EmailAddress);
            if (!result.Succeeded) return result;
            var oldUserName = await AbpStore.GetUserNameFromDatabaseAsync(user.Id);
            if (oldUserName == AbpUserBase.AdminUserName && user.UserName != AbpUserBase.AdminUserName)
                return IdentityResult.Failed($"Can not rename admin user: {AbpUserBase.AdminUserName}");
            return await base.UpdateAsync(user);
        }

        public override async Task<IdentityResult> DeleteAsync(TUser user)
        {
            if (user.UserName == AbpUserBase.AdminUserName) throw new UserFriendlyException($"Can not delete admin user: {AbpUserBase.AdminUserName}");
            return await base.DeleteAsync(user);
        }

        public override async Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            var identity = await base.CreateIdentityAsync(user, authenticationType);
            if (user.TenantId.HasValue) identity.AddClaim(new Claim(AbpClaimTypes.TenantId, user.TenantId.Value.ToString()));
            return identity;
        }

        public virtual Task<bool> IsGrantedAsync(long userId, string permissionName) => IsGrantedAsync(userId, PermissionManager.GetPermission(permissionName));
        public virtual Task<bool> IsGrantedAsync(TUser user, Permission permission) => IsGrantedAsync(user.Id, permission);

        /// <summary>The user's own grant or prohibition decides; else any of the user's roles that grants it.</summary>
        public virtual async Task<bool> IsGrantedAsync(long userId, Permission permission)
        {
            var user = await GetUserByIdAsync(userId);
            // The host or tenant side comes from the user's own TenantId in this stub. ABP takes
            // it from the current session instead.
            var side = user.TenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
            if (!permission.MultiTenancySides.HasFlag(side)) return false;

            // ABP also rejects a permission whose feature dependency is not satisfied for a
            // tenant-side call. This stub makes no feature check before reading the user's own
            // settings.
            var userPermissions = await AbpStore.GetPermissionsAsync(userId);
            var own = userPermissions.FirstOrDefault(p => p.Name == permission.Name);
            if (own != null) return own.IsGranted;

            foreach (var roleName in await AbpStore.GetRolesAsync(user))
                if (await RoleManager.IsGrantedAsync(roleName, permission)) return true;
            return false;
        }

        public virtual async Task<IReadOnlyList<Permission>> GetGrantedPermissionsAsync(TUser user)
        {
            var permissionList = new List<Permission>();
            foreach (var permission in PermissionManager.GetAllPermissions())
                if (await IsGrantedAsync(user.Id, permission)) permissionList.Add(permission);
            return permissionList;
        }

        public virtual async Task SetGrantedPermissionsAsync(TUser user, IEnumerable<Permission> permissions)
        {
            var oldPermissions = await GetGrantedPermissionsAsync(user);
            var newPermissions = permissions.ToArray();
            foreach (var permission in oldPermissions.Where(p => !newPermissions.Contains(p))) await ProhibitPermissionAsync(user, permission);
            foreach (var permission in newPermissions.Where(p => !oldPermissions.Contains(p))) await GrantPermissionAsync(user, permission);
        }

        public virtual async Task ProhibitAllPermissionsAsync(TUser user)
        {
            foreach (var permission in PermissionManager.GetAllPermissions()) await ProhibitPermissionAsync(user, permission);
        }

        public virtual Task ResetAllPermissionsAsync(TUser user) => AbpStore.RemoveAllPermissionSettingsAsync(user);

        public virtual async Task GrantPermissionAsync(TUser user, Permission permission)
        {
            await AbpStore.RemovePermissionAsync(user, new PermissionGrantInfo(permission.Name, false));
            if (await IsGrantedAsync(user.Id, permission)) return;
            await AbpStore.AddPermissionAsync(user, new PermissionGrantInfo(permission.Name, true));
        }

        public virtual async Task ProhibitPermissionAsync(TUser user, Permission permission)
        {
            await AbpStore.RemovePermissionAsync(user, new PermissionGrantInfo(permission.Name, true));
            if (!await IsGrantedAsync(user.Id, permission)) return;
            await AbpStore.AddPermissionAsync(user, new PermissionGrantInfo(permission.Name, false));
        }

        public virtual Task<TUser> FindByNameOrEmailAsync(string userNameOrEmailAddress) => AbpStore.FindByNameOrEmailAsync(userNameOrEmailAddress);
        public virtual Task<List<TUser>> FindAllAsync(UserLoginInfo login) => AbpStore.FindAllAsync(login);

        public virtual async Task<IdentityResult> CheckDuplicateUsernameOrEmailAddressAsync(long? expectedUserId, string userName, string emailAddress)
        {
            var user = await FindByNameAsync(userName);
            if (user != null && user.Id != expectedUserId) return IdentityResult.Failed($"Name {userName} is already taken.");
            user = await FindByEmailAsync(emailAddress);
            if (user != null && user.Id != expectedUserId) return IdentityResult.Failed($"Email '{emailAddress}' is already taken.");
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> SetRoles(TUser user, string[] roleNames)
        {
            var currentRoles = await AbpStore.GetRolesAsync(user);
            foreach (var roleName in currentRoles.Where(r => !roleNames.Contains(r)))
            {
                var result = await RemoveFromRoleAsync(user.Id, roleName);
                if (!result.Succeeded) return result;
            }
            foreach (var roleName in roleNames.Where(r => !currentRoles.Contains(r)))
            {
                await RoleManager.GetRoleByNameAsync(roleName);
                var result = await AddToRoleAsync(user.Id, roleName);
                if (!result.Succeeded) return result;
            }
            return IdentityResult.Success;
        }

        public virtual async Task<TUser> GetUserByIdAsync(long userId)
            => await FindByIdAsync(userId) ?? throw new AbpException("There is no user with id: " + userId);

        public virtual async Task<IdentityResult> ChangePasswordAsync(TUser user, string newPassword)
        {
            if (PasswordValidator != null)
            {
                var result = await PasswordValidator.ValidateAsync(newPassword);
                if (!result.Succeeded) return result;
            }
            await AbpStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(newPassword));
            return IdentityResult.Success;
        }

        public virtual async Task<bool> IsInOrganizationUnitAsync(long userId, long ouId)
            => await UserOrganizationUnitRepository.CountAsync(uou => uou.UserId == userId && uou.OrganizationUnitId == ouId) > 0;

        public virtual async Task<bool> IsInOrganizationUnitAsync(TUser user, OrganizationUnit ou) => await IsInOrganizationUnitAsync(user.Id, ou.Id);

        public virtual async Task AddToOrganizationUnitAsync(long userId, long ouId)
            => await AddToOrganizationUnitAsync(await GetUserByIdAsync(userId), await OrganizationUnitRepository.GetAsync(ouId));

        public virtual async Task AddToOrganizationUnitAsync(TUser user, OrganizationUnit ou)
        {
            var currentOus = await GetOrganizationUnitsAsync(user);
            if (currentOus.Any(cou => cou.Id == ou.Id)) return;
            await CheckMaxUserOrganizationUnitMembershipCountAsync(user.TenantId, currentOus.Count + 1);
            await UserOrganizationUnitRepository.InsertAsync(new UserOrganizationUnit(user.TenantId, user.Id, ou.Id));
        }

        public virtual async Task RemoveFromOrganizationUnitAsync(long userId, long ouId)
            => await RemoveFromOrganizationUnitAsync(await GetUserByIdAsync(userId), await OrganizationUnitRepository.GetAsync(ouId));

        public virtual async Task RemoveFromOrganizationUnitAsync(TUser user, OrganizationUnit ou)
            => await UserOrganizationUnitRepository.DeleteAsync(uou => uou.UserId == user.Id && uou.OrganizationUnitId == ou.Id);

        public virtual async Task SetOrganizationUnitsAsync(long userId, params long[] organizationUnitIds)
            => await SetOrganizationUnitsAsync(await GetUserByIdAsync(userId), organizationUnitIds);

        public virtual async Task SetOrganizationUnitsAsync(TUser user, params long[] organizationUnitIds)
        {
            organizationUnitIds = organizationUnitIds ?? new long[0];
            await CheckMaxUserOrganizationUnitMembershipCountAsync(user.TenantId, organizationUnitIds.Length);
            var currentOus = await GetOrganizationUnitsAsync(user);
            foreach (var currentOu in currentOus.Where(ou => !organizationUnitIds.Contains(ou.Id)))
                await RemoveFromOrganizationUnitAsync(user, currentOu);
            foreach (var organizationUnitId in organizationUnitIds.Where(id => currentOus.All(ou => ou.Id != id)))
                await AddToOrganizationUnitAsync(user, await OrganizationUnitRepository.GetAsync(organizationUnitId));
        }

        private async Task CheckMaxUserOrganizationUnitMembershipCountAsync(int? tenantId, int requestedCount)
        {
            var maxCount = tenantId.HasValue
                ? await SettingManager.GetSettingValueForTenantAsync<int>(AbpZeroSettingNames.OrganizationUnits.MaxUserMembershipCount, tenantId.Value)
                : await SettingManager.GetSettingValueForApplicationAsync<int>(AbpZeroSettingNames.OrganizationUnits.MaxUserMembershipCount);
            if (requestedCount > maxCount) throw new AbpException($"Can not set more than {maxCount} organization unit for a user!");
        }

        public virtual Task<List<OrganizationUnit>> GetOrganizationUnitsAsync(TUser user)
        {
            var query = from uou in UserOrganizationUnitRepository.GetAll()
                        join ou in OrganizationUnitRepository.GetAll() on uou.OrganizationUnitId equals ou.Id
                        where uou.UserId == user.Id
                        select ou;
            return Task.FromResult(query.ToList());
        }

        public virtual Task<List<TUser>> GetUsersInOrganizationUnit(OrganizationUnit organizationUnit, bool includeChildren = false)
        {
            var query = from uou in UserOrganizationUnitRepository.GetAll()
                        join ou in OrganizationUnitRepository.GetAll() on uou.OrganizationUnitId equals ou.Id
                        join user in AbpStore.Users on uou.UserId equals user.Id
                        where includeChildren ? ou.Code.StartsWith(organizationUnit.Code) : uou.OrganizationUnitId == organizationUnit.Id
                        select user;
            return Task.FromResult(query.ToList());
        }

        /// <summary>Lockout settings for the tenant (or host).</summary>
        public virtual void InitializeLockoutSettings(int? tenantId)
        {
            UserLockoutEnabledByDefault = IsTrue(AbpZeroSettingNames.UserManagement.UserLockOut.IsEnabled, tenantId);
            DefaultAccountLockoutTimeSpan = TimeSpan.FromSeconds(GetSettingValue<int>(AbpZeroSettingNames.UserManagement.UserLockOut.DefaultAccountLockoutSeconds, tenantId));
            MaxFailedAccessAttemptsBeforeLockout = GetSettingValue<int>(AbpZeroSettingNames.UserManagement.UserLockOut.MaxFailedAccessAttemptsBeforeLockout, tenantId);
        }

        private bool IsTrue(string settingName, int? tenantId) => GetSettingValue<bool>(settingName, tenantId);

        private T GetSettingValue<T>(string settingName, int? tenantId) where T : struct
            => tenantId == null ? SettingManager.GetSettingValueForApplication<T>(settingName) : SettingManager.GetSettingValueForTenant<T>(settingName, tenantId.Value);

        private int? GetCurrentTenantId() => UnitOfWorkManager.Current != null ? UnitOfWorkManager.Current.GetTenantId() : AbpSession.TenantId;
    }

    public class AbpLoginResult<TTenant, TUser> where TTenant : AbpTenant<TUser> where TUser : AbpUser<TUser>
    {
        public AbpLoginResultType Result { get; private set; }
        public TTenant Tenant { get; private set; }
        public TUser User { get; private set; }
        public ClaimsIdentity Identity { get; private set; }

        public AbpLoginResult(AbpLoginResultType result, TTenant tenant = null, TUser user = null) { Result = result; Tenant = tenant; User = user; }
        public AbpLoginResult(TTenant tenant, TUser user, ClaimsIdentity identity) : this(AbpLoginResultType.Success, tenant) { User = user; Identity = identity; }
    }

    /// <summary>Checks a login against tenant, user, lockout, password, activity and e-mail confirmation, and records the attempt.</summary>
    public class AbpLogInManager<TTenant, TRole, TUser> : ITransientDependency
        where TTenant : AbpTenant<TUser>
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        public Auditing.IClientInfoProvider ClientInfoProvider { get; set; } = Auditing.NullClientInfoProvider.Instance;
        protected IMultiTenancyConfig MultiTenancyConfig { get; }
        protected IRepository<TTenant> TenantRepository { get; }
        protected IUnitOfWorkManager UnitOfWorkManager { get; }
        protected AbpUserManager<TRole, TUser> UserManager { get; }
        protected ISettingManager SettingManager { get; }
        protected IRepository<UserLoginAttempt, long> UserLoginAttemptRepository { get; }

        public AbpLogInManager(AbpUserManager<TRole, TUser> userManager, IMultiTenancyConfig multiTenancyConfig, IRepository<TTenant> tenantRepository,
            IUnitOfWorkManager unitOfWorkManager, ISettingManager settingManager, IRepository<UserLoginAttempt, long> userLoginAttemptRepository)
        {
            MultiTenancyConfig = multiTenancyConfig;
            TenantRepository = tenantRepository;
            UnitOfWorkManager = unitOfWorkManager;
            SettingManager = settingManager;
            UserLoginAttemptRepository = userLoginAttemptRepository;
            UserManager = userManager;
        }

        [UnitOfWork]
        public virtual async Task<AbpLoginResult<TTenant, TUser>> LoginAsync(UserLoginInfo login, string tenancyName = null)
        {
            var result = await LoginAsyncInternal(login, tenancyName);
            await SaveLoginAttempt(result, tenancyName, login.ProviderKey + "@" + login.LoginProvider);
            return result;
        }

        protected virtual async Task<AbpLoginResult<TTenant, TUser>> LoginAsyncInternal(UserLoginInfo login, string tenancyName)
        {
            TTenant tenant = null;
            // When multi-tenancy is off, the tenant stays null in this stub. ABP instead logs in
            // under the tenant named Default.
            if (MultiTenancyConfig.IsEnabled && !string.IsNullOrWhiteSpace(tenancyName))
            {
                tenant = await TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenancyName);
                if (tenant == null) return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidTenancyName);
                if (!tenant.IsActive) return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.TenantIsNotActive, tenant);
            }

            using (UnitOfWorkManager.Current.SetTenantId(tenant?.Id))
            {
                var user = await UserManager.AbpStore.FindAsync(login);
                if (user == null) return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.UnknownExternalLogin, tenant);
                return await CreateLoginResultAsync(user, tenant);
            }
        }

        [UnitOfWork]
        public virtual async Task<AbpLoginResult<TTenant, TUser>> LoginAsync(string userNameOrEmailAddress, string plainPassword, string tenancyName = null, bool shouldLockout = true)
        {
            var result = await LoginAsyncInternal(userNameOrEmailAddress, plainPassword, tenancyName, shouldLockout);
            await SaveLoginAttempt(result, tenancyName, userNameOrEmailAddress);
            return result;
        }

        protected virtual async Task<AbpLoginResult<TTenant, TUser>> LoginAsyncInternal(string userNameOrEmailAddress, string plainPassword, string tenancyName, bool shouldLockout)
        {
            if (string.IsNullOrEmpty(userNameOrEmailAddress)) throw new ArgumentNullException(nameof(userNameOrEmailAddress));
            if (string.IsNullOrEmpty(plainPassword)) throw new ArgumentNullException(nameof(plainPassword));

            TTenant tenant = null;
            using (UnitOfWorkManager.Current.SetTenantId(null))
            {
                // As in the external-login path, a disabled multi-tenancy config leaves tenant
                // null here, where ABP looks up the Default tenant.
                if (MultiTenancyConfig.IsEnabled && !string.IsNullOrWhiteSpace(tenancyName))
                {
                    tenant = await TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenancyName);
                    if (tenant == null) return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidTenancyName);
                    if (!tenant.IsActive) return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.TenantIsNotActive, tenant);
                }
            }

            var tenantId = tenant?.Id;
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                UserManager.InitializeLockoutSettings(tenantId);
                // ABP first tries the configured external authentication sources, such as the LDAP
                // one, before finding the user. It then skips the password check when one of them
                // accepts. This stub tries none, so the LDAP settings have no effect on login and
                // only the stored password hash is checked.
                var user = await UserManager.AbpStore.FindByNameOrEmailAsync(tenantId, userNameOrEmailAddress);
                if (user == null) return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidUserNameOrEmailAddress, tenant);

                if (await UserManager.IsLockedOutAsync(user.Id)) return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.LockedOut, tenant, user);

                if (!await UserManager.CheckPasswordAsync(user, plainPassword))
                {
                    if (shouldLockout && await TryLockOutAsync(tenantId, user.Id))
                        return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.LockedOut, tenant, user);
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidPassword, tenant, user);
                }

                await UserManager.ResetAccessFailedCountAsync(user.Id);
                return await CreateLoginResultAsync(user, tenant);
            }
        }

        protected virtual async Task<AbpLoginResult<TTenant, TUser>> CreateLoginResultAsync(TUser user, TTenant tenant = null)
        {
            if (!user.IsActive) return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.UserIsNotActive);
            if (await IsEmailConfirmationRequiredForLoginAsync(user.TenantId) && !user.IsEmailConfirmed)
                return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.UserEmailIsNotConfirmed);

            user.LastLoginTime = Clock.Now;
            await UserManager.AbpStore.UpdateAsync(user);
            await UnitOfWorkManager.Current.SaveChangesAsync();
            return new AbpLoginResult<TTenant, TUser>(tenant, user, await UserManager.CreateIdentityAsync(user, DefaultAuthenticationTypes.ApplicationCookie));
        }

        /// <summary>The attempt is saved in its own unit of work, so it stays even when the caller's work rolls back.</summary>
        protected virtual async Task SaveLoginAttempt(AbpLoginResult<TTenant, TUser> loginResult, string tenancyName, string userNameOrEmailAddress)
        {
            using (var uow = UnitOfWorkManager.Begin(TransactionScopeOption.Suppress))
            {
                var tenantId = loginResult.Tenant?.Id;
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    var loginAttempt = new UserLoginAttempt
                    {
                        TenantId = tenantId,
                        TenancyName = tenancyName,
                        UserId = loginResult.User?.Id,
                        UserNameOrEmailAddress = userNameOrEmailAddress,
                        Result = loginResult.Result,
                        BrowserInfo = ClientInfoProvider.BrowserInfo,
                        ClientIpAddress = ClientInfoProvider.ClientIpAddress,
                        ClientName = ClientInfoProvider.ComputerName,
                    };
                    await UserLoginAttemptRepository.InsertAsync(loginAttempt);
                    await UnitOfWorkManager.Current.SaveChangesAsync();
                    await uow.CompleteAsync();
                }
            }
        }

        protected virtual async Task<bool> TryLockOutAsync(int? tenantId, long userId)
        {
            using (var uow = UnitOfWorkManager.Begin(TransactionScopeOption.Suppress))
            {
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    (await UserManager.AccessFailedAsync(userId)).CheckErrors();
                    var isLockOut = await UserManager.IsLockedOutAsync(userId);
                    await uow.CompleteAsync();
                    return isLockOut;
                }
            }
        }

        protected virtual async Task<bool> IsEmailConfirmationRequiredForLoginAsync(int? tenantId)
            => tenantId.HasValue
                ? await SettingManager.GetSettingValueForTenantAsync<bool>(AbpZeroSettingNames.UserManagement.IsEmailConfirmationRequiredForLogin, tenantId.Value)
                : await SettingManager.GetSettingValueForApplicationAsync<bool>(AbpZeroSettingNames.UserManagement.IsEmailConfirmationRequiredForLogin);
    }
}

namespace Abp.Authorization
{
    /// <summary>Whether the session's (or a given) user has a permission, through the user manager.</summary>
    public abstract class PermissionChecker<TRole, TUser> : IPermissionChecker, ITransientDependency
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        private readonly AbpUserManager<TRole, TUser> _userManager;
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;
        public IUnitOfWorkManager UnitOfWorkManager { get; set; }

        protected PermissionChecker(AbpUserManager<TRole, TUser> userManager) { _userManager = userManager; }

        public virtual async Task<bool> IsGrantedAsync(string permissionName)
            => AbpSession.UserId.HasValue && await _userManager.IsGrantedAsync(AbpSession.UserId.Value, permissionName);

        public virtual async Task<bool> IsGrantedAsync(long userId, string permissionName) => await _userManager.IsGrantedAsync(userId, permissionName);

        [UnitOfWork]
        public virtual async Task<bool> IsGrantedAsync(UserIdentifier user, string permissionName)
        {
            using (UnitOfWorkManager.Current.SetTenantId(user.TenantId))
                return await _userManager.IsGrantedAsync(user.UserId, permissionName);
        }
    }
}

namespace Abp.MultiTenancy
{
    public class AbpTenantManager<TTenant, TUser> : IDomainService
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUser<TUser>
    {
        /// <summary>
        /// Never read in this stub. ABP uses it to localize the tenant manager's failure messages,
        /// which are fixed English text below.
        /// </summary>
        public ILocalizationManager LocalizationManager { get; set; } = NullLocalizationManager.Instance;
        protected IRepository<TTenant> TenantRepository { get; }
        public virtual IQueryable<TTenant> Tenants => TenantRepository.GetAll();

        public AbpTenantManager(IRepository<TTenant> tenantRepository) { TenantRepository = tenantRepository; }

        public virtual async Task<IdentityResult> CreateAsync(TTenant tenant)
        {
            if (await TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenant.TenancyName) != null)
                return IdentityResult.Failed($"Tenancy name {tenant.TenancyName} is already taken.");
            var validationResult = await ValidateTenantAsync(tenant);
            if (!validationResult.Succeeded) return validationResult;
            await TenantRepository.InsertAsync(tenant);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TTenant tenant)
        {
            if (await TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenant.TenancyName && t.Id != tenant.Id) != null)
                return IdentityResult.Failed($"Tenancy name {tenant.TenancyName} is already taken.");
            await TenantRepository.UpdateAsync(tenant);
            return IdentityResult.Success;
        }

        public virtual Task<TTenant> FindByIdAsync(int id) => TenantRepository.FirstOrDefaultAsync(id);

        public virtual async Task<TTenant> GetByIdAsync(int id)
            => await FindByIdAsync(id) ?? throw new AbpException("There is no tenant with id: " + id);

        public virtual Task<TTenant> FindByTenancyNameAsync(string tenancyName) => TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenancyName);

        public virtual async Task<IdentityResult> DeleteAsync(TTenant tenant)
        {
            await TenantRepository.DeleteAsync(tenant);
            return IdentityResult.Success;
        }

        protected virtual async Task<IdentityResult> ValidateTenantAsync(TTenant tenant) => await ValidateTenancyNameAsync(tenant.TenancyName);

        protected virtual Task<IdentityResult> ValidateTenancyNameAsync(string tenancyName)
            => Task.FromResult(System.Text.RegularExpressions.Regex.IsMatch(tenancyName ?? "", AbpTenantBase.TenancyNameRegex)
                ? IdentityResult.Success
                : IdentityResult.Failed("Tenancy name is not valid."));
    }
}
