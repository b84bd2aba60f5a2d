// Stand-in for ASP.NET Boilerplate module zero (Abp.Zero): the Identity stores over the
// repositories (users with their logins, roles, permissions, lockout; roles with their
// permissions), the setting store, the per-tenant connection string resolver and the zero module.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Modules;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Microsoft.AspNet.Identity;

namespace Abp.Authorization
{
    public class PermissionGrantInfo
    {
        public string Name { get; private set; }
        public bool IsGranted { get; private set; }
        public PermissionGrantInfo(string name, bool isGranted) { Name = name; IsGranted = isGranted; }
    }
}

namespace Abp.Authorization.Users
{
    public interface IUserPermissionStore<in TUser> where TUser : AbpUserBase
    {
        Task AddPermissionAsync(TUser user, PermissionGrantInfo permissionGrant);
        Task RemovePermissionAsync(TUser user, PermissionGrantInfo permissionGrant);
        Task<IList<PermissionGrantInfo>> GetPermissionsAsync(long userId);
        Task<bool> HasPermissionAsync(long userId, PermissionGrantInfo permissionGrant);
        Task RemoveAllPermissionSettingsAsync(TUser user);
    }

    public class AbpUserStore<TRole, TUser> :
        IUserPasswordStore<TUser, long>, IUserEmailStore<TUser, long>, IUserLoginStore<TUser, long>, IUserRoleStore<TUser, long>,
        IQueryableUserStore<TUser, long>, IUserPermissionStore<TUser>, IUserLockoutStore<TUser, long>, IUserSecurityStampStore<TUser, long>,
        ITransientDependency
        where TRole : AbpRole<TUser>
        where TUser : AbpUser<TUser>
    {
        private readonly IRepository<TUser, long> _userRepository;
        private readonly IRepository<UserLogin, long> _userLoginRepository;
        private readonly IRepository<UserRole, long> _userRoleRepository;
        private readonly IRepository<TRole> _roleRepository;
        private readonly IRepository<UserPermissionSetting, long> _userPermissionSettingRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        public AbpUserStore(IRepository<TUser, long> userRepository, IRepository<UserLogin, long> userLoginRepository, IRepository<UserRole, long> userRoleRepository,
            IRepository<TRole> roleRepository, IRepository<UserPermissionSetting, long> userPermissionSettingRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _userRepository = userRepository;
            _userLoginRepository = userLoginRepository;
            _userRoleRepository = userRoleRepository;
            _roleRepository = roleRepository;
            _userPermissionSettingRepository = userPermissionSettingRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public virtual IQueryable<TUser> Users => _userRepository.GetAll();

        public virtual async Task CreateAsync(TUser user)
        {
            await _userRepository.InsertAsync(user);
            await _unitOfWorkManager.Current.SaveChangesAsync();
        }

        public virtual async Task UpdateAsync(TUser user)
        {
            await _userRepository.UpdateAsync(user);
            await _unitOfWorkManager.Current.SaveChangesAsync();
        }

        public virtual async Task DeleteAsync(TUser user)
        {
            await _userRepository.DeleteAsync(user.Id);
            await _unitOfWorkManager.Current.SaveChangesAsync();
        }

        public virtual Task<TUser> FindByIdAsync(long userId) => _userRepository.FirstOrDefaultAsync(userId);
        public virtual Task<TUser> FindByNameAsync(string userName) => _userRepository.FirstOrDefaultAsync(user => user.UserName == userName);
        public virtual Task<TUser> FindByEmailAsync(string email) => _userRepository.FirstOrDefaultAsync(user => user.EmailAddress == email);

        public virtual Task<TUser> FindByNameOrEmailAsync(string userNameOrEmailAddress)
            => _userRepository.FirstOrDefaultAsync(user => user.UserName == userNameOrEmailAddress || user.EmailAddress == userNameOrEmailAddress);

        public virtual Task<TUser> FindByNameOrEmailAsync(int? tenantId, string userNameOrEmailAddress)
        {
            using (_unitOfWorkManager.Current.SetTenantId(tenantId)) return FindByNameOrEmailAsync(userNameOrEmailAddress);
        }

        public virtual Task SetPasswordHashAsync(TUser user, string passwordHash) { user.Password = passwordHash; return Task.FromResult(0); }
        public virtual Task<string> GetPasswordHashAsync(TUser user) => Task.FromResult(user.Password);
        public virtual Task<bool> HasPasswordAsync(TUser user) => Task.FromResult(!string.IsNullOrEmpty(user.Password));

        public virtual Task SetEmailAsync(TUser user, string email) { user.EmailAddress = email; return Task.FromResult(0); }
        public virtual Task<string> GetEmailAsync(TUser user) => Task.FromResult(user.EmailAddress);
        public virtual Task<bool> GetEmailConfirmedAsync(TUser user) => Task.FromResult(user.IsEmailConfirmed);
        public virtual Task SetEmailConfirmedAsync(TUser user, bool confirmed) { user.IsEmailConfirmed = confirmed; return Task.FromResult(0); }

        public virtual Task AddLoginAsync(TUser user, UserLoginInfo login)
            => _userLoginRepository.InsertAsync(new UserLogin(user.TenantId, user.Id, login.LoginProvider, login.ProviderKey));

        public virtual Task RemoveLoginAsync(TUser user, UserLoginInfo login)
            => _userLoginRepository.DeleteAsync(ul => ul.UserId == user.Id && ul.LoginProvider == login.LoginProvider && ul.ProviderKey == login.ProviderKey);

        public virtual async Task<IList<UserLoginInfo>> GetLoginsAsync(TUser user)
            => (await _userLoginRepository.GetAllListAsync(ul => ul.UserId == user.Id)).Select(ul => new UserLoginInfo(ul.LoginProvider, ul.ProviderKey)).ToList();

        public virtual async Task<TUser> FindAsync(UserLoginInfo login)
        {
            var userLogin = await _userLoginRepository.FirstOrDefaultAsync(ul => ul.LoginProvider == login.LoginProvider && ul.ProviderKey == login.ProviderKey);
            return userLogin == null ? null : await _userRepository.FirstOrDefaultAsync(u => u.Id == userLogin.UserId);
        }

        public virtual Task<List<TUser>> FindAllAsync(UserLoginInfo login)
        {
            var query = from userLogin in _userLoginRepository.GetAll()
                        join user in _userRepository.GetAll() on userLogin.UserId equals user.Id
                        where userLogin.LoginProvider == login.LoginProvider && userLogin.ProviderKey == login.ProviderKey
                        select user;
            return Task.FromResult(query.ToList());
        }

        public virtual async Task AddToRoleAsync(TUser user, string roleName)
        {
            var role = await _roleRepository.SingleAsync(r => r.Name == roleName);
            await _userRoleRepository.InsertAsync(new UserRole(user.TenantId, user.Id, role.Id));
        }

        public virtual async Task RemoveFromRoleAsync(TUser user, string roleName)
        {
            var role = await _roleRepository.SingleAsync(r => r.Name == roleName);
            var userRole = await _userRoleRepository.FirstOrDefaultAsync(ur => ur.UserId == user.Id && ur.RoleId == role.Id);
            if (userRole != null) await _userRoleRepository.DeleteAsync(userRole);
        }

        [UnitOfWork]
        public virtual Task<IList<string>> GetRolesAsync(TUser user)
        {
            var query = from userRole in _userRoleRepository.GetAll()
                        join role in _roleRepository.GetAll() on userRole.RoleId equals role.Id
                        where userRole.UserId == user.Id
                        select role.Name;
            return Task.FromResult<IList<string>>(query.ToList());
        }

        public virtual async Task<bool> IsInRoleAsync(TUser user, string roleName)
        {
            var role = await _roleRepository.FirstOrDefaultAsync(r => r.Name == roleName);
            return role != null && await _userRoleRepository.FirstOrDefaultAsync(ur => ur.UserId == user.Id && ur.RoleId == role.Id) != null;
        }

        public virtual async Task AddPermissionAsync(TUser user, PermissionGrantInfo permissionGrant)
        {
            if (await HasPermissionAsync(user.Id, permissionGrant)) return;
            await _userPermissionSettingRepository.InsertAsync(new UserPermissionSetting { TenantId = user.TenantId, UserId = user.Id, Name = permissionGrant.Name, IsGranted = permissionGrant.IsGranted });
        }

        public virtual Task RemovePermissionAsync(TUser user, PermissionGrantInfo permissionGrant)
            => _userPermissionSettingRepository.DeleteAsync(p => p.UserId == user.Id && p.Name == permissionGrant.Name && p.IsGranted == permissionGrant.IsGranted);

        public virtual async Task<IList<PermissionGrantInfo>> GetPermissionsAsync(long userId)
            => (await _userPermissionSettingRepository.GetAllListAsync(p => p.UserId == userId)).Select(p => new PermissionGrantInfo(p.Name, p.IsGranted)).ToList();

        public virtual async Task<bool> HasPermissionAsync(long userId, PermissionGrantInfo permissionGrant)
            => await _userPermissionSettingRepository.FirstOrDefaultAsync(p => p.UserId == userId && p.Name == permissionGrant.Name && p.IsGranted == permissionGrant.IsGranted) != null;

        public virtual Task RemoveAllPermissionSettingsAsync(TUser user) => _userPermissionSettingRepository.DeleteAsync(s => s.UserId == user.Id);

        public virtual Task<DateTimeOffset> GetLockoutEndDateAsync(TUser user)
            => Task.FromResult(user.LockoutEndDateUtc.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(user.LockoutEndDateUtc.Value, DateTimeKind.Utc)) : new DateTimeOffset());

        public virtual Task SetLockoutEndDateAsync(TUser user, DateTimeOffset lockoutEnd)
        {
            user.LockoutEndDateUtc = lockoutEnd == DateTimeOffset.MinValue ? new DateTime?() : lockoutEnd.UtcDateTime;
            return Task.FromResult(0);
        }

        public virtual Task<int> IncrementAccessFailedCountAsync(TUser user) => Task.FromResult(++user.AccessFailedCount);
        public virtual Task ResetAccessFailedCountAsync(TUser user) { user.AccessFailedCount = 0; return Task.FromResult(0); }
        public virtual Task<int> GetAccessFailedCountAsync(TUser user) => Task.FromResult(user.AccessFailedCount);
        public virtual Task<bool> GetLockoutEnabledAsync(TUser user) => Task.FromResult(user.IsLockoutEnabled);
        public virtual Task SetLockoutEnabledAsync(TUser user, bool enabled) { user.IsLockoutEnabled = enabled; return Task.FromResult(0); }

        public virtual Task SetSecurityStampAsync(TUser user, string stamp) { user.SecurityStamp = stamp; return Task.FromResult(0); }
        public virtual Task<string> GetSecurityStampAsync(TUser user) => Task.FromResult(user.SecurityStamp);

        public virtual async Task<string> GetUserNameFromDatabaseAsync(long userId) => (await _userRepository.GetAsync(userId)).UserName;

        public virtual void Dispose() { }
    }
}

