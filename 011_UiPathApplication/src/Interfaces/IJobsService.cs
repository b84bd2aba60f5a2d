/*
 * Job contract: paged queries, single lookup, starting jobs from start information, stopping by
 * key, and per-state counts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Application.Dto;
using UiPath.Core.Enums;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IJobsService : IApplicationService, ITransientDependency, ICountStatService
    {
        QueryResult<JobDto> FindAll(IQueryOptions<JobDto, long> queryOption);

        Task<JobDto> GetInstanceAsync(long key);

        /// <summary>
        /// Returns a collection because one start request can create several jobs.
        /// </summary>
        Task<IEnumerable<JobDto>> CreateJobsAsync(StartProcessDto startInfo);

        Task StopJobAsync(long key, StopStrategy strategy);

        /// <summary>
        /// Maps each job state to a count.
        /// </summary>
        Dictionary<JobState, int> GetJobsStats();
    }
}
