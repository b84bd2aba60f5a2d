/*
 * ExecuteAsync picks robots through GetRobotsAsync and inserts one pending job per robot, all
 * sharing a new batch key, then returns the jobs with their database ids. Execute is the
 * background-job entry point. It finds the schedule with tenant and organization-unit filters off,
 * and stops if the schedule is missing or disabled. It then runs ExecuteAsync synchronously under
 * the schedule's tenant and organization unit, and completes the unit of work so the inserted jobs
 * are saved.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Threading;
using Abp.Timing;
using UiPath.Core.BackgroundJobs.Args;
using UiPath.Core.Enums;
using UiPath.Core.Exceptions;
using UiPath.Core.Extensions;
using UiPath.Core.Model;

namespace UiPath.Core.BackgroundJobs
{
    /// <summary>
    /// Creates the pending jobs of a release, one per robot, with one batch key; robots pick them
    /// up at their next heartbeat. Schedules run it as a background job.
    /// </summary>
    public class StartProcessJob : BackgroundJob<ScheduledStartProcessArgs>, ITransientDependency
    {
        private readonly IRepository<UiJob, long> _jobsRepository;
        private readonly IRepository<UiRobot, long> _robotsRepository;
        private readonly IRepository<UiProcessSchedule, long> _schedulesRepository;

        public StartProcessJob(IRepository<UiJob, long> jobsRepository, IRepository<UiRobot, long> robotsRepository, IRepository<UiProcessSchedule, long> schedulesRepository)
        {
            _jobsRepository = jobsRepository;
            _robotsRepository = robotsRepository;
            _schedulesRepository = schedulesRepository;
        }

        public async Task<IEnumerable<UiJob>> ExecuteAsync(StartProcessArgs args)
        {
            var robots = await GetRobotsAsync(args);
            // One key marks every job of this call; each job still gets its own Key.
            var batchKey = Guid.NewGuid();
            var jobs = new List<UiJob>();
            foreach (var robot in robots)
            {
                var job = new UiJob
                {
                    Key = Guid.NewGuid(),
                    State = JobState.Pending,
                    BatchExecutionKey = batchKey,
                    RobotId = robot.Id,
                    ReleaseId = args.Release.Id,
                    StartingScheduleId = args.StartingScheduleId,
                    TenantId = args.Release.TenantId,
                    OrganizationUnitId = args.Release.OrganizationUnitId
                };
                // Jobs are inserted one at a time so each gets its id. An empty robot list inserts
                // nothing and returns an empty list.
                job.Id = await _jobsRepository.InsertAndGetIdAsync(job);
                jobs.Add(job);
            }

            return jobs;
        }

        /// <summary>
        /// All: every robot of the release's environment; Specific: the robots named, which must
        /// be in it; otherwise the number asked for (at least one) of its robots.
        /// </summary>
        private async Task<List<UiRobot>> GetRobotsAsync(StartProcessArgs args)
        {
            // Only a query at this point; each branch below adds its own filter before it runs.
            var environmentRobots = _robotsRepository.GetAll().Where(r => r.Environments.Any(e => e.Id == args.Release.EnvironmentId));
            switch (args.Strategy)
            {
                case StartStrategies.All:
                    return await environmentRobots.ToListAsync();
                case StartStrategies.Specific:
                    // Null ids count as empty: then no robot matches, 0 equals 0, and an empty
                    // list is returned without error.
                    var ids = args.RobotIds ?? new List<long>();
                    var robots = await environmentRobots.Where(r => ids.Contains(r.Id)).ToListAsync();
                    // Distinct keeps repeated ids from causing false errors. For ids [3, 3, 5]
                    // with both robots present, 2 equals 2 and the check passes. For [3, 7] where
                    // robot 7 is outside the environment, 1 is not 2, and "7" is reported.
                    if (robots.Count != ids.Distinct().Count())
                    {
                        throw new BadRequestException("Some robots are not in the environment of the process.", string.Join(", ", ids.Except(robots.Select(r => r.Id))));
                    }

                    return robots;
                default:
                    // Ordering by Id picks the same robots each time for the same environment.
                    // Math.Max turns 0 or a negative count into one robot.
                    return await environmentRobots.OrderBy(r => r.Id).Take(Math.Max(args.NoOfRobots, 1)).ToListAsync();
            }
        }

        /// <summary>
        /// Starts the schedule's release on its robots (its strategy), as the schedule's tenant.
        /// </summary>
        public override void Execute(ScheduledStartProcessArgs args)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                UiProcessSchedule schedule;
                // With the filters off, the schedule is found by id in any tenant or unit. Release
                // and ExecutorRobots are included here so they are loaded before the filters come
                // back.
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MustHaveTenant, AbpDataFilters.MayHaveTenant))
                using (UnitOfWorkManager.Current.SetOrganizationUnitId(null))
                {
                    schedule = _schedulesRepository.GetAll().Include(s => s.Release).Include(s => s.ExecutorRobots).FirstOrDefault(s => s.Id == args.ScheduleId);
                }

                // Returns before Complete, so a missing or disabled schedule starts no jobs.
                if (schedule == null || !schedule.Enabled)
                {
                    return;
                }

                // Scopes the robot query and the new jobs to the schedule's tenant and
                // organization unit.
                using (UnitOfWorkManager.Current.SetTenantId(schedule.TenantId))
                using (UnitOfWorkManager.Current.SetOrganizationUnitId(schedule.OrganizationUnitId))
                {
                    // Any stored value other than All or Specific runs as OnlyOne. The same stored
                    // number is passed as NoOfRobots, which the default branch of GetRobotsAsync
                    // uses as its count.
                    var strategy = (StartStrategies)schedule.StartStrategy;
                    // RunSync bridges to the async method because this override is synchronous.
                    AsyncHelper.RunSync(() => ExecuteAsync(new StartProcessArgs
                    {
                        Release = schedule.Release,
                        Strategy = strategy == StartStrategies.All || strategy == StartStrategies.Specific ? strategy : StartStrategies.OnlyOne,
                        NoOfRobots = schedule.StartStrategy,
                        RobotIds = schedule.ExecutorRobots?.Select(r => r.Id).ToList(),
                        Source = JobSource.Schedule,
                        StartingScheduleId = schedule.Id
                    }));
                }

                // Commits the inserted jobs. If ExecuteAsync throws, for example from the robot
                // check, this is skipped.
                uow.Complete();
            }
        }
    }
}
