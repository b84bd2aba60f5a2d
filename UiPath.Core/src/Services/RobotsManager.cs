using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.Runtime.Caching;
using UiPath.Core.Extensions;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;

namespace UiPath.Core.Services
{
    /// <summary>
    /// Robots; robots calling the server are found by key or licence key in any tenant.
    /// </summary>
    public class RobotsManager : EntityManager<UiRobot>
    {
        private const string LoginContextCacheName = "RobotLoginContexts";
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ICacheManager _cacheManager;

        public RobotsManager(IUiPathRepository<UiRobot> repository, IUnitOfWorkManager unitOfWorkManager, ICacheManager cacheManager)
            : base(repository)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _cacheManager = cacheManager;
        }

        /// <summary>
        /// Always tracked: the robot's DTO maps its environments, whose robots lazy loading cannot
        /// load into untracked entities.
        /// </summary>
        public override Task<UiRobot> GetInstanceAsync(long id, string[] expandProperties = null, bool asNoTracking = true, bool changeTracking = false)
        {
            return base.GetInstanceAsync(id, expandProperties, false, true);
        }

        /// <summary>
        /// The robot with the key in any tenant and organization unit, or null.
        /// </summary>
        public async Task<UiRobot> GetByKeyAsync(string robotKey)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            using (_unitOfWorkManager.Current.SetOrganizationUnitId(null))
            {
                return await FindAll().FirstOrDefaultAsync(r => r.Key == robotKey);
            }
        }

        /// <summary>
        /// The robot's context, kept in the cache until its tenant's cache is reset; null for an
        /// unknown key.
        /// </summary>
        public async Task<RobotLoginContext> GetRobotLoginContextAsync(string robotKey)
        {
            var cache = _cacheManager.GetCache(LoginContextCacheName);
            if (robotKey != null && cache.GetOrDefault(robotKey) is RobotLoginContext cached)
            {
                return cached;
            }

            var context = (await GetContextsAsync(r => r.Key == robotKey)).FirstOrDefault();
            if (context != null)
            {
                cache.Set(robotKey, context);
            }

            return context;
        }

        public async Task<IEnumerable<RobotLoginContext>> GetRobotLoginContextByLicenseKeyAsync(string licenseKey)
        {
            return await GetContextsAsync(r => r.LicenseKey == licenseKey);
        }

        /// <summary>
        /// The tenant, licence key and machine of the first of the robots found, or null.
        /// </summary>
        public async Task<RobotLoginContext> GetRobotTargetDetailsByRobotKeysAsync(IEnumerable<string> robotKeys)
        {
            var keys = robotKeys.ToList();
            return (await GetContextsAsync(r => keys.Contains(r.Key))).FirstOrDefault();
        }

        private async Task<List<RobotLoginContext>> GetContextsAsync(System.Linq.Expressions.Expression<System.Func<UiRobot, bool>> predicate)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            using (_unitOfWorkManager.Current.SetOrganizationUnitId(null))
            {
                return await FindAll().Where(predicate).Select(r => new RobotLoginContext
                {
                    RobotId = r.Id,
                    RobotKey = r.Key,
                    LicenseKey = r.LicenseKey,
                    MachineName = r.MachineName,
                    TenantId = r.TenantId,
                    OrganizationUnitId = r.OrganizationUnitId,
                    UserName = r.UserName
                }).ToListAsync();
            }
        }

        /// <summary>
        /// Forgets the cached contexts of the tenant's robots, so their next call is checked again.
        /// </summary>
        public Task ResetAuthenticationCacheForTenant(int tenantId)
        {
            var cache = _cacheManager.GetCache(LoginContextCacheName);
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                foreach (var key in FindAll().Select(r => r.Key).ToList())
                {
                    cache.Remove(key);
                }
            }

            return Task.CompletedTask;
        }
    }
}
