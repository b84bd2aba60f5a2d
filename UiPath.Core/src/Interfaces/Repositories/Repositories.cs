/*
 * Declares the stores for queues and their items and processing records, heartbeats, releases,
 * tenants, login attempts, organization units, licenses, and the database status check. Most build
 * on IUiPathRepository and add only the operations their data needs. The heartbeat and status
 * contracts stand on their own.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Organizations;
using UiPath.Core.Model;
using UiPath.Core.Model.Heartbeat;
using UiPath.Core.Model.License;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Queues;

namespace UiPath.Core.Interfaces.Repositories
{
    public interface IQueueItemsRepository : IUiPathRepository<UiQueueItem>
    {
        /// <summary>
        /// Claims the next new item of the queue for the robot, or null when none is ready.
        /// </summary>
        Task<UiQueueItem> GetNextItemAsync(UiQueueDefinition queueDefinition, Guid robotKey, long? jobId);

        /// <summary>
        /// Takes the item to send back and an optional job id, matching the optional job id of
        /// GetNextItemAsync.
        /// </summary>
        Task<UiQueueItem> ResubmitItem(UiQueueItem item, long? jobId);

        Task<IQueryable<UiQueueItem>> GetAncestorsAsync(long queueItemId);

        Task UpdateUncompletedItems(int inProgressMaxTime);
    }

    public interface IQueueDefinitionsRepository : IUiPathRepository<UiQueueDefinition>
    {
    }

    public interface IQueueProcessingRecordsRepository : IUiPathRepository<UiQueueProcessingRecord>
    {
        /// <summary>
        /// The report calculations take no arguments and return only a Task, so the period each one
        /// covers is decided by the implementation.
        /// </summary>
        Task CalculateMinuteReports();

        Task CalculateHourReports();

        Task CalculateDaysReports();

        Task CalculateAllReports();
    }

    /// <summary>
    /// Not a generic entity repository. ITransientDependency has the framework's container create a
    /// new instance for each resolve.
    /// </summary>
    public interface IHeartbeatRepository : ITransientDependency
    {
        /// <summary>
        /// Looks up by the robot key as a string and the job key as a Guid. UpdateStatesAsync then
        /// writes robot and job state using that data.
        /// </summary>
        Task<HeartbeatData> GetHeartbeatDataAsync(string robotKey, Guid jobKey);

        Task UpdateStatesAsync(HeartbeatData heartbeat, RobotStatus robotStatus, UiJob job);
    }

    public interface IReleasesRepository : IUiPathRepository<UiRelease>
    {
        Task RemoveInactiveVersions(string packageId, string packVersion);
    }

    /// <summary>
    /// Tenants are keyed by int, unlike the long keys of every other generic store in this file.
    /// </summary>
    public interface IUiTenantRepository : IUiPathRepository<UiTenant, int>
    {
        void AddRoles(int tenantId);
    }

    public interface IUserLoginAttemptsRepository : IUiPathRepository<UserLoginAttempt>
    {
    }

    public interface IOrganizationUnitsRepository : IUiPathRepository<OrganizationUnit>
    {
        /// <summary>
        /// True when any organization-unit scoped table still has a row of the unit.
        /// </summary>
        Task<bool> HasDependentEntitiesAsync(long organizationUnitId);
    }

    /// <summary>
    /// The database health check.
    /// </summary>
    public interface IStatusRepository
    {
        /// <summary>
        /// Has no framework base and no dependency marker, unlike the heartbeat store.
        /// </summary>
        Task TestConnection();
    }

    public interface IRobotLicensesRepository : IUiPathRepository<UiRobotLicense>
    {
    }

    public interface IRobotLicenseLogsRepository : IUiPathRepository<UiRobotLicenseLog>
    {
    }
}