namespace Abp.Authorization.Roles
{
    public interface IRolePermissionStore<in TRole> where TRole : AbpRoleBase
    {
        Task AddPermissionAsync(TRole role, PermissionGrantInfo permissionGrant);
        Task RemovePermissionAsync(TRole role, PermissionGrantInfo permissionGrant);
        Task<IList<PermissionGrantInfo>> GetPermissionsAsync(TRole role);
        Task<IList<PermissionGrantInfo>> GetPermissionsAsync(int roleId);
        Task<bool> HasPermissionAsync(int roleId, PermissionGrantInfo permissionGrant);
        Task RemoveAllPermissionSettingsAsync(TRole role);
    }

    public class AbpRoleStore<TRole, TUser> : IQueryableRoleStore<TRole, int>, IRolePermissionStore<TRole>, ITransientDependency
        where TRole : AbpRole<TUser>
        where TUser : AbpUser<TUser>
    {
        private readonly IRepository<TRole> _roleRepository;
        private readonly IRepository<UserRole, long> _userRoleRepository;
        private readonly IRepository<RolePermissionSetting, long> _rolePermissionSettingRepository;

        public AbpRoleStore(IRepository<TRole> roleRepository, IRepository<UserRole, long> userRoleRepository, IRepository<RolePermissionSetting, long> rolePermissionSettingRepository)
        {
            _roleRepository = roleRepository;
            _userRoleRepository = userRoleRepository;
            _rolePermissionSettingRepository = rolePermissionSettingRepository;
        }

        public virtual IQueryable<TRole> Roles => _roleRepository.GetAll();

        public virtual async Task CreateAsync(TRole role) => await _roleRepository.InsertAndGetIdAsync(role);
        public virtual Task UpdateAsync(TRole role) => _roleRepository.UpdateAsync(role);

        public virtual async Task DeleteAsync(TRole role)
        {
            await _userRoleRepository.DeleteAsync(ur => ur.RoleId == role.Id);
            await _roleRepository.DeleteAsync(role);
        }

        public virtual Task<TRole> FindByIdAsync(int roleId) => _roleRepository.FirstOrDefaultAsync(roleId);
        public virtual Task<TRole> FindByNameAsync(string roleName) => _roleRepository.FirstOrDefaultAsync(role => role.Name == roleName);
        public virtual Task<TRole> FindByDisplayNameAsync(string displayName) => _roleRepository.FirstOrDefaultAsync(role => role.DisplayName == displayName);

        public virtual async Task AddPermissionAsync(TRole role, PermissionGrantInfo permissionGrant)
        {
            if (await HasPermissionAsync(role.Id, permissionGrant)) return;
            await _rolePermissionSettingRepository.InsertAsync(new RolePermissionSetting { TenantId = role.TenantId, RoleId = role.Id, Name = permissionGrant.Name, IsGranted = permissionGrant.IsGranted });
        }

        public virtual Task RemovePermissionAsync(TRole role, PermissionGrantInfo permissionGrant)
            => _rolePermissionSettingRepository.DeleteAsync(p => p.RoleId == role.Id && p.Name == permissionGrant.Name && p.IsGranted == permissionGrant.IsGranted);

        public virtual Task<IList<PermissionGrantInfo>> GetPermissionsAsync(TRole role) => GetPermissionsAsync(role.Id);

        public virtual async Task<IList<PermissionGrantInfo>> GetPermissionsAsync(int roleId)
            => (await _rolePermissionSettingRepository.GetAllListAsync(p => p.RoleId == roleId)).Select(p => new PermissionGrantInfo(p.Name, p.IsGranted)).ToList();

        public virtual async Task<bool> HasPermissionAsync(int roleId, PermissionGrantInfo permissionGrant)
            => await _rolePermissionSettingRepository.FirstOrDefaultAsync(p => p.RoleId == roleId && p.Name == permissionGrant.Name && p.IsGranted == permissionGrant.IsGranted) != null;

        public virtual Task RemoveAllPermissionSettingsAsync(TRole role) => _rolePermissionSettingRepository.DeleteAsync(s => s.RoleId == role.Id);

        public virtual void Dispose() { }
    }
}

