/*
 * Provides environment CRUD, robot membership and OData-style listing on top of
 * EnvironmentsManager, with RobotsManager and ReleasesManager used for cross-entity queries.
 * Listings project entities to DTOs inside the query and take both the page and the count from the
 * same projected queryable. Membership changes are passed straight to the manager.
 * HasDeploymentConflicts reads robots, their environments and releases to decide whether a process
 * is already deployed to any environment linked through shared robots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.OData.Query;
using AutoMapper.QueryableExtensions;
using Abp.Application.Services.Dto;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Factory;
using UiPath.Core.Model.Query;
using UiPath.Application.Interfaces;
using UiPath.Core.Helpers;
using UiPath.Core.Model;
using UiPath.Core.Services;

namespace UiPath.Application.Services
{
    public class EnvironmentsService : UiPathAppServiceBase, IEnvironmentsService, IAuditedService<long>, ICountStatService
    {
        private readonly EnvironmentsManager _environmentsManager;
        private readonly RobotsManager _robotsManager;
        private readonly ReleasesManager _releasesManager;

        public EnvironmentsService(EnvironmentsManager environmentsManager, RobotsManager robotsManager, ReleasesManager releasesManager)
        {
            _environmentsManager = environmentsManager;
            _robotsManager = robotsManager;
            _releasesManager = releasesManager;
        }

        public async Task<EnvironmentDto> CreateAsync(EnvironmentDto dto)
        {
            var env = ModelFactory.Parse(dto);
            env = await _environmentsManager.CreateAsync(env);
            return ModelFactory.CreateModelFor(env);
        }

        public async Task UpdateAsync(EnvironmentDto dtoEnv)
        {
            var dbEnv = await _environmentsManager.GetInstanceAsync(dtoEnv.Id);
            // The stored entity is loaded first so the DTO is parsed onto it, not into a new
            // entity.
            var env = ModelFactory.Parse(dtoEnv, dbEnv);
            await _environmentsManager.UpdateAsync(env);
        }

        public async Task DeleteAsync(long id)
        {
            await _environmentsManager.DeleteAsync(id);
        }

        public async Task<EntityDto<long>> GetInstanceAsync(long id)
        {
            var dbEnv = await _environmentsManager.GetInstanceAsync(id);
            return ModelFactory.CreateModelFor(dbEnv);
        }

        public QueryResult<EnvironmentDto> FindAll(IQueryOptions<EnvironmentDto, long> queryOptions)
        {
            // The projection receives the query's expand properties, so only requested navigation
            // members are filled. The list and the count are both derived from this one projected
            // query.
            var queryableEnvironments = _environmentsManager
                                    .FindAll()
                                    .ProjectTo<EnvironmentDto>(null, queryOptions.GetExpandProperties());
            var environments = queryOptions.GetList(queryableEnvironments);
            var count = queryOptions.GetCount(queryableEnvironments);

            return new QueryResult<EnvironmentDto>(environments, count);
        }

        public QueryResult<RobotDto> GetRobotsForEnvironment(long id, IQueryOptions<RobotDto, long> queryOptions)
        {
            // Ordering by the boolean descending puts robots in environment id first (true sorts
            // before false), then sorts by name within each group. Robots outside the environment
            // are still returned.
            var queryableRobotDtos = _robotsManager.FindAll()
                                                   .OrderByDescending(robot => robot.Environments.Any(env => env.Id == id))
                                                   .ThenBy(robot => robot.Name)
                                                   .ProjectTo<RobotDto>();
            var robotDtos = queryOptions.ApplyTo(queryableRobotDtos, AllowedQueryOptions.None).ToList();
            // The count comes from the unpaged projected query, so it covers all robots, not just
            // the returned page.
            var count = queryOptions.GetCount(queryableRobotDtos);

            return new QueryResult<RobotDto>(robotDtos, count);
        }

        public async Task<IList<long>> GetRobotIdsForEnvironment(long environmentId)
        {
            // Filtering on Id before SelectMany flattens only that environment's robots into their
            // ids.
            return await _environmentsManager.ExecuteQueryAsync(_environmentsManager.FindAll().Where(e => e.Id == environmentId).SelectMany(e => e.Robots).Select(r => r.Id));
        }

        public async Task AddRobotToEnvironment(long environmentId, long robotId)
        {
            await _environmentsManager.AddRobotToEnvironment(environmentId, robotId);
        }

        public async Task SetRobotsToEnvironment(long environmentId, IEnumerable<long> addedRobotIds, IEnumerable<long> removedRobotIds)
        {
            await _environmentsManager.SetRobotsToEnvironment(environmentId, addedRobotIds, removedRobotIds);
        }

        public async Task RemoveRobotFromEnvironment(long environmentId, long robotId)
        {
            await _environmentsManager.RemoveRobotFromEnvironment(environmentId, robotId);
        }

        /// <summary>
        /// Collects every environment that shares a robot with envId, and returns true as soon as
        /// one of them has a release whose ProcessKey equals processId. For example, if environment
        /// 5 has robot A (in 5 and 7) and robot B (in 5), the set is {5, 7}, and a release of the
        /// process in 7 returns true. No robots, or no such release, returns false.
        /// </summary>
        public bool HasDeploymentConflicts(string processId, long envId)
        {
            var robots = _robotsManager.FindAll(new[] { "Environments" }, false).Where(r => r.Environments.Any(env => env.Id == envId)).ToList();
            var aggregatedEnv = new List<EnvironmentDto>();
            robots.ForEach(pi =>
            {
                // Only environments whose Id is not yet collected are added, so an environment
                // shared by several robots appears once.
                var env = pi.Environments.Where(env2 => aggregatedEnv.All(e => e.Id != env2.Id)).AsQueryable().ProjectTo<EnvironmentDto>().ToList();
                aggregatedEnv.AddRange(env);
            });

            foreach (var env in aggregatedEnv)
            {
                // Each environment's releases are listed in memory before the ProcessKey
                // comparison.
                if (_releasesManager.FindAll().Where(release => release.EnvironmentId == env.Id).ToList().Any(release => release.ProcessKey == processId))
                {
                    return true;
                }
            }
            return false;
        }

        public async Task<long> CountAsync()
        {
            return await _environmentsManager.CountAsync();
        }

        public string GetNamePropertyOfDto()
        {
            return ExpressionHelpers.GetPropertyName<EnvironmentDto, string>(dto => dto.Name);
        }
    }
}
