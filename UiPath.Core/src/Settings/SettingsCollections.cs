using System;
using System.Collections.Generic;

namespace UiPath.Core.Settings
{
    /// <summary>
    /// A fixed set of setting names.
    /// </summary>
    public abstract class SettingsCollection : ISettingsCollection
    {
        private readonly HashSet<string> _names;

        protected SettingsCollection(params string[] names)
        {
            _names = new HashSet<string>(names, StringComparer.Ordinal);
        }

        public bool Contains(string settingName) => settingName != null && _names.Contains(settingName);

        public IEnumerable<string> GetKeys() => _names;
    }

    /// <summary>
    /// Settings kept for the whole application, taken over from web.config's appSettings.
    /// </summary>
    public class ApplicationSettingsCollection : SettingsCollection
    {
        public ApplicationSettingsCollection()
            : base(UiPathSettingNames.DeploymentUrl, UiPathSettingNames.NuGetPackagesApiKey, UiPathSettingNames.NotificationHubUrl,
                   UiPathSettingNames.CustomTitle, UiPathSettingNames.TenantRegistrationEnabled, UiPathSettingNames.TermsAndConditionsRegisterUrl)
        {
        }
    }

    /// <summary>
    /// Settings each tenant keeps for itself.
    /// </summary>
    public class TenantSettingsCollection : SettingsCollection
    {
        public TenantSettingsCollection()
            : base(UiPathSettingNames.TimeZone, UiPathSettingNames.GlobalExecutionSettings, UiPathSettingNames.LoggingIndex)
        {
        }
    }

    /// <summary>
    /// Settings a robot receives: where its packages, notifications and logs go and the server's
    /// addresses it calls.
    /// </summary>
    public class RobotSettingsCollection : SettingsCollection
    {
        public RobotSettingsCollection()
            : base(UiPathSettingNames.DeploymentUrl, UiPathSettingNames.NuGetPackagesApiKey, UiPathSettingNames.NotificationHubUrl, UiPathSettingNames.LoggingIndex,
                   UiPathSettingNames.ConfigurationUrl, UiPathSettingNames.MonitoringUrl, UiPathSettingNames.LoggingUrl, UiPathSettingNames.QueuesSvcUrl)
        {
        }
    }

    /// <summary>
    /// Settings clients may read and change.
    /// </summary>
    public class ClientSettingsCollection : SettingsCollection
    {
        public ClientSettingsCollection()
            : base(UiPathSettingNames.TimeZone, "Abp.Localization.DefaultLanguageName", "Abp.Net.Mail.DefaultFromAddress", "Abp.Net.Mail.DefaultFromDisplayName",
                   "Abp.Net.Mail.Smtp.Host", "Abp.Net.Mail.Smtp.Port", "Abp.Net.Mail.Smtp.UserName", "Abp.Net.Mail.Smtp.Password",
                   UiPathSettingNames.DeploymentUrl, UiPathSettingNames.NuGetPackagesApiKey, UiPathSettingNames.CustomTitle, UiPathSettingNames.LoggingIndex)
        {
        }
    }

    /// <summary>
    /// Settings the web client starts with.
    /// </summary>
    public class WebSettingsCollection : SettingsCollection
    {
        public WebSettingsCollection()
            : base(UiPathSettingNames.TimeZone, UiPathSettingNames.NotificationHubUrl, UiPathSettingNames.CustomTitle)
        {
        }
    }

    /// <summary>
    /// Server addresses: an empty one means the server's own.
    /// </summary>
    public class ConfigurationSettingsCollection : SettingsCollection
    {
        public ConfigurationSettingsCollection()
            : base(UiPathSettingNames.DeploymentUrl, UiPathSettingNames.NotificationHubUrl, UiPathSettingNames.ConfigurationUrl,
                   UiPathSettingNames.MonitoringUrl, UiPathSettingNames.LoggingUrl, UiPathSettingNames.QueuesSvcUrl)
        {
        }
    }

    /// <summary>
    /// Settings whose values are never shown.
    /// </summary>
    public class SensitiveSettingsCollection : SettingsCollection
    {
        public SensitiveSettingsCollection()
            : base("Abp.Net.Mail.Smtp.Password", UiPathSettingNames.NuGetPackagesApiKey)
        {
        }
    }

    /// <summary>
    /// The appSettings the sign-in page reads.
    /// </summary>
    public class AuthenticationSettingsCollection : SettingsCollection
    {
        public AuthenticationSettingsCollection()
            : base("WindowsAuth.Enabled", "WindowsAuth.Domain", "Auth.Cookie.Expire")
        {
        }
    }
}
