/*
 * Reads, lists and changes settings for robots, the web client and authentication. Named setting
 * collections decide which settings each caller sees and whether an update goes to the tenant or
 * the application level. Reads pass through GetSettingsDictionary, which fills blank URLs from a
 * supplied default. Listings mask sensitive values and passwords inside connection strings.
 * Updates are validated against an existing application-level value first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Abp;
using Abp.Authorization;
using Abp.Configuration;
using Abp.Events.Bus;
using Abp.Timing;
using Abp.Timing.Timezone;
using AutoMapper.QueryableExtensions;
using Newtonsoft.Json;
using UiPath.Core;
using UiPath.Core.Exceptions;
using UiPath.Core.Extensions;
using UiPath.Core.Helpers;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;
using UiPath.Core.NuGetServer;
using UiPath.Core.Resources;
using UiPath.Core.Services;
using UiPath.Core.Settings;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.Application.Resources;

namespace UiPath.Application.Services
{
    public class SettingsService : UiPathAppServiceBase, ISettingsService
    {
        /// <summary>
        /// Starts as NullEventBus in the constructor and can be replaced later through the public
        /// setter.
        /// </summary>
        public IEventBus EventBus { get; set; }

        private readonly SettingManager _settingManager;
        private readonly RobotsManager _robotsManager;
        private readonly INuGetRepositoryManager _nuGetRepositoryManager;
        private readonly IPermissionChecker _permissionChecker;

        /// <summary>
        /// Each collection is a set of setting names used for membership tests or key lists. The
        /// application and tenant sets route updates; the configuration set marks URLs that fall
        /// back to the default; the sensitive set marks values to mask.
        /// </summary>
        private readonly ISettingsCollection _applicationSettings = new ApplicationSettingsCollection();
        private readonly ISettingsCollection _tenantSettingsCollection = new TenantSettingsCollection();
        private readonly ISettingsCollection _robotSettings = new RobotSettingsCollection();
        private readonly ISettingsCollection _clientVisibileSettings = new ClientSettingsCollection();
        private readonly ISettingsCollection _webSettings = new WebSettingsCollection();
        private readonly ISettingsCollection _configurationSettings = new ConfigurationSettingsCollection();
        private readonly ISettingsCollection _sensitiveSettings = new SensitiveSettingsCollection();
        private readonly ISettingsCollection _authSettings = new AuthenticationSettingsCollection();

        /// <summary>
        /// Group 1 captures the optional leading start, space, semicolon or comma plus Pwd= or
        /// Password=, matched case-insensitively. The last group is the value: quoted with single
        /// or double quotes, or unquoted up to the next separator or quote.
        /// </summary>
        private static readonly Regex s_passwordRemover = new Regex("((^|[ ;,])(Pwd|Password)=)('.*?'|\".*?\"|[^;,'\"]*)", RegexOptions.IgnoreCase);

        public SettingsService(
            SettingManager settingManager, RobotsManager robotsManager, INuGetRepositoryManager nuGetRepositoryManager, IPermissionChecker permissionChecker)
        {
            _settingManager = settingManager;
            _robotsManager = robotsManager;
            _nuGetRepositoryManager = nuGetRepositoryManager;
            _permissionChecker = permissionChecker;

            EventBus = NullEventBus.Instance;
        }

        #region Exposed Methods

        public async Task<Dictionary<string, string>> GetServicesSettingsAsync(string licenseKey, string defaultUrl)
        {
            // Only the first login context for the license key is used.
            var robotContexts = await _robotsManager.GetRobotLoginContextByLicenseKeyAsync(licenseKey);
            var context = robotContexts.FirstOrDefault();

            // No context, or a context without a tenant, is rejected as a bad request.
            if (context?.TenantId == null)
            {
                throw new BadRequestException(L(Messages.InvalidRobotInfo));
            }

            // The tenant is set on the current unit of work so the following setting reads resolve
            // for the robot's tenant rather than the caller's session.
            UnitOfWorkManager.Current.SetTenantId(context.TenantId);

            // The read is narrowed to names that are actually in the robot collection.
            var settings = SettingManager.GetSettings(_robotSettings, context.TenantId.Value)
                .Where(s => _robotSettings.Contains(s.Name));

            return await GetSettingsDictionary(settings, defaultUrl);
        }

        public async Task<Dictionary<string,string>> GetWebSettingsAsync(string defaultUrl)
        {
            var settings = SettingManager.GetSettings(_webSettings, AbpSession.TenantId).ToList();
            var result = await GetSettingsDictionary(settings, defaultUrl);

            if (result.ContainsKey("Abp.Timing.TimeZone"))
            {
                // The stored Windows zone id is resolved and converted, so clients get both forms;
                // an unknown id would throw here.
                var ianaTimezone = TimezoneHelper.WindowsToIana(TimeZoneInfo.FindSystemTimeZoneById(result["Abp.Timing.TimeZone"]).Id);
                result["Timezone.Iana"] = ianaTimezone;
            }

            result["WindowsAuth.Enabled"] = ConfigurationReader.WindowsAuthSettings.Enabled.ToString();
            result["IsOrganizationUnitEnabled"] = ConfigurationReader.IsOrganizationUnitEnabled.ToString();
            result["HDRobotsEnabled"] = ConfigurationReader.AreHDRobotsEnabled.ToString();
            result["CustomTitle"] = SettingManager.GetSettingValue("CustomTitle");
            result["HelpUrl"] = ConfigurationReader.HelpUrl;
            result["Tenant.Registration.Enabled"] = SettingManager.GetSettingValue("Tenant.Registration.Enabled");

            // The Windows domain is exposed only when Windows auth is on and the current user has
            // the Users.Create permission.
            if (ConfigurationReader.WindowsAuthSettings.Enabled &&
                _permissionChecker.IsGranted("Users.Create"))
            {
                result["WindowsAuth.Domain"] = ConfigurationReader.WindowsAuthSettings.Domain;
            }

            result["Application.Path"] = HttpContext.Current.Request.ApplicationPath;
            result["Build.Version"] = VersionConfig.ProductVersion;
            result["Build.Date"] = VersionConfig.BuildDate.ToString("MM/dd/yyyy");
            // If CustomTitle is null the title ends with a trailing space.
            result["Application.Title"] = $"UiPath Orchestrator {result["CustomTitle"] ?? string.Empty}";
            result["Application.Year"] = Clock.Now.Year.ToString();
            result["Mixpanel.Key"] = ConfigurationReader.MixpanelKey;

            return result;
        }

        public Dictionary<string, string> GetAuthenticationSettings()
        {
            var result = _authSettings.GetKeys().ToDictionary(x => x, ConfigurationReader.ReadKey);
            result.Add("Tenant.Registration.Enabled", SettingManagerExtensions.GetSettingValue(SettingManager, "Tenant.Registration.Enabled"));
            result.Add("TermsAndConditionsRegisterUrl", SettingManagerExtensions.GetSettingValue(SettingManager, "TermsAndConditionsRegisterUrl"));

            return result;
        }

        public async Task<ExecutionSettingsConfiguration> GetExecutionSettingsConfiguration(
            ExecutionSettingsConfigScope scope)
        {
            // Only the Global scope loads saved values; any other scope passes null, as does a
            // tenant with no saved JSON.
            Dictionary<string, object> savedGlobalSettings = null;
            if (scope == ExecutionSettingsConfigScope.Global)
            {
                // AbpSession.TenantId.Value assumes a tenant session; with no tenant this throws.
                var savedSettingsJson =
                    await _settingManager.GetSettingValueForTenantAsync("GlobalExecutionSettings",
                        AbpSession.TenantId.Value);

                if (savedSettingsJson != null)
                {
                    savedGlobalSettings =
                        JsonConvert.DeserializeObject<Dictionary<string, object>>(savedSettingsJson);
                }
            }

            return new ExecutionSettingsConfiguration(scope, savedGlobalSettings);
        }

        public QueryResult<SettingsDto> FindAll(IQueryOptions<SettingsDto, string> queryOptions)
        {
            var queryable = SettingManager
                .GetSettings(_clientVisibileSettings, AbpSession.TenantId)
                .AsQueryable()
                .ProjectTo<SettingsDto>(null, queryOptions.GetExpandProperties());

            // The count is taken from the query before GetList applies paging.
            var totalCount = queryOptions.GetCount(queryable);
            var list = queryOptions.GetList(queryable);

            // Masking runs on the listed DTOs only, after the query.
            list.ForEach(RemoveSensitiveInformation);

            return new QueryResult<SettingsDto>(list, totalCount);
        }

        public string GetSettingValue(string settingName)
        {
            return SettingManager.GetSettingValue(settingName, AbpSession?.TenantId);
        }

        public async Task UpdateAsync(SettingsDto dto)
        {
            // User-scope changes are written for the current user straight away and skip the mask
            // check, encryption, defaulting and validation below.
            if (dto.Scope == SettingScopes.User)
            {
                await SettingManager.ChangeSettingForUserAsync(new UserIdentifier(AbpSession.TenantId, AbpSession.UserId.Value), dto.Name, dto.Value);
                return;
            }
            
            // This is the mask FindAll returns for sensitive values. Resubmitting it unchanged
            // leaves the stored SMTP password as it is instead of overwriting it with the mask.
            if (dto.Name == "Abp.Net.Mail.Smtp.Password" && dto.Value == "••••••••••••")
            {
                return;
            }

            dto.EncryptSensitiveInformation();
            // A null value falls back to the application-level value, so the value written can end
            // up unchanged.
            dto.Value = dto.Value ?? await SettingManager.GetSettingValueForApplicationAsync(dto.Name);
            
            await ValidateSetting(dto);
            // With a tenant session, a setting goes to the tenant if it is listed as a tenant
            // setting or is not application-only. Otherwise, including when there is no tenant, it
            // goes to the application level.
            if (AbpSession?.TenantId != null && (_tenantSettingsCollection.Contains(dto.Name) || !_applicationSettings.Contains(dto.Name)))
            {
                await SettingManager.ChangeSettingForTenantAsync(AbpSession.TenantId.Value, dto.Name, dto.Value);
            }
            else
            {
                await SettingManager.ChangeSettingForApplicationAsync(dto.Name, dto.Value);
            }
        }

        public async Task SynchronizeAppSettingsAsync()
        {

            // Copies configuration-file values into application-level settings; keys missing from
            // AppSettings are skipped.
            foreach (var settingName in _applicationSettings.GetKeys())
            {
                var settingValue = ConfigurationManager.AppSettings[settingName];

                if (settingValue == null)
                {
                    continue;
                }

                // For client-visible settings an existing application value wins, so the file
                // value is written only when none is stored. Other settings are always overwritten
                // from the file.
                var otherTenantChangesExist = _clientVisibileSettings.Contains(settingName) 
                                              && await SettingManager.GetSettingValueForApplicationAsync(settingName) != null;

                if (!otherTenantChangesExist)
                {
                    await SettingManager.ChangeSettingForApplicationAsync(settingName, settingValue);
                }
            }
        }

        public string GetConnectionString()
        {
            // GetLeftPart(Authority) keeps scheme, host and port and drops the path, so the URL
            // targets the site root.
            var orchestratorHost = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
            var tenantId = UnitOfWorkManager.Current.GetTenantId();

            return $"{orchestratorHost}/api/RobotsService/GetConnectionData?tenantId={tenantId}";
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds the name-to-value map that both robot and web reads return. ToDictionary throws
        /// if two settings share a name.
        /// </summary>
        private async Task<Dictionary<string, string>> GetSettingsDictionary(IEnumerable<ISettingValue> settings, string defaultUrl)
        {
            // Configuration settings with a blank or whitespace value take defaultUrl; every other
            // setting keeps its stored value, even when it is empty.
            var result = settings.ToDictionary(s => s.Name,
                s => !_configurationSettings.Contains(s.Name) || !string.IsNullOrWhiteSpace(s.Value)
                    ? s.Value
                    : defaultUrl);

            if (result.ContainsKey("NotificationHubUrl") && string.IsNullOrEmpty(result["NotificationHubUrl"]))
            {
                result["NotificationHubUrl"] = defaultUrl + "/signalr/hubs";
            }

            if (result.ContainsKey("DeploymentUrl") && string.IsNullOrEmpty(result["DeploymentUrl"]))
            {
                result["DeploymentUrl"] = await _nuGetRepositoryManager.GetPackagesFeedUrlAsync(defaultUrl);
            }
            
            if (result.ContainsKey("NuGet.Packages.ApiKey"))
            {
                // The API key is also copied under a second name, so both keys carry the same
                // value.
                result["NuGetServiceApiKey"] = result["NuGet.Packages.ApiKey"];
            }

            // ActivitiesFeed is added only when a DeploymentUrl key exists, whatever its value.
            if (result.ContainsKey("DeploymentUrl"))
            {
                result["ActivitiesFeed"] = _nuGetRepositoryManager.GetActivitiesFeedUrl(defaultUrl);
            }

            return result;
        }

        private void RemoveSensitiveInformation(SettingsDto setting)
        {
            // Null or empty values are left as they are.
            if (string.IsNullOrEmpty(setting.Value))
                return;
            
            try
            {
                // values of settings listed as sensitive are obfuscated
                if (!string.IsNullOrEmpty(setting.Value) && _sensitiveSettings.Contains(setting.Name))
                {
                    setting.Value = "••••••••••••";
                }

                // passwords embedded in connection-string-like values are masked
                setting.Value = s_passwordRemover.Replace(setting.Value, "$1" + Messages.YourPasswordHere);
            }
            catch (Exception e)
            {
                // Any failure is logged with the setting name but not its value, and the value
                // keeps whatever masking was already applied.
                Logger.Error(e);
                Logger.Debug($"Regex-crashing input for setting: {setting.Name}");
            }
        }

        private async Task ValidateSetting(SettingsDto dto)
        {
            // A setting with no application-level value counts as nonexistent, which also rejects
            // unknown names.
            var defaultSetting = await SettingManager.GetSettingValueForApplicationAsync(dto.Name);
            if (defaultSetting == null)
                throw new NotFoundException(L(ErrorMessages.EntityDoesNotExist, dto.Name));

            // Only a non-empty time zone is checked; it must be an id the system can resolve, or
            // the update fails as a bad request.
            if (dto.Name == "Abp.Timing.TimeZone" && !string.IsNullOrEmpty(dto.Value))
            {
                try
                {
                    TimeZoneInfo.FindSystemTimeZoneById(dto.Value);
                }
                catch
                {
                    throw new BadRequestException(L(Messages.InvalidTimezone, dto.Value));
                }
            }
        }

        #endregion
    }
}
