// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Authorization, permission definitions, the
// permission manager that collects them from the configured providers, and the permission checker.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Localization;
using Abp.MultiTenancy;

namespace Abp.Authorization
{
    public class Permission
    {
        public Permission Parent { get; private set; }
        public string Name { get; }
        public ILocalizableString DisplayName { get; set; }
        public ILocalizableString Description { get; set; }
        public MultiTenancySides MultiTenancySides { get; set; }
        public bool IsGrantedByDefault { get; set; }
        public IReadOnlyList<Permission> Children => _children.AsReadOnly();
        private readonly List<Permission> _children = new List<Permission>();

        public Permission(string name, ILocalizableString displayName = null, bool isGrantedByDefault = false, ILocalizableString description = null,
            MultiTenancySides multiTenancySides = MultiTenancySides.Host | MultiTenancySides.Tenant)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            DisplayName = displayName;
            IsGrantedByDefault = isGrantedByDefault;
            Description = description;
            MultiTenancySides = multiTenancySides;
        }

        public Permission CreateChildPermission(string name, ILocalizableString displayName = null, bool isGrantedByDefault = false, ILocalizableString description = null,
            MultiTenancySides multiTenancySides = MultiTenancySides.Host | MultiTenancySides.Tenant)
        {
            var permission = new Permission(name, displayName, isGrantedByDefault, description, multiTenancySides) { Parent = this };
            _children.Add(permission);
            return permission;
        }

