using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Services;
using Abp.Events.Bus;
using UiPath.Core.Exceptions;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.License;

namespace UiPath.Core.Services.Licenses
{
    /// <summary>
    /// The server's licence and the robots' licences. A licence is signed by its issuer and this
    /// build holds no key to check one with: none is ever accepted, so no licence is installed
    /// and no robot can acquire one. Reading and releasing the robots' licences works as stored.
    /// </summary>
    public class LicenseManager : DomainService
    {
        private readonly IRobotLicensesRepository _robotLicensesRepository;

        public IEventBus EventBus { get; set; } = NullEventBus.Instance;

        public LicenseManager(IRobotLicensesRepository robotLicensesRepository)
        {
            _robotLicensesRepository = robotLicensesRepository;
        }

        /// <summary>
        /// The installed licence, or null: no licence can be verified here.
        /// </summary>
        public virtual LicenseModel GetLicense()
        {
            return null;
        }

        /// <summary>
        /// Refuses the licence: its signature cannot be verified.
        /// </summary>
        public virtual Task SetLicenseAsync(string licenseData)
        {
            throw new BadRequestException("The license is not valid.");
        }

        /// <summary>
        /// Claims a licence for the robot; without a valid installed licence none is granted.
        /// </summary>
        public virtual Task<bool> AcquireAsync(UiRobot robot)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Frees the robot's licence; false when it held none.
        /// </summary>
        public virtual async Task<bool> ReleaseAsync(UiRobot robot)
        {
            var licenses = await _robotLicensesRepository.GetAll().Where(l => l.RobotId == robot.Id).ToListAsync();
            foreach (var license in licenses)
            {
                await _robotLicensesRepository.DeleteAsync(license);
            }

            return licenses.Any();
        }

        public virtual Task<bool> HasLicenseAsync(long robotId)
        {
            return _robotLicensesRepository.GetAll().AnyAsync(l => l.RobotId == robotId);
        }

        /// <summary>
        /// For each robot id, whether the robot holds a licence.
        /// </summary>
        public virtual async Task<Dictionary<long, bool>> HaveLicensesAsync(IEnumerable<long> robotIds)
        {
            var ids = robotIds.ToList();
            var licensed = await _robotLicensesRepository.GetAll().Where(l => ids.Contains(l.RobotId)).Select(l => l.RobotId).ToListAsync();
            return ids.Distinct().ToDictionary(id => id, id => licensed.Contains(id));
        }

        public IQueryable<RobotLicenseInfo> FindAllRobotLicenses()
        {
            return _robotLicensesRepository.GetAll().Select(l => new RobotLicenseInfo { RobotId = l.RobotId, RobotType = l.Robot.Type });
        }

        public void TriggerLicenseChangeEvent(UiRobot robot, bool hasLicense)
        {
            EventBus.Trigger(new RobotLicenseChangedEventData { RobotId = robot.Id, TenantId = robot.TenantId, HasLicense = hasLicense });
        }
    }
}
