// Stand-in for ASP.NET Boilerplate (Abp.dll): the kernel's own setting definitions (e-mail,
// localization, time zone) and Abp.Timing.Timezone's TimezoneHelper, which maps Windows time zone
// ids to IANA ones through the served TimeZoneConverter package.
using System;
using System.Collections.Generic;
using Abp.Configuration;
using Abp.Net.Mail;

namespace Abp.Net.Mail
{
    /// <summary>
    /// Registers default SMTP, default-language and time-zone settings with their scopes, and
    /// converts time zone ids between Windows and IANA forms through TimeZoneConverter, handling
    /// UTC by hand; the two date helpers pass null through, and set the input's Kind before
    /// converting rather than trusting it.
    /// </summary>
    public class EmailSettingProvider : SettingProvider
    {
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context) => new[]
        {
            new SettingDefinition(EmailSettingNames.Smtp.Host, "127.0.0.1", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(EmailSettingNames.Smtp.Port, "25", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(EmailSettingNames.Smtp.UserName, "", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(EmailSettingNames.Smtp.Password, "", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(EmailSettingNames.Smtp.Domain, "", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(EmailSettingNames.Smtp.EnableSsl, "false", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(EmailSettingNames.Smtp.UseDefaultCredentials, "true", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(EmailSettingNames.DefaultFromAddress, "", scopes: SettingScopes.Application | SettingScopes.Tenant),
            new SettingDefinition(EmailSettingNames.DefaultFromDisplayName, "", scopes: SettingScopes.Application | SettingScopes.Tenant)
        };
    }
}

namespace Abp.Localization
{
    public static class LocalizationSettingNames
    {
        public const string DefaultLanguage = "Abp.Localization.DefaultLanguageName";
    }

    public class LocalizationSettingProvider : SettingProvider
    {
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context) => new[]
        {
            new SettingDefinition(LocalizationSettingNames.DefaultLanguage, "en", scopes: SettingScopes.Application | SettingScopes.Tenant | SettingScopes.User, isVisibleToClients: true)
        };
    }
}

namespace Abp.Timing
{
    public static class TimingSettingNames
    {
        public const string TimeZone = "Abp.Timing.TimeZone";
    }

    public class TimingSettingProvider : SettingProvider
    {
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context) => new[]
        {
            new SettingDefinition(TimingSettingNames.TimeZone, "UTC", scopes: SettingScopes.Application | SettingScopes.Tenant | SettingScopes.User, isVisibleToClients: true)
        };
    }
}

namespace Abp.Timing.Timezone
{
    public static class TimezoneHelper
    {
        /// <summary>The IANA id of a Windows time zone id ("UTC" is "Etc/UTC"); an IANA id is returned as it is.</summary>
        public static string WindowsToIana(string windowsTimezoneId)
        {
            if (windowsTimezoneId.Equals("UTC", StringComparison.OrdinalIgnoreCase)) return "Etc/UTC";
            if (TimeZoneConverter.TZConvert.TryWindowsToIana(windowsTimezoneId, out var ianaId)) return ianaId;
            if (TimeZoneConverter.TZConvert.TryIanaToWindows(windowsTimezoneId, out _)) return windowsTimezoneId;
            throw new Exception($"Unable to map {windowsTimezoneId} to iana timezone.");
        }

        public static string IanaToWindows(string ianaTimezoneId)
        {
            if (ianaTimezoneId.Equals("Etc/UTC", StringComparison.OrdinalIgnoreCase)) return "UTC";
            if (TimeZoneConverter.TZConvert.TryIanaToWindows(ianaTimezoneId, out var windowsId)) return windowsId;
            throw new Exception($"Unable to map {ianaTimezoneId} to windows timezone.");
        }

        public static TimeZoneInfo FindTimeZoneInfo(string windowsOrIanaTimeZoneId) => TimeZoneConverter.TZConvert.GetTimeZoneInfo(windowsOrIanaTimeZoneId);

        public static DateTime? ConvertFromUtc(DateTime? date, string toTimeZoneId)
            => date.HasValue ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date.Value, DateTimeKind.Utc), FindTimeZoneInfo(toTimeZoneId)) : (DateTime?)null;

        public static DateTime? ConvertToUtc(DateTime? date, string fromTimeZoneId)
            => date.HasValue ? TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date.Value, DateTimeKind.Unspecified), FindTimeZoneInfo(fromTimeZoneId)) : (DateTime?)null;
    }
}
