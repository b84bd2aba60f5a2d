/*
 * Settings contract: builds service, web and authentication settings, execution settings for a
 * scope, paged queries, single values, updates, synchronization and the connection string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Application.Dto;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;
using UiPath.Core.Settings;

namespace UiPath.Application.Interfaces
{
    public interface ISettingsService : IApplicationService, ITransientDependency
    {
        /// <summary>
        /// Both settings builders take a default URL, and the services variant also takes a license
        /// key.
        /// </summary>
        Task<Dictionary<string, string>> GetServicesSettingsAsync(string licenseKey, string defaultUrl);

        Task<Dictionary<string, string>> GetWebSettingsAsync(string defaultUrl);

        Dictionary<string, string> GetAuthenticationSettings();

        Task<ExecutionSettingsConfiguration> GetExecutionSettingsConfiguration(ExecutionSettingsConfigScope scope);

        /// <summary>
        /// Settings are queried with string keys rather than numeric ids.
        /// </summary>
        QueryResult<SettingsDto> FindAll(IQueryOptions<SettingsDto, string> queryOption);

        string GetSettingValue(string settingName);

        Task UpdateAsync(SettingsDto dto);

        Task SynchronizeAppSettingsAsync();

        string GetConnectionString();
    }
}
