// Stand-in for ASP.NET Boilerplate (Abp.Zero.Ldap.dll): the LDAP module, which defines the LDAP
// settings (off by default) and reads them for a tenant.
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Modules;
using Abp.Zero.Ldap.Configuration;

namespace Abp.Zero.Ldap.Configuration
{
    public static class LdapSettingNames
    {
        public const string IsEnabled = "Abp.Zero.Ldap.IsEnabled";
        public const string ContextType = "Abp.Zero.Ldap.ContextType";
        public const string Container = "Abp.Zero.Ldap.Container";
        public const string Domain = "Abp.Zero.Ldap.Domain";
        public const string UserName = "Abp.Zero.Ldap.UserName";
        public const string Password = "Abp.Zero.Ldap.Password";
    }

    public class LdapSettingProvider : SettingProvider
    {
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context) => new[]
        {
            new SettingDefinition(LdapSettingNames.IsEnabled, "false", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(LdapSettingNames.ContextType, ContextType.Domain.ToString(), scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(LdapSettingNames.Container, null, scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(LdapSettingNames.Domain, null, scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(LdapSettingNames.UserName, null, scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(LdapSettingNames.Password, null, scopes: SettingScopes.Application | SettingScopes.Tenant)
        };
    }

    public interface ILdapSettings
    {
        Task<bool> GetIsEnabled(int? tenantId);
        Task<ContextType> GetContextType(int? tenantId);
        Task<string> GetContainer(int? tenantId);
        Task<string> GetDomain(int? tenantId);
        Task<string> GetUserName(int? tenantId);
        Task<string> GetPassword(int? tenantId);
    }

    public class LdapSettings : ILdapSettings, ITransientDependency
    {
        protected ISettingManager SettingManager { get; }
        public LdapSettings(ISettingManager settingManager) { SettingManager = settingManager; }

        public virtual Task<bool> GetIsEnabled(int? tenantId) => GetValueAsync<bool>(LdapSettingNames.IsEnabled, tenantId);

        public virtual async Task<ContextType> GetContextType(int? tenantId)
            => (ContextType)System.Enum.Parse(typeof(ContextType), await GetValueAsync(LdapSettingNames.ContextType, tenantId));

        public virtual Task<string> GetContainer(int? tenantId) => GetValueAsync(LdapSettingNames.Container, tenantId);
        public virtual Task<string> GetDomain(int? tenantId) => GetValueAsync(LdapSettingNames.Domain, tenantId);
        public virtual Task<string> GetUserName(int? tenantId) => GetValueAsync(LdapSettingNames.UserName, tenantId);
        public virtual Task<string> GetPassword(int? tenantId) => GetValueAsync(LdapSettingNames.Password, tenantId);

        private Task<string> GetValueAsync(string name, int? tenantId)
            => tenantId.HasValue ? SettingManager.GetSettingValueForTenantAsync(name, tenantId.Value) : SettingManager.GetSettingValueForApplicationAsync(name);

        private Task<T> GetValueAsync<T>(string name, int? tenantId) where T : struct
            => tenantId.HasValue ? SettingManager.GetSettingValueForTenantAsync<T>(name, tenantId.Value) : SettingManager.GetSettingValueForApplicationAsync<T>(name);
    }
}

namespace Abp.Zero.Ldap
{
    [DependsOn(typeof(AbpZeroCoreModule))]
    public class AbpZeroLdapModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.Settings.Providers.Add(typeof(LdapSettingProvider));
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpZeroLdapModule).Assembly);
        }
    }
}
