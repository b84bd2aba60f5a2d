using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.Timing;
using UiPath.Core.Enums;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Heartbeat;

namespace UiPath.Core.Services
{
    /// <summary>
    /// Jobs: a release run on a robot, from pending to a final state.
    /// </summary>
    public class JobsManager : EntityManager<UiJob>
    {
        private static readonly JobState[] s_finalStates = { JobState.Faulted, JobState.Successful, JobState.Stopped, JobState.Canceled };
        private static readonly JobState[] s_activeStates = { JobState.Running, JobState.Stopping, JobState.Terminating };

        public JobsManager(IUiPathRepository<UiJob> repository)
            : base(repository)
        {
        }

        public static bool IsFinal(JobState state) => s_finalStates.Contains(state);

        public Task<bool> AreJobsRunningForRelease(long releaseId)
        {
            return FindAll().AnyAsync(j => j.ReleaseId == releaseId && !s_finalStates.Contains(j.State));
        }

        public Task<bool> UncompletedJobsExistForRobot(long robotId)
        {
            return FindAll().AnyAsync(j => j.RobotId == robotId && !s_finalStates.Contains(j.State));
        }

        /// <summary>
        /// The robot's oldest job that has not ended (pending, running or being stopped), or null.
        /// </summary>
        public Task<UiJob> GetJobNotInFinalStateForRobot(long robotId)
        {
            return FindAll(new[] { nameof(UiJob.Release), nameof(UiJob.Robot) }, true)
                .Where(j => j.RobotId == robotId && !s_finalStates.Contains(j.State))
                .OrderBy(j => j.CreationTime)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// The running job of the robot with the key, or null.
        /// </summary>
        public Task<UiJob> GetRunningJobByRobotKeyAsync(string robotKey)
        {
            return FindAll().FirstOrDefaultAsync(j => j.Robot.Key == robotKey && s_activeStates.Contains(j.State));
        }

        /// <summary>
        /// Pending jobs end as canceled at once; running ones are asked to stop (soft stop) or
        /// terminate (kill), which the robot does at its next heartbeat. With a batch key, every
        /// job of the batch goes the same way.
        /// </summary>
        public async Task BatchStopJobs(Guid batchExecutionKey, StopStrategy strategy, UiJob job = null)
        {
            var jobs = batchExecutionKey == Guid.Empty
                ? new List<UiJob> { await Repository.GetAsync(job.Id, null, false) }
                : await FindAll(null, true).Where(j => j.BatchExecutionKey == batchExecutionKey).ToListAsync();

            foreach (var item in jobs.Where(j => !IsFinal(j.State)))
            {
                if (item.State == JobState.Pending)
                {
                    item.State = JobState.Canceled;
                    item.EndTime = Clock.Now;
                }
                else
                {
                    item.State = strategy == StopStrategy.Kill ? JobState.Terminating : JobState.Stopping;
                }

                await Repository.UpdateAsync(item);
            }
        }

        /// <summary>
        /// The job as the heartbeat reports it, or null when the heartbeat names no job or the job
        /// already ended. A job starting to run gets its start time; one reaching a final state
        /// its end time.
        /// </summary>
        public UiJob GetJobUpdateModel(HeartbeatData heartbeatData, JobStatus jobStatus)
        {
            if (heartbeatData?.JobId == null || jobStatus == null || (heartbeatData.JobState.HasValue && IsFinal(heartbeatData.JobState.Value)))
            {
                return null;
            }

            var job = new UiJob
            {
                Id = heartbeatData.JobId.Value,
                Key = heartbeatData.JobKey ?? Guid.Empty,
                State = jobStatus.JobState,
                Info = jobStatus.Info ?? heartbeatData.JobInfo,
                StartTime = heartbeatData.JobStartTime,
                EndTime = heartbeatData.JobEndTime
            };

            if (job.StartTime == null && job.State != JobState.Pending)
            {
                job.StartTime = jobStatus.ReportingTime;
            }

            if (IsFinal(job.State))
            {
                job.EndTime = jobStatus.ReportingTime;
            }

            return job;
        }
    }
}