namespace Abp.Configuration
{
    /// <summary>Settings kept in the Settings table, one row per tenant/user/name.</summary>
    public class SettingStore : ISettingStore, ITransientDependency
    {
        private readonly IRepository<Setting, long> _settingRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public SettingStore(IRepository<Setting, long> settingRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _settingRepository = settingRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        [UnitOfWork]
        public virtual async Task<List<SettingInfo>> GetAllListAsync(int? tenantId, long? userId)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                return (await _settingRepository.GetAllListAsync(s => s.UserId == userId && s.TenantId == tenantId)).Select(s => s.ToSettingInfo()).ToList();
        }

        [UnitOfWork]
        public virtual async Task<SettingInfo> GetSettingOrNullAsync(int? tenantId, long? userId, string name)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                return (await _settingRepository.FirstOrDefaultAsync(s => s.UserId == userId && s.Name == name && s.TenantId == tenantId)).ToSettingInfo();
        }

        [UnitOfWork]
        public virtual async Task DeleteAsync(SettingInfo settingInfo)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                await _settingRepository.DeleteAsync(s => s.UserId == settingInfo.UserId && s.Name == settingInfo.Name && s.TenantId == settingInfo.TenantId);
                await _unitOfWorkManager.Current.SaveChangesAsync();
            }
        }

        [UnitOfWork]
        public virtual async Task CreateAsync(SettingInfo settingInfo)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                await _settingRepository.InsertAsync(new Setting(settingInfo.TenantId, settingInfo.UserId, settingInfo.Name, settingInfo.Value));
                await _unitOfWorkManager.Current.SaveChangesAsync();
            }
        }

        [UnitOfWork]
        public virtual async Task UpdateAsync(SettingInfo settingInfo)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                var setting = await _settingRepository.FirstOrDefaultAsync(s => s.TenantId == settingInfo.TenantId && s.UserId == settingInfo.UserId && s.Name == settingInfo.Name);
                if (setting != null)
                {
                    setting.Value = settingInfo.Value;
                    await _settingRepository.UpdateAsync(setting);
                }
                await _unitOfWorkManager.Current.SaveChangesAsync();
            }
        }
    }
}

