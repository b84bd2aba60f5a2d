/*
 * Application-service layer for jobs, sitting between callers and the job and release managers.
 * Starting a process validates the release, builds start arguments from the request and the stored
 * release, and runs a container-resolved start job. Queries read jobs with the soft-delete filter
 * switched off, so deleted rows appear as well, and map entities to DTOs. Stopping and statistics
 * work straight on the jobs manager's query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.AutoMapper;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Timing;
using AutoMapper.QueryableExtensions;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Interfaces;
using UiPath.Application.Resources;
using UiPath.Core;
using UiPath.Core.BackgroundJobs;
using UiPath.Core.Enums;
using UiPath.Core.Exceptions;
using UiPath.Core.Extensions;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;
using UiPath.Core.Services;

namespace UiPath.Application.Services
{
    public class JobsService : UiPathAppServiceBase, IJobsService
    {
        private readonly JobsManager _jobsManager;
        private readonly ReleasesManager _releasesManager;

        public JobsService(JobsManager jobsManager, ReleasesManager releasesManager)
        {
            _jobsManager = jobsManager;
            _releasesManager = releasesManager;
        }
        public async Task<IEnumerable<JobDto>> CreateJobsAsync(StartProcessDto startInfo)
        {
            // Validation runs before the try block, so a missing release or process throws before
            // any container resolution happens.
            _releasesManager.ValidateReleaseAndProcessExistence(startInfo.ReleaseKey);
            StartProcessJob startProcess = null;
            try
            {
                var release = _releasesManager.GetInstance(r => r.Key.ToString() == startInfo.ReleaseKey);
                StartProcessArgs args = ModelFactory.CreateModelFor(startInfo, release);
                // The start job comes from the IoC container, so the finally block hands it back
                // to the container once the call ends or fails.
                startProcess = IocManager.Instance.Resolve<StartProcessJob>();
                // ToList materializes the mapped DTOs before the finally block runs, so no mapping
                // happens after the start job is released.
                return (await startProcess.ExecuteAsync(args)).Select(ModelFactory.CreateModelFor).ToList();
            }
            finally
            {
                IocManager.Instance.Release(startProcess);
            }
        }

        public QueryResult<JobDto> FindAll(IQueryOptions<JobDto, long> queryOptions)
        {
            using (UnitOfWorkManager.Current.DisableFilter("SoftDelete"))
            {
                // The projection is built on the query, and the query options choose which
                // navigation properties are expanded into the DTO.
                IQueryable<JobDto> jobs = _jobsManager.FindAll()
                    .ProjectTo<JobDto>(null, queryOptions.GetExpandProperties());

                // The page and the total count are two separate evaluations of the same projected
                // query, so the count comes from the query options' own GetCount rather than from
                // the page size.
                var list = queryOptions.GetList(jobs);

                int count = queryOptions.GetCount(jobs);

                // Times are passed through the ABP Clock so every returned timestamp follows the
                // configured clock provider's DateTime kind; null start or end times stay null.
                list.ForEach(dto =>
                {
                    if (dto.StartTime != null)
                        dto.StartTime = Clock.Normalize(dto.StartTime.Value);
                    if (dto.EndTime != null)
                        dto.EndTime = Clock.Normalize(dto.EndTime.Value);
                    dto.CreationTime = Clock.Normalize(dto.CreationTime);
                });

                return new QueryResult<JobDto>(list, count);
            }
        }

        public async Task<JobDto> GetInstanceAsync(long key)
        {
            // Deleted jobs stay readable by key, and the organization unit id on the unit of work
            // is set to null for the duration of the lookup.
            using (UnitOfWorkManager.Current.DisableFilter("SoftDelete"))
            using (UnitOfWorkManager.Current.SetOrganizationUnitId(null))
            {
                // Robot and Release are loaded along with the job so the factory can fill their
                // details into the DTO.
                UiJob job = await _jobsManager.GetInstanceAsync(key, new[] { "Robot", "Release" }, false);
                return ModelFactory.CreateModelFor(job);
            }
        }

        public async Task StopJobAsync(long key, StopStrategy strategy)
        {
            var job = _jobsManager.FindAll().FirstOrDefault(j => j.Id == key);

            // An unknown id ends with a localized not-found error before any stop request is made.
            if (job == null)
                throw new NotFoundException(L(RobotsServiceMessages.JobDoesNotExist));

            await _jobsManager.BatchStopJobs(Guid.Empty, strategy, job);
        }

        public async Task<long> CountAsync()
        {
            return await _jobsManager.CountAsync();
        }

        public Dictionary<JobState, int> GetJobsStats()
        {
            // Grouping and counting by state run in the query, so only one row per state comes
            // back.
            var result = _jobsManager
                .FindAll()
                .GroupBy(j => j.State)
                .Select(j => new { state = j.Key, count = j.Count() });

            // Only these three states are reported, and each starts at zero so that a state with
            // no jobs still shows up; for example, 3 running and 2 pending jobs give Running 3,
            // Stopped 0 and Faulted 0.
            Dictionary<JobState, int> jobs = new Dictionary<JobState, int>
            {
                { JobState.Running, 0 },
                { JobState.Stopped, 0 },
                { JobState.Faulted, 0 }
            };

            foreach (var job in result)
            {
                // Counts for any other state are dropped.
                if (jobs.ContainsKey(job.state))
                    jobs[job.state] = job.count;
            }

            return jobs;
        }
    }
}
