using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Abp.Application.Services.Dto;
using Abp.Configuration;
using Abp.Extensions;
using UiPath.Application.Dto;
using UiPath.Application.Dto.License;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Settings;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;
using Resources = UiPath.WebApi.Properties.Resources;

namespace UiPath.WebApi.OData.Controllers
{
    /// <summary>
    ///     Provides the API surface for performing operations on <see cref="SettingsDto" />s
    /// </summary>
    public class SettingsController : BaseODataController
    {
        /// <summary>
        ///     Service Provider - read and validate the license file
        /// </summary>
        private readonly ILicenseService _licenseService;

        /// <summary>
        /// This is the request header that carries the license key for GetServicesSettings.
        /// Requests without it get 400.
        /// </summary>
        private readonly string _licenseHeader = "X-ROBOT-LICENSE";

        /// <summary>
        ///     Process Settings related operations
        /// </summary>
        private readonly ISettingsService _settingsService;

        private readonly ITimeZoneService _timeZoneService;

        /// <summary> Constructor </summary>
        /// <param name="settingsService">Process Settings related operations</param>
        /// <param name="licenseService">Service Provider - read and validate the license file</param>
        /// <param name="timeZoneService">Time zone related operations</param>
        public SettingsController(ISettingsService settingsService, ILicenseService licenseService, ITimeZoneService timeZoneService)
        {
            _settingsService = settingsService;
            _licenseService = licenseService;
            _timeZoneService = timeZoneService;
        }

        /// <summary>
        ///     Get all Settings categories
        /// </summary>
        /// <param name="queryOptions">OData query</param>
        [HttpGet, UiPathApiAuthorize("Settings.View")]
        [ResponseType(typeof(PageResult<SettingsDto>))]
        public PageResult<SettingsDto> GetSettings(ODataQueryOptions<SettingsDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            // Settings are keyed by string, so the wrapper and the call below take string type
            // arguments.
            var queryResult = _settingsService.FindAll(new UIODataQueryOptions<SettingsDto, string>(queryOptions));

            PreserveOdataExpandMembers<SettingsDto, string>(queryOptions, queryResult.Data);
            return queryResult.ToPageResult();
        }

        /// <summary>
        ///     Gets settings for the specified key
        /// </summary>
        /// <param name="key">Setting key</param>
        [ODataRoute("Settings({key})")]
        [HttpGet, UiPathApiAuthorize("Settings.View")]
        [ResponseType(typeof(SettingsDto))]
        public string GetSettings(string key)
        {
            // The key is bound without FromODataUri, so it can still carry quote marks. 'Abc' and
            // "Abc" both become Abc, and every leading and trailing quote of either kind is
            // removed.
            key = key.Trim('\'','"');
            return _settingsService.GetSettingValue(key);
        }

        /// <summary>
        ///     Updates a setting
        /// </summary>
        /// <param name="key">Setting category</param>
        /// <param name="updatedSetting">Setting information</param>
        [HttpPut, UiPathApiAuthorize("Settings.Edit"), ValidateModel]
        [ResponseType(typeof(SettingsDto))]
        [UiAudit(Component = AuditComponent.Config, Action = AuditAction.Updated)]
        public async Task<IHttpActionResult> Put([FromODataUri] string key, SettingsDto updatedSetting)
        {
            // The scope is forced to Tenant whatever the client sent, so this endpoint only writes
            // tenant-level values.
            updatedSetting.Scope = SettingScopes.Tenant;

            await _settingsService.UpdateAsync(updatedSetting);

            return Ok();
        }

        /// <summary>
        ///     Updates the value for multiple settings in bulk
        /// </summary>
        [HttpPost, UiPathApiAuthorize("Settings.Edit")]
        [ResponseType(typeof(SettingsDto))]
        [UiAudit(Component = AuditComponent.Config, Action = AuditAction.Updated)]
        public async Task<IHttpActionResult> UpdateBulk(ODataActionParameters updateBulkParameters)
        {
            // A body with no "settings" entry throws. An empty list, or a list of the wrong type,
            // gets 400 below.
            if (!updateBulkParameters.TryGetValue("settings", out var settingsObject))
                throw new ArgumentNullException(nameof(updateBulkParameters));

            // The as cast yields null for a value of another type, which leads to the BadRequest.
            var settings = settingsObject as IEnumerable<SettingsDto>;
            if (settings == null || !settings.Any()) return BadRequest(Resources.NoSelection);
            // Each setting is awaited in order. If a later one throws, the earlier ones have
            // already been passed to the service.
            foreach (var setting in settings)
            {
                setting.Scope = SettingScopes.Tenant;

                await _settingsService.UpdateAsync(setting);
            }

            return Ok();
        }