namespace Abp.MultiTenancy
{
    public class DbPerTenantConnectionStringResolveArgs : ConnectionStringResolveArgs
    {
        public int? TenantId { get; set; }
        public DbPerTenantConnectionStringResolveArgs(int? tenantId, MultiTenancySides? multiTenancySide = null) : base(multiTenancySide) { TenantId = tenantId; }
        public DbPerTenantConnectionStringResolveArgs(int? tenantId, ConnectionStringResolveArgs baseArgs) : base(baseArgs.MultiTenancySide)
        {
            TenantId = tenantId;
            foreach (var kvPair in baseArgs) Add(kvPair.Key, kvPair.Value);
        }
    }

    public interface IDbPerTenantConnectionStringResolver : IConnectionStringResolver
    {
        string GetNameOrConnectionString(DbPerTenantConnectionStringResolveArgs args);
    }

    /// <summary>All tenants share the application's database here: every tenant gets the default connection.</summary>
    public class DbPerTenantConnectionStringResolver : DefaultConnectionStringResolver, IDbPerTenantConnectionStringResolver
    {
        public DbPerTenantConnectionStringResolver(Configuration.Startup.IAbpStartupConfiguration configuration) : base(configuration) { }
        /// <summary>
        /// Every tenant gets the default connection here. Abp.Zero's resolver instead looks the
        /// tenant up and returns its own connection string when one is stored for it.
        /// </summary>
        public virtual string GetNameOrConnectionString(DbPerTenantConnectionStringResolveArgs args) => base.GetNameOrConnectionString(args);
    }
}

