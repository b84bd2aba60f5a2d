// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Configuration, setting definitions and the
// setting manager that reads a value from user, tenant and application level (falling back in
// that order to the definition's default) through the ISettingStore.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Extensions;
using Abp.Localization;
using Abp.Runtime.Session;
using Abp.Threading;

namespace Abp.Configuration
{
    /// <summary>
    /// Defines settings and their scopes, collects definitions from the configured providers when
    /// Initialize runs, and resolves a value by asking the store at user, then tenant, then
    /// application level before falling back to the definition's default. A setting that is not
    /// inherited stops at the first level asked. A write removes the stored row when the new value
    /// equals what the level above would give, so only differences are kept. Unlike ABP's
    /// SettingManager, which caches application, tenant and user values and clears a cache entry
    /// when a setting changes, this stub reads the store on every call and keeps no cache.
    /// </summary>
    [Flags]
    public enum SettingScopes
    {
        Application = 1,
        Tenant = 2,
        User = 4,
        All = Application | Tenant | User
    }

    public interface ISettingValue
    {
        string Name { get; }
        string Value { get; }
    }

    public class SettingValueObject : ISettingValue
    {
        public string Name { get; }
        public string Value { get; }
        public SettingValueObject(string name, string value) { Name = name; Value = value; }
    }

    [Serializable]
    public class SettingInfo
    {
        public int? TenantId { get; set; }
        public long? UserId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public SettingInfo() { }
        public SettingInfo(int? tenantId, long? userId, string name, string value) { TenantId = tenantId; UserId = userId; Name = name; Value = value; }
    }

    public interface ISettingStore
    {
        Task<SettingInfo> GetSettingOrNullAsync(int? tenantId, long? userId, string name);
        Task DeleteAsync(SettingInfo setting);
        Task CreateAsync(SettingInfo setting);
        Task UpdateAsync(SettingInfo setting);
        Task<List<SettingInfo>> GetAllListAsync(int? tenantId, long? userId);
    }

    /// <summary>Keeps nothing; in place until a real store (Abp.Zero's) is registered.</summary>
    public class NullSettingStore : ISettingStore
    {
        public static NullSettingStore Instance { get; } = new NullSettingStore();
        public Task<SettingInfo> GetSettingOrNullAsync(int? tenantId, long? userId, string name) => Task.FromResult<SettingInfo>(null);
        public Task DeleteAsync(SettingInfo setting) => Task.FromResult(0);
        public Task CreateAsync(SettingInfo setting) => Task.FromResult(0);
        public Task UpdateAsync(SettingInfo setting) => Task.FromResult(0);
        public Task<List<SettingInfo>> GetAllListAsync(int? tenantId, long? userId) => Task.FromResult(new List<SettingInfo>());
    }

    public class SettingDefinitionGroup
    {
        public string Name { get; }
        public ILocalizableString DisplayName { get; }
        public SettingDefinitionGroup(string name, ILocalizableString displayName) { Name = name; DisplayName = displayName; }
    }

    public class SettingDefinition
    {
        public string Name { get; }
        public ILocalizableString DisplayName { get; set; }
        public ILocalizableString Description { get; set; }
        public SettingScopes Scopes { get; set; }
        public bool IsInherited { get; set; }
        public SettingDefinitionGroup Group { get; set; }
        public string DefaultValue { get; set; }
        public bool IsVisibleToClients { get; set; }
        public object CustomData { get; set; }

