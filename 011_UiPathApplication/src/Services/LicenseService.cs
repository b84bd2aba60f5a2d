/*
 * Application-service layer for licensing, combining the license manager with the robot store.
 * Reading license info builds a DTO that holds the licensed allowances plus the robots counted
 * against them, using a different counting method for concurrent licenses, for HD robots and for
 * the default case. Acquiring and releasing a robot's license first find the robot by key and
 * switch the unit of work to the robot's tenant. A change event is raised only when the manager
 * reports success. Changing a licensed robot's type releases its license and then acquires it
 * again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Application.Dto.License;
using UiPath.Application.Interfaces;
using UiPath.Core;
using UiPath.Core.Enums;
using UiPath.Core.Exceptions;
using UiPath.Core.Model.License;
using UiPath.Core.Services.Licenses;
using UiPath.Core.Services;

namespace UiPath.Application.Services
{
    public class LicenseService : UiPathAppServiceBase, ILicenseService
    {
        private readonly LicenseManager _licenseManager;
        private readonly RobotsManager _robotsManager;

        public LicenseService(LicenseManager licenseManager, RobotsManager robotsManager)
        {
            _licenseManager = licenseManager;
            _robotsManager = robotsManager;
        }

        public async Task SetLicense(string licenseData)
        {
            await _licenseManager.SetLicenseAsync(licenseData);
        }

        public LicenseDto GetLicenseInfo()
        {
            LicenseModel licenseInfo = _licenseManager.GetLicense();
            var licenseDto = new LicenseDto();

            // With no stored license the caller gets an empty DTO with none of the allowance or
            // count fields set.
            if (licenseInfo == null)
                return licenseDto;

            // The organization unit filter is disabled so robots and licenses from every
            // organization unit are counted.
            using (UnitOfWorkManager.Current.DisableFilter("MustHaveOrganizationUnit"))
            {
                if (licenseInfo.Concurrent)
                {
                    // In concurrent mode the count is the number of robot licenses held for each
                    // robot type.
                    var result = _licenseManager
                        .FindAllRobotLicenses()
                        .GroupBy(x => x.RobotType)
                        .Select(x => new { x.Key, Count = x.Count() })
                        .ToDictionary(x => x.Key, x => x.Count);

                    foreach (var key in result.Keys)
                    {
                        licenseDto.ConcurrentRobots[key] = result[key];
                    }
                }
                else
                {
                    // With HD robots enabled, defined robots are the raw number of robot records
                    // of each type.
                    if (ConfigurationReader.AreHDRobotsEnabled)
                    {
                        var result = _robotsManager
                        .FindAll()
                        .GroupBy(x => x.Type)
                        .Select(x => new { x.Key, Count = x.Count() })
                        .ToDictionary(x => x.Key, x => x.Count);
                        foreach (var key in result.Keys)
                        {
                            licenseDto.DefinedRobots[key] = result[key];
                        }
                    }
                    else
                    {
                        // Otherwise each robot is reduced to an identifier. Unattended and
                        // AttendedProd robots use the machine name. Other types use the user name,
                        // prefixed with the machine name and a backslash unless the name already
                        // holds a backslash. For example, "DOM\ann", "dom\ann" and "bob" on
                        // machine M1 become "DOM\ann", "dom\ann" and "M1\bob".
                        var result = _robotsManager
                            .FindAll()
                            .GroupBy(robot => robot.Type)
                            .Select(group =>
                            new
                            {
                                RobotType = group.Key,
                                Identifiers = group.Select(robot => (robot.Type == RobotType.Unattended || robot.Type == RobotType.AttendedProd ? robot.MachineName : ((robot.UserName.Contains("\\") ? "" : robot.MachineName + "\\") + robot.UserName))).ToList()
                            })
                            .ToDictionary(x => x.RobotType, x => new RobotsLicenseFieldValue()
                            {
                                Identifiers = x.Identifiers.ToList()
                            });
                        foreach (var key in result.Keys)
                        {
                            var fieldValue = result[key];
                            // Identifiers are counted once each, ignoring case under the current
                            // culture, so the example above counts 2.
                            fieldValue.Count = fieldValue.Identifiers.Distinct(System.StringComparer.CurrentCultureIgnoreCase).Count();
                            licenseDto.DefinedRobots.SetValue(key, fieldValue);
                        }
                    }
                }
            }

            // The allowances copy the license fields onto robot types in this fixed pairing, so
            // NonProduction comes from Attended and AttendedProd comes from Free.
            licenseDto.AllowedRobots[RobotType.NonProduction] = licenseInfo.Attended;
            licenseDto.AllowedRobots[RobotType.Unattended] = licenseInfo.Unattended;
            licenseDto.AllowedRobots[RobotType.Development] = licenseInfo.Dev;
            licenseDto.AllowedRobots[RobotType.AttendedProd] = licenseInfo.Free;
            licenseDto.Concurrent = licenseInfo.Concurrent;
            // The license stores an unregistered flag, so it is inverted here.
            licenseDto.IsRegistered = !licenseInfo.Unregistred;
            licenseDto.ExpireDate = licenseInfo.ExpireDate;

            return licenseDto;
        }

        public async Task<bool> AcquireAsync(string robotKey)
        {
            var robot = await _robotsManager.GetByKeyAsync(robotKey);

            if (robot == null)
                throw new NotFoundException(typeof(Core.Model.UiRobot));

            // The tenant id is switched to the robot's tenant before acquiring, so the license
            // manager works within that tenant.
            UnitOfWorkManager.Current.SetTenantId(robot.TenantId);

            // The change event fires only when the acquire succeeds, and the result goes back to
            // the caller.
            bool success = await _licenseManager.AcquireAsync(robot);

            if (success)
            {
                _licenseManager.TriggerLicenseChangeEvent(robot, true);
            }

            return success;
        }

        public async Task ReleaseAsync(string robotKey)
        {
            var robot = await _robotsManager.GetByKeyAsync(robotKey);

            if (robot == null)
                throw new NotFoundException(typeof(Core.Model.UiRobot));

            // As in acquire, tenant scoping follows the robot. A failed release raises no event
            // and reports nothing back.
            UnitOfWorkManager.Current.SetTenantId(robot.TenantId);

            bool success = await _licenseManager.ReleaseAsync(robot);

            if (success)
            {
                _licenseManager.TriggerLicenseChangeEvent(robot, false);
            }
        }

        public Task<Dictionary<long, bool>> HaveLicensesAsync(IEnumerable<long> robotIds)
        {
            return _licenseManager.HaveLicensesAsync(robotIds);
        }

        public async Task UpdateRobotLicenseTypeAsync(long robotId, RobotType type, int tenantId)
        {
            // Robots without a license are left untouched, because there is nothing to move to the
            // new type.
            bool hasLicense = await _licenseManager.HasLicenseAsync(robotId);
            if (hasLicense)
            {
                // A minimal robot carrying only id, new type and tenant is enough for the
                // manager's release and acquire calls.
                Core.Model.UiRobot robot = new Core.Model.UiRobot
                {
                    Id = robotId,
                    Type = type,
                    TenantId = tenantId
                };

                // The release happens first, and the license is acquired again under the new type
                // only if that release succeeded.
                bool success = await _licenseManager.ReleaseAsync(robot);
                if (success)
                {
                    success = await _licenseManager.AcquireAsync(robot);
                    // If the new type cannot get a license, the robot is left without one and a
                    // license-removed event is raised; a successful reacquire raises no event.
                    if (!success)
                    {
                        _licenseManager.TriggerLicenseChangeEvent(robot, false);
                    }
                }
            }
        }
    }
}