        /// <summary>
        ///     Gets service urls and configuration
        /// </summary>
        [HttpGet]
        [ResponseType(typeof(Dictionary<string, string>))]
        public async Task<IHttpActionResult> GetServicesSettings()
        {
            // There is no permission attribute on this action. A request without the license
            // header gets 400 before the service is called.
            if (!Request.Headers.Contains(_licenseHeader)) return BadRequest(Resources.MissingLicenseKey);
            // If the header has several values, only the first is used.
            var licenseKey = Request.Headers.GetValues(_licenseHeader).FirstOrDefault();
            // GetLeftPart(Authority) keeps the scheme, the host and any non-default port, and
            // drops the path and query.
            var settingsDictionary = await _settingsService.GetServicesSettingsAsync(licenseKey, Request.RequestUri.GetLeftPart(UriPartial.Authority));

            return Ok(settingsDictionary);
        }

        /// <summary>
        ///     Gets web urls and configuration
        /// </summary>
        [HttpGet]
        [ResponseType(typeof(Dictionary<string, string>))]
        public async Task<Dictionary<string, string>> GetWebSettings()
        {
            return await _settingsService.GetWebSettingsAsync(Request.RequestUri.GetLeftPart(UriPartial.Authority));
        }

        /// <summary>
        ///     Gets the authentication settings
        /// </summary>
        [HttpGet]
        [ResponseType(typeof(Dictionary<string, string>))]
        public Dictionary<string, string> GetAuthenticationSettings()
        {
            return _settingsService.GetAuthenticationSettings();
        }

        /// <summary>
        ///     Gets the execution settings configuration for a specific scope
        /// </summary>
        /// <param name="scope">The scope for which to get configuration information</param>
        [HttpGet, UiPathApiAuthorize("Settings.Edit", "Robots.Create", "Robots.Edit")]
        [ResponseType(typeof(ExecutionSettingsConfiguration))]
        public async Task<IHttpActionResult> GetExecutionSettingsConfiguration([FromODataUri] int scope)
        {
            // Any int is cast to the enum, including values that have no named member.
            var configuration = await _settingsService.GetExecutionSettingsConfiguration((ExecutionSettingsConfigScope)scope);
            return Ok(configuration);
        }

        /// <summary>
        ///     Get database connection string
        /// </summary>
        [HttpGet, UiPathApiAuthorize("Settings.View")]
        [ResponseType(typeof(string))]
        public IHttpActionResult GetConnectionString()
        {
            var connectionString = _settingsService.GetConnectionString();

            return Ok(connectionString);
        }
        
        /// <summary>
        /// Upload a new license
        /// </summary>
        [HttpPost, UiPathApiAuthorize("Settings.Create", "Settings.Edit")]
        [UiAudit(Component = AuditComponent.License, Action = AuditAction.Uploaded, PersistWithoutChanges = true)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> UploadLicense()
        {
            // The upload is read from HttpContext.Current, not the Web API request message, so it
            // expects a form post with files.
            var requestFiles = HttpContext.Current.Request.Files;
            // Select is lazy, so FirstOrDefault reads only the first file's stream. If no file was
            // posted, null is passed to SetLicense.
            var licenseString = requestFiles.AllKeys
                .Select(key => new System.IO.StreamReader(requestFiles.Get(key).InputStream).ReadToEnd())
                .FirstOrDefault();

            await _licenseService.SetLicense(licenseString);
            return Ok();
        }

        /// <summary>
        ///     Gets the license info
        /// </summary>
        [HttpGet]
        [ResponseType(typeof(LicenseDto))]
        public IHttpActionResult GetLicense()
        {
            var license = _licenseService.GetLicenseInfo();
            return Ok(license);
        }

        /// <summary>
        ///     Returns a list of all known time zones, their display names and the current date/time in that time zone.
        /// </summary>
        [HttpGet]
        [ResponseType(typeof(ListResultDto<NameValueDto>))]
        public async Task<IHttpActionResult> GetTimezones()
        {
            return Ok(_timeZoneService.GetTimezones());
        }
    }
}