        public SettingDefinition(string name, string defaultValue, ILocalizableString displayName = null, SettingDefinitionGroup group = null,
            ILocalizableString description = null, SettingScopes scopes = SettingScopes.Application, bool isVisibleToClients = false,
            bool isInherited = true, object customData = null)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            Name = name;
            DefaultValue = defaultValue;
            DisplayName = displayName;
            Group = group;
            Description = description;
            Scopes = scopes;
            IsVisibleToClients = isVisibleToClients;
            IsInherited = isInherited;
            CustomData = customData;
        }
    }

    public class SettingDefinitionProviderContext
    {
        public ISettingDefinitionManager Manager { get; }
        internal SettingDefinitionProviderContext(ISettingDefinitionManager manager) { Manager = manager; }
    }

    public abstract class SettingProvider : ITransientDependency
    {
        public abstract IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context);
    }

    public interface ISettingDefinitionManager
    {
        SettingDefinition GetSettingDefinition(string name);
        IReadOnlyList<SettingDefinition> GetAllSettingDefinitions();
    }

    public class SettingDefinitionManager : ISettingDefinitionManager, ISingletonDependency
    {
        private readonly IIocManager _iocManager;
        private readonly Startup.IAbpStartupConfiguration _configuration;
        private readonly Dictionary<string, SettingDefinition> _settings = new Dictionary<string, SettingDefinition>();

        public SettingDefinitionManager(IIocManager iocManager, Startup.IAbpStartupConfiguration configuration)
        {
            _iocManager = iocManager;
            _configuration = configuration;
        }

        public void Initialize()
        {
            var context = new SettingDefinitionProviderContext(this);
            foreach (var providerType in _configuration.Settings.Providers)
            {
                if (!_iocManager.IsRegistered(providerType)) _iocManager.Register(providerType, DependencyLifeStyle.Transient);
                var provider = (SettingProvider)_iocManager.Resolve(providerType);
                try
                {
                    foreach (var settings in provider.GetSettingDefinitions(context)) _settings[settings.Name] = settings;
                }
                finally { _iocManager.Release(provider); }
            }
        }

        public SettingDefinition GetSettingDefinition(string name)
            => _settings.TryGetValue(name, out var definition) ? definition : throw new AbpException("There is no setting defined with name: " + name);

        public IReadOnlyList<SettingDefinition> GetAllSettingDefinitions() => _settings.Values.ToList().AsReadOnly();
    }

    public interface ISettingManager
    {
        Task<string> GetSettingValueAsync(string name);
        Task<string> GetSettingValueForApplicationAsync(string name);
        Task<string> GetSettingValueForApplicationAsync(string name, bool fallbackToDefault);
        Task<string> GetSettingValueForTenantAsync(string name, int tenantId);
        Task<string> GetSettingValueForTenantAsync(string name, int tenantId, bool fallbackToDefault);
        Task<string> GetSettingValueForUserAsync(string name, int? tenantId, long userId);
        Task<string> GetSettingValueForUserAsync(string name, int? tenantId, long userId, bool fallbackToDefault);
        Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesAsync();
        Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesAsync(SettingScopes scopes);
        Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesForApplicationAsync();
        Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesForTenantAsync(int tenantId);
        Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesForUserAsync(UserIdentifier user);
        Task ChangeSettingForApplicationAsync(string name, string value);
        Task ChangeSettingForTenantAsync(int tenantId, string name, string value);
        Task ChangeSettingForUserAsync(UserIdentifier user, string name, string value);
    }

    public class SettingManager : ISettingManager, ISingletonDependency
    {
        private readonly ISettingDefinitionManager _settingDefinitionManager;
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;
        public ISettingStore SettingStore { get; set; } = NullSettingStore.Instance;

        public SettingManager(ISettingDefinitionManager settingDefinitionManager) { _settingDefinitionManager = settingDefinitionManager; }

        public Task<string> GetSettingValueAsync(string name) => GetSettingValueInternalAsync(name, AbpSession.TenantId, AbpSession.UserId);
        public Task<string> GetSettingValueForApplicationAsync(string name) => GetSettingValueInternalAsync(name);
        public Task<string> GetSettingValueForApplicationAsync(string name, bool fallbackToDefault) => GetSettingValueInternalAsync(name, fallbackToDefault: fallbackToDefault);
        public Task<string> GetSettingValueForTenantAsync(string name, int tenantId) => GetSettingValueInternalAsync(name, tenantId);
        public Task<string> GetSettingValueForTenantAsync(string name, int tenantId, bool fallbackToDefault) => GetSettingValueInternalAsync(name, tenantId, fallbackToDefault: fallbackToDefault);
        public Task<string> GetSettingValueForUserAsync(string name, int? tenantId, long userId) => GetSettingValueInternalAsync(name, tenantId, userId);
        public Task<string> GetSettingValueForUserAsync(string name, int? tenantId, long userId, bool fallbackToDefault) => GetSettingValueInternalAsync(name, tenantId, userId, fallbackToDefault);

        public Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesAsync() => GetAllSettingValuesAsync(SettingScopes.Application | SettingScopes.Tenant | SettingScopes.User);

        public async Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesAsync(SettingScopes scopes)
        {
            var values = new List<ISettingValue>();
            foreach (var definition in _settingDefinitionManager.GetAllSettingDefinitions())
            {
                int? tenantId = scopes.HasFlag(SettingScopes.Tenant) || scopes.HasFlag(SettingScopes.User) ? AbpSession.TenantId : null;
                long? userId = scopes.HasFlag(SettingScopes.User) ? AbpSession.UserId : null;
                values.Add(new SettingValueObject(definition.Name, await GetSettingValueInternalAsync(definition.Name, tenantId, userId)));
            }
            return values.AsReadOnly();
        }

        public async Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesForApplicationAsync()
            => (await SettingStore.GetAllListAsync(null, null)).Select(s => (ISettingValue)new SettingValueObject(s.Name, s.Value)).ToList().AsReadOnly();

        public async Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesForTenantAsync(int tenantId)
            => (await SettingStore.GetAllListAsync(tenantId, null)).Select(s => (ISettingValue)new SettingValueObject(s.Name, s.Value)).ToList().AsReadOnly();

        public async Task<IReadOnlyList<ISettingValue>> GetAllSettingValuesForUserAsync(UserIdentifier user)
            => (await SettingStore.GetAllListAsync(user.TenantId, user.UserId)).Select(s => (ISettingValue)new SettingValueObject(s.Name, s.Value)).ToList().AsReadOnly();

        public Task ChangeSettingForApplicationAsync(string name, string value) => InsertOrUpdateOrDeleteSettingValueAsync(name, value, null, null);
        public Task ChangeSettingForTenantAsync(int tenantId, string name, string value) => InsertOrUpdateOrDeleteSettingValueAsync(name, value, tenantId, null);
        public Task ChangeSettingForUserAsync(UserIdentifier user, string name, string value) => InsertOrUpdateOrDeleteSettingValueAsync(name, value, user.TenantId, user.UserId);

        private async Task<string> GetSettingValueInternalAsync(string name, int? tenantId = null, long? userId = null, bool fallbackToDefault = true)
        {
            var settingDefinition = _settingDefinitionManager.GetSettingDefinition(name);

            if (settingDefinition.Scopes.HasFlag(SettingScopes.User) && userId.HasValue)
            {
                var settingValue = await SettingStore.GetSettingOrNullAsync(tenantId, userId, name);
                if (settingValue != null) return settingValue.Value;
                if (!fallbackToDefault) return null;
                if (!settingDefinition.IsInherited) return settingDefinition.DefaultValue;
            }

            if (settingDefinition.Scopes.HasFlag(SettingScopes.Tenant) && tenantId.HasValue)
            {
                var settingValue = await SettingStore.GetSettingOrNullAsync(tenantId, null, name);
                if (settingValue != null) return settingValue.Value;
                if (!fallbackToDefault) return null;
                if (!settingDefinition.IsInherited) return settingDefinition.DefaultValue;
            }

            if (settingDefinition.Scopes.HasFlag(SettingScopes.Application))
            {
                var settingValue = await SettingStore.GetSettingOrNullAsync(null, null, name);
                if (settingValue != null) return settingValue.Value;
                if (!fallbackToDefault) return null;
            }

            return settingDefinition.DefaultValue;
        }

        /// <summary>A value equal to what the level above would give is not stored: its row is removed.</summary>
        private async Task InsertOrUpdateOrDeleteSettingValueAsync(string name, string value, int? tenantId, long? userId)
        {
            var settingDefinition = _settingDefinitionManager.GetSettingDefinition(name);
            var settingValue = await SettingStore.GetSettingOrNullAsync(tenantId, userId, name);

            string fallbackValue;
            if (userId.HasValue) fallbackValue = await GetSettingValueInternalAsync(name, tenantId);
            else if (tenantId.HasValue) fallbackValue = await GetSettingValueInternalAsync(name);
            else fallbackValue = settingDefinition.DefaultValue;

            if (fallbackValue == value)
            {
                if (settingValue != null) await SettingStore.DeleteAsync(settingValue);
                return;
            }

            if (settingValue == null)
            {
                await SettingStore.CreateAsync(new SettingInfo(tenantId, userId, name, value));
                return;
            }

            if (settingValue.Value != value)
            {
                settingValue.Value = value;
                await SettingStore.UpdateAsync(settingValue);
            }
        }
    }

    public static class SettingManagerExtensions
    {
        public static async Task<T> GetSettingValueAsync<T>(this ISettingManager settingManager, string name) where T : struct
            => (await settingManager.GetSettingValueAsync(name)).To<T>();

        public static async Task<T> GetSettingValueForApplicationAsync<T>(this ISettingManager settingManager, string name) where T : struct
            => (await settingManager.GetSettingValueForApplicationAsync(name)).To<T>();

        public static async Task<T> GetSettingValueForTenantAsync<T>(this ISettingManager settingManager, string name, int tenantId) where T : struct
            => (await settingManager.GetSettingValueForTenantAsync(name, tenantId)).To<T>();

        public static async Task<T> GetSettingValueForUserAsync<T>(this ISettingManager settingManager, string name, int? tenantId, long userId) where T : struct
            => (await settingManager.GetSettingValueForUserAsync(name, tenantId, userId)).To<T>();

        public static string GetSettingValue(this ISettingManager settingManager, string name)
            => AsyncHelper.RunSync(() => settingManager.GetSettingValueAsync(name));

        public static string GetSettingValueForApplication(this ISettingManager settingManager, string name)
            => AsyncHelper.RunSync(() => settingManager.GetSettingValueForApplicationAsync(name));

        public static string GetSettingValueForTenant(this ISettingManager settingManager, string name, int tenantId)
            => AsyncHelper.RunSync(() => settingManager.GetSettingValueForTenantAsync(name, tenantId));

        public static string GetSettingValueForUser(this ISettingManager settingManager, string name, int? tenantId, long userId)
            => AsyncHelper.RunSync(() => settingManager.GetSettingValueForUserAsync(name, tenantId, userId));

        public static T GetSettingValue<T>(this ISettingManager settingManager, string name) where T : struct
            => AsyncHelper.RunSync(() => settingManager.GetSettingValueAsync<T>(name));

        public static T GetSettingValueForApplication<T>(this ISettingManager settingManager, string name) where T : struct
            => AsyncHelper.RunSync(() => settingManager.GetSettingValueForApplicationAsync<T>(name));

        public static T GetSettingValueForTenant<T>(this ISettingManager settingManager, string name, int tenantId) where T : struct
            => AsyncHelper.RunSync(() => settingManager.GetSettingValueForTenantAsync<T>(name, tenantId));

        public static T GetSettingValueForUser<T>(this ISettingManager settingManager, string name, int? tenantId, long userId) where T : struct
            => AsyncHelper.RunSync(() => settingManager.GetSettingValueForUserAsync<T>(name, tenantId, userId));

        public static IReadOnlyList<ISettingValue> GetAllSettingValues(this ISettingManager settingManager)
            => AsyncHelper.RunSync(settingManager.GetAllSettingValuesAsync);

        public static void ChangeSettingForApplication(this ISettingManager settingManager, string name, string value)
            => AsyncHelper.RunSync(() => settingManager.ChangeSettingForApplicationAsync(name, value));

        public static void ChangeSettingForTenant(this ISettingManager settingManager, int tenantId, string name, string value)
            => AsyncHelper.RunSync(() => settingManager.ChangeSettingForTenantAsync(tenantId, name, value));

        public static void ChangeSettingForUser(this ISettingManager settingManager, UserIdentifier user, string name, string value)
            => AsyncHelper.RunSync(() => settingManager.ChangeSettingForUserAsync(user, name, value));
    }
}
