/*
 * Registers the definitions of the server's settings with ASP.NET Boilerplate's setting system.
 * Each name from UiPathSettingNames gets its default value, the scopes it may be set at, and
 * whether clients may read it. Setting values are strings, so the defaults are text such as
 * "false" and "default".
 */
using System.Collections.Generic;
using Abp.Configuration;

namespace UiPath.Core.Settings
{
    /// <summary>
    /// Defines the server's own settings and their defaults.
    /// </summary>
    public class UiPathSettingProvider : SettingProvider
    {
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            // Settings with these scopes can be set for the whole application and overridden per
            // tenant. TenantRegistrationEnabled and TermsAndConditionsRegisterUrl pass no scopes,
            // so they take the SettingDefinition constructor's default.
            const SettingScopes applicationAndTenant = SettingScopes.Application | SettingScopes.Tenant;
            // Only DeploymentUrl and CustomTitle are visible to clients. GlobalExecutionSettings
            // alone defaults to null. LoggingIndex defaults to "default" and
            // TenantRegistrationEnabled to "false". Every other setting defaults to empty text.
            return new[]
            {
                new SettingDefinition(UiPathSettingNames.DeploymentUrl, string.Empty, scopes: applicationAndTenant, isVisibleToClients: true),
                new SettingDefinition(UiPathSettingNames.NuGetPackagesApiKey, string.Empty, scopes: applicationAndTenant),
                new SettingDefinition(UiPathSettingNames.NotificationHubUrl, string.Empty, scopes: applicationAndTenant),
                new SettingDefinition(UiPathSettingNames.ConfigurationUrl, string.Empty, scopes: applicationAndTenant),
                new SettingDefinition(UiPathSettingNames.MonitoringUrl, string.Empty, scopes: applicationAndTenant),
                new SettingDefinition(UiPathSettingNames.LoggingUrl, string.Empty, scopes: applicationAndTenant),
                new SettingDefinition(UiPathSettingNames.QueuesSvcUrl, string.Empty, scopes: applicationAndTenant),
                new SettingDefinition(UiPathSettingNames.LoggingIndex, "default", scopes: applicationAndTenant),
                new SettingDefinition(UiPathSettingNames.CustomTitle, string.Empty, scopes: applicationAndTenant, isVisibleToClients: true),
                new SettingDefinition(UiPathSettingNames.TenantRegistrationEnabled, "false"),
                new SettingDefinition(UiPathSettingNames.TermsAndConditionsRegisterUrl, string.Empty),
                new SettingDefinition(UiPathSettingNames.GlobalExecutionSettings, null, scopes: applicationAndTenant)
            };
        }
    }
}
