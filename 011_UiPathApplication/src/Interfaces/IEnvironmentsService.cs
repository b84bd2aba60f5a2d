/*
 * Contract for environment CRUD and for managing which robots belong to an environment, by id or
 * paged query.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IEnvironmentsService : IAuditedService<long>, ICountStatService
    {
        Task<EnvironmentDto> CreateAsync(EnvironmentDto dto);

        Task UpdateAsync(EnvironmentDto dto);

        Task DeleteAsync(long id);

        QueryResult<EnvironmentDto> FindAll(IQueryOptions<EnvironmentDto, long> queryOptions);

        QueryResult<RobotDto> GetRobotsForEnvironment(long id, IQueryOptions<RobotDto, long> queryOptions);

        Task<IList<long>> GetRobotIdsForEnvironment(long environmentId);

        Task AddRobotToEnvironment(long environmentId, long robotId);

        /// <summary>
        /// Applies robot additions and removals to one environment in a single call, using separate
        /// id lists.
        /// </summary>
        Task SetRobotsToEnvironment(long environmentId, IEnumerable<long> addedRobotIds, IEnumerable<long> removedRobotIds);

        Task RemoveRobotFromEnvironment(long environmentId, long robotId);

        /// <summary>
        /// Checks synchronously whether deploying a process id to the environment would conflict.
        /// </summary>
        bool HasDeploymentConflicts(string processId, long envId);
    }
}
