/*
 * Licensing contract: set license data, read license info, acquire and release licenses by robot
 * key, and check robots in bulk.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Application.Dto.License;
using UiPath.Core.Enums;

namespace UiPath.Application.Interfaces
{
    public interface ILicenseService : IApplicationService, ITransientDependency
    {
        Task SetLicense(string licenseData);

        LicenseDto GetLicenseInfo();

        Task<bool> AcquireAsync(string robotKey);

        Task ReleaseAsync(string robotKey);

        Task UpdateRobotLicenseTypeAsync(long robotId, RobotType type, int tenantId);

        /// <summary>
        /// Returns a flag per robot id that tells whether that robot holds a license.
        /// </summary>
        Task<Dictionary<long, bool>> HaveLicensesAsync(IEnumerable<long> robotIds);
    }
}