        public override string ToString() => $"[Permission: {Name}]";
    }

    public interface IPermissionDefinitionContext
    {
        Permission CreatePermission(string name, ILocalizableString displayName = null, bool isGrantedByDefault = false, ILocalizableString description = null,
            MultiTenancySides multiTenancySides = MultiTenancySides.Host | MultiTenancySides.Tenant);
        Permission GetPermissionOrNull(string name);
    }

    public abstract class AuthorizationProvider : ITransientDependency
    {
        public abstract void SetPermissions(IPermissionDefinitionContext context);
    }

    /// <summary>The permissions the given providers define, without the startup configuration.</summary>
    public static class PermissionFinder
    {
        /// <summary>
        /// Unlike ABP's PermissionFinder, which adds each child permission to the list before
        /// returning, this stub returns only the permissions created directly on the context, so
        /// children made with CreateChildPermission are not in the result.
        /// </summary>
        public static IReadOnlyList<Permission> GetAllPermissions(params AuthorizationProvider[] authorizationProviders)
        {
            var context = new FinderContext();
            foreach (var provider in authorizationProviders) provider.SetPermissions(context);
            return context.Permissions.Values.ToList();
        }

        private class FinderContext : IPermissionDefinitionContext
        {
            public readonly Dictionary<string, Permission> Permissions = new Dictionary<string, Permission>();

            public Permission CreatePermission(string name, ILocalizableString displayName = null, bool isGrantedByDefault = false, ILocalizableString description = null,
                MultiTenancySides multiTenancySides = MultiTenancySides.Host | MultiTenancySides.Tenant)
            {
                if (Permissions.ContainsKey(name)) throw new AbpException("There is already a permission with name: " + name);
                return Permissions[name] = new Permission(name, displayName, isGrantedByDefault, description, multiTenancySides);
            }

            public Permission GetPermissionOrNull(string name) => Permissions.TryGetValue(name, out var permission) ? permission : null;
        }
    }

    public interface IPermissionManager
    {
        Permission GetPermission(string name);
        Permission GetPermissionOrNull(string name);
        IReadOnlyList<Permission> GetAllPermissions(bool tenancyFilter = true);
        IReadOnlyList<Permission> GetAllPermissions(MultiTenancySides multiTenancySides);
    }

    /// <summary>Collects the permissions of every AuthorizationProvider type in Configuration.Authorization.Providers.</summary>
    public class PermissionManager : IPermissionManager, ISingletonDependency, IPermissionDefinitionContext
    {
        private readonly IIocManager _iocManager;
        private readonly Configuration.Startup.IAuthorizationConfiguration _authorizationConfiguration;
        private readonly Dictionary<string, Permission> _permissions = new Dictionary<string, Permission>();
        public Runtime.Session.IAbpSession AbpSession { get; set; } = Runtime.Session.NullAbpSession.Instance;

        public PermissionManager(IIocManager iocManager, Configuration.Startup.IAbpStartupConfiguration configuration)
        {
            _iocManager = iocManager;
            _authorizationConfiguration = configuration.Authorization;
        }

        public void Initialize()
        {
            foreach (var providerType in _authorizationConfiguration.Providers)
            {
                if (!_iocManager.IsRegistered(providerType)) _iocManager.Register(providerType, DependencyLifeStyle.Transient);
                var provider = (AuthorizationProvider)_iocManager.Resolve(providerType);
                try { provider.SetPermissions(this); }
                finally { _iocManager.Release(provider); }
            }
            // A child whose name is already a key silently replaces the earlier entry here,
            // whereas ABP throws an initialization exception when it finds a duplicate permission
            // name while adding children.
            foreach (var permission in _permissions.Values.ToList()) AddChildren(permission);
        }

        private void AddChildren(Permission permission)
        {
            foreach (var child in permission.Children)
            {
                _permissions[child.Name] = child;
                AddChildren(child);
            }
        }

        public Permission CreatePermission(string name, ILocalizableString displayName = null, bool isGrantedByDefault = false, ILocalizableString description = null,
            MultiTenancySides multiTenancySides = MultiTenancySides.Host | MultiTenancySides.Tenant)
        {
            if (_permissions.ContainsKey(name)) throw new AbpException("There is already a permission with name: " + name);
            var permission = new Permission(name, displayName, isGrantedByDefault, description, multiTenancySides);
            _permissions[permission.Name] = permission;
            return permission;
        }

        /// <summary>
        /// When the name is not yet a key, for example during provider setup before Initialize has
        /// added the children, this stub also walks each permission tree; ABP's lookup reads only
        /// the dictionary.
        /// </summary>
        public Permission GetPermissionOrNull(string name)
        {
            if (_permissions.TryGetValue(name, out var permission)) return permission;
            foreach (var root in _permissions.Values.ToList())
            {
                var found = Find(root, name);
                if (found != null) return found;
            }
            return null;
        }

        private static Permission Find(Permission permission, string name)
        {
            if (permission.Name == name) return permission;
            return permission.Children.Select(c => Find(c, name)).FirstOrDefault(p => p != null);
        }

        public Permission GetPermission(string name) => GetPermissionOrNull(name) ?? throw new AbpException("There is no permission with name: " + name);

        /// <summary>
        /// This stub filters on the tenancy side alone, so a Host-only permission is left out when
        /// AbpSession.MultiTenancySide is Tenant; ABP also drops permissions whose feature
        /// dependency the tenant does not satisfy.
        /// </summary>
        public IReadOnlyList<Permission> GetAllPermissions(bool tenancyFilter = true)
            => _permissions.Values.Where(p => !tenancyFilter || p.MultiTenancySides.HasFlag(AbpSession.MultiTenancySide)).ToList().AsReadOnly();

        public IReadOnlyList<Permission> GetAllPermissions(MultiTenancySides multiTenancySides)
            => _permissions.Values.Where(p => p.MultiTenancySides.HasFlag(multiTenancySides)).ToList().AsReadOnly();
    }

    public interface IPermissionChecker
    {
        Task<bool> IsGrantedAsync(string permissionName);
        Task<bool> IsGrantedAsync(UserIdentifier user, string permissionName);
    }

    /// <summary>Grants everything; used only while no real checker (Abp.Zero's) is registered.</summary>
    public sealed class NullPermissionChecker : IPermissionChecker
    {
        public static NullPermissionChecker Instance { get; } = new NullPermissionChecker();
        public Task<bool> IsGrantedAsync(string permissionName) => Task.FromResult(true);
        public Task<bool> IsGrantedAsync(UserIdentifier user, string permissionName) => Task.FromResult(true);
    }

    public static class PermissionCheckerExtensions
    {
        public static bool IsGranted(this IPermissionChecker permissionChecker, string permissionName)
            => Threading.AsyncHelper.RunSync(() => permissionChecker.IsGrantedAsync(permissionName));

        public static bool IsGranted(this IPermissionChecker permissionChecker, UserIdentifier user, string permissionName)
            => Threading.AsyncHelper.RunSync(() => permissionChecker.IsGrantedAsync(user, permissionName));

        public static async Task<bool> IsGrantedAsync(this IPermissionChecker permissionChecker, bool requiresAll, params string[] permissionNames)
        {
            if (permissionNames == null || permissionNames.Length == 0) return true;
            foreach (var permissionName in permissionNames)
            {
                var granted = await permissionChecker.IsGrantedAsync(permissionName);
                if (requiresAll && !granted) return false;
                if (!requiresAll && granted) return true;
            }
            return requiresAll;
        }

        public static Task AuthorizeAsync(this IPermissionChecker permissionChecker, params string[] permissionNames)
            => AuthorizeAsync(permissionChecker, false, permissionNames);

        /// <summary>
        /// The exception text here is fixed English with the raw permission names, while ABP
        /// localizes the message and shows each permission's display name.
        /// </summary>
        public static async Task AuthorizeAsync(this IPermissionChecker permissionChecker, bool requireAll, params string[] permissionNames)
        {
            if (await IsGrantedAsync(permissionChecker, requireAll, permissionNames)) return;
            throw new AbpAuthorizationException(requireAll
                ? "Required permissions are not granted. All of these permissions must be granted: " + string.Join(", ", permissionNames)
                : "Required permissions are not granted. At least one of these permissions must be granted: " + string.Join(", ", permissionNames));
        }

        public static void Authorize(this IPermissionChecker permissionChecker, params string[] permissionNames)
            => Threading.AsyncHelper.RunSync(() => AuthorizeAsync(permissionChecker, permissionNames));
    }

    public interface IAbpAuthorizeAttribute
    {
        string[] Permissions { get; }
        bool RequireAllPermissions { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class AbpAuthorizeAttribute : Attribute, IAbpAuthorizeAttribute
    {
        public string[] Permissions { get; }
        public bool RequireAllPermissions { get; set; }
        public AbpAuthorizeAttribute(params string[] permissions) { Permissions = permissions; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AbpAllowAnonymousAttribute : Attribute { }
}

namespace Abp.Authorization
{
    public interface IAuthorizationHelper
    {
        Task AuthorizeAsync(IEnumerable<IAbpAuthorizeAttribute> authorizeAttributes);
        Task AuthorizeAsync(System.Reflection.MethodInfo methodInfo, Type type);
    }

    /// <summary>Checks the [AbpAuthorize]-style attributes of a method and its class against the session's user.</summary>
    public class AuthorizationHelper : IAuthorizationHelper, ITransientDependency
    {
        public Runtime.Session.IAbpSession AbpSession { get; set; } = Runtime.Session.NullAbpSession.Instance;
        public IPermissionChecker PermissionChecker { get; set; } = NullPermissionChecker.Instance;
        private readonly Configuration.Startup.IAuthorizationConfiguration _authConfiguration;

        public AuthorizationHelper(Configuration.Startup.IAbpStartupConfiguration configuration) { _authConfiguration = configuration.Authorization; }

        public virtual async Task AuthorizeAsync(IEnumerable<IAbpAuthorizeAttribute> authorizeAttributes)
        {
            if (!_authConfiguration.IsEnabled) return;
            // ABP takes this message from its localization source; in this stub it is a fixed
            // English string.
            if (!AbpSession.UserId.HasValue) throw new AbpAuthorizationException("Current user did not login to the application!");
            foreach (var authorizeAttribute in authorizeAttributes)
                await PermissionChecker.AuthorizeAsync(authorizeAttribute.RequireAllPermissions, authorizeAttribute.Permissions);
        }

        /// <summary>
        /// Compared with ABP, this stub runs no feature checks and does not skip property getters
        /// and setters or non-public methods that lack their own authorize attribute; it only
        /// honours the allow-anonymous marker and the class and method authorize attributes.
        /// </summary>
        public virtual async Task AuthorizeAsync(System.Reflection.MethodInfo methodInfo, Type type)
        {
            if (!_authConfiguration.IsEnabled) return;
            if (methodInfo.IsDefined(typeof(AbpAllowAnonymousAttribute), true) || type.IsDefined(typeof(AbpAllowAnonymousAttribute), true)) return;
            var authorizeAttributes = type.GetCustomAttributes(true).Concat(methodInfo.GetCustomAttributes(true)).OfType<IAbpAuthorizeAttribute>().ToArray();
            if (!authorizeAttributes.Any()) return;
            await AuthorizeAsync(authorizeAttributes);
        }
    }
}