namespace Abp.Zero
{
    [DependsOn(typeof(AbpKernelModule))]
    public class AbpZeroCoreModule : AbpModule
    {
        /// <summary>
        /// Only the setting provider is added here. Abp.Zero's module also registers its own zero
        /// configuration and localization source in this step.
        /// </summary>
        public override void PreInitialize()
        {
            Configuration.Settings.Providers.Add(typeof(Abp.Zero.Configuration.AbpZeroSettingProvider));
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpZeroCoreModule).Assembly);
        }
    }
}

namespace Abp.Zero.Configuration
{
    public static class AbpZeroSettingNames
    {
        public static class UserManagement
        {
            public const string IsEmailConfirmationRequiredForLogin = "Abp.Zero.UserManagement.IsEmailConfirmationRequiredForLogin";

            public static class UserLockOut
            {
                public const string IsEnabled = "Abp.Zero.UserManagement.UserLockOut.IsEnabled";
                public const string MaxFailedAccessAttemptsBeforeLockout = "Abp.Zero.UserManagement.UserLockOut.MaxFailedAccessAttemptsBeforeLockout";
                public const string DefaultAccountLockoutSeconds = "Abp.Zero.UserManagement.UserLockOut.DefaultAccountLockoutSeconds";
            }
        }

        public static class OrganizationUnits
        {
            public const string MaxUserMembershipCount = "Abp.Zero.OrganizationUnits.MaxUserMembershipCount";
        }
    }

    public class AbpZeroSettingProvider : SettingProvider
    {
        /// <summary>
        /// This stub defines only the email confirmation, organization unit and lockout settings.
        /// Abp.Zero's provider also defines the two-factor login settings, so reading those names
        /// finds no definition here.
        /// </summary>
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context) => new[]
        {
            new SettingDefinition(AbpZeroSettingNames.UserManagement.IsEmailConfirmationRequiredForLogin, "false", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(AbpZeroSettingNames.OrganizationUnits.MaxUserMembershipCount, int.MaxValue.ToString(), scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(AbpZeroSettingNames.UserManagement.UserLockOut.IsEnabled, "true", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(AbpZeroSettingNames.UserManagement.UserLockOut.MaxFailedAccessAttemptsBeforeLockout, "5", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(AbpZeroSettingNames.UserManagement.UserLockOut.DefaultAccountLockoutSeconds, "300", scopes: SettingScopes.Application | SettingScopes.Tenant)
        };
    }
}
