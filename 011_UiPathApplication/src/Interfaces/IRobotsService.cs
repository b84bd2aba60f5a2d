/*
 * Robot contract: CRUD, paged queries, robot mappings, machine name resolution, connection data,
 * and robot login contexts.
 */
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Robots;
using UiPath.Core.Model;

namespace UiPath.Application.Interfaces
{
    public interface IRobotsService : IAuditedService<long>, ICountStatService
    {
        /// <summary>
        /// maskKey defaults to true, so callers must pass false to request the unmasked key.
        /// </summary>
        Task<RobotDto> GetInstanceAsync(long id, bool maskKey = true);

        /// <summary>
        /// revealAdminInfo is required here and controls whether admin information is included.
        /// </summary>
        QueryResult<RobotDto> FindAll(Core.Model.Query.IQueryOptions<RobotDto, long> queryOptions, bool revealAdminInfo);

        Task<RobotDto> CreateAsync(RobotDto robot);

        Task UpdateAsync(RobotDto robot);

        Task DeleteAsync(long id);

        Task<IEnumerable<RobotDetailsDto>> GetMappingsForAsync(string licenseKey, string machineName);

        string GetRobotMachineName(WindowsIdentity identity);

        ConnectionData GetConnectionData(int tenantId, string machineName);

        /// <summary>
        /// Returns machine name to license key pairs as a string dictionary.
        /// </summary>
        Dictionary<string, string> GetMachineNameToLicenseKeyMappings();

        Task<RobotLoginContext> GetRobotLoginContextAsync(string robotKey);

        Task<IEnumerable<RobotLoginContext>> GetRobotLoginContextByLicenseKeyAsync(string licenseKey);
    }
}
