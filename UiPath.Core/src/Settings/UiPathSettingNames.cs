/*
 * String keys under which the server's settings are stored and read. UiPathSettingProvider gives
 * every key here except TimeZone a definition with its default and scopes.
 */
namespace UiPath.Core.Settings
{
    /// <summary>
    /// The names of the server's own settings.
    /// </summary>
    public static class UiPathSettingNames
    {
        /// <summary>
        /// Unlike the other keys, this one carries the Abp.Timing prefix, and UiPathSettingProvider
        /// does not define it.
        /// </summary>
        public const string TimeZone = "Abp.Timing.TimeZone";
        public const string DeploymentUrl = "DeploymentUrl";
        public const string NuGetPackagesApiKey = "NuGet.Packages.ApiKey";
        public const string NotificationHubUrl = "NotificationHubUrl";
        public const string ConfigurationUrl = "ConfigurationUrl";
        public const string MonitoringUrl = "MonitoringUrl";
        public const string LoggingUrl = "LoggingUrl";
        public const string QueuesSvcUrl = "QueuesSvcUrl";
        public const string LoggingIndex = "LoggingIndex";
        public const string CustomTitle = "CustomTitle";
        /// <summary>
        /// Kept as text like every setting value, so it defaults to the string "false" rather than
        /// a bool.
        /// </summary>
        public const string TenantRegistrationEnabled = "Tenant.Registration.Enabled";
        public const string TermsAndConditionsRegisterUrl = "TermsAndConditionsRegisterUrl";
        public const string GlobalExecutionSettings = "GlobalExecutionSettings";
    }
}
