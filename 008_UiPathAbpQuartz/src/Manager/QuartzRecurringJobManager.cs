/*
 * Schedules ABP background jobs in Quartz: recurring cron jobs, one-shot delayed jobs and system
 * jobs. Every job is stored as an AbpQuartzJob whose data wraps the job type and its arguments;
 * user jobs are keyed by name in the Quartz default group, system jobs by descriptor id in an
 * internal group. Start first probes the job store and, on a persistence error, creates the schema
 * from an embedded SQL script before starting the base worker. All scheduler calls block on their
 * tasks, so the Task-returning methods complete synchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Abp.BackgroundJobs;
using Abp.Quartz.Quartz;
using Abp.Quartz.Quartz.Configuration;
using Abp.Timing;
using Abp.UI;
using Castle.Core.Logging;
using Quartz;
using Quartz.Impl.Matchers;
using UiPath.Abp.Quartz.Jobs;
using UiPath.Abp.Quartz.Resources;
using UiPath.Abp.Quartz.Database;
using UiPath.Core;
using UiPath.Core.Exceptions;
using UiPath.Core.Extensions;
using UiPath.Core.Helpers;
using UiPath.Core.Interfaces;
using UiPath.Core.Resources;
using UiPath.Core.Services;
using UiPath.Core.Settings;

namespace UiPath.Abp.Quartz.Manager
{
    public class QuartzRecurringJobManager : QuartzScheduleJobManager, IRecurringJobManager
    {
        private const string DefaultNamespace = "UiPath.Abp.Quartz";
        private const string DbScriptPath = "Database";
        private const string DbCreateScript = "create_database.sql";
        /// <summary>
        /// Group for system jobs: SetupSystemJobs clears and refills only this group, and
        /// TriggerListener treats its misfires as system misfires.
        /// </summary>
        private const string OrchestratorSystemGroupName = "ORCHESTRATOR_INTERNAL";

        private readonly IScheduler _scheduler;

        /// <summary>
        /// Creates a new <see cref="QuartzRecurringJobManager"/>.
        /// </summary>
        public QuartzRecurringJobManager(IAbpQuartzConfiguration quartzConfiguration, IBackgroundJobConfiguration backgroundJobConfiguration)
            : base(quartzConfiguration, backgroundJobConfiguration)
        {
            _scheduler = quartzConfiguration.Scheduler;
        }

        public override void Start()
        {
            // If the job store can be neither reached nor created, the error has already been
            // logged and the base start is skipped.
            if (!EnsureDatabase())
            {
                return;
            }
            base.Start();
        }

        public Task<string> AddRecurringJobAsync<TJob, TArgs>(TArgs args, string cronExpression, TimeZoneInfo timeZone, string description, string jobKey)
            where TJob : IBackgroundJob<TArgs>
        {
            // Recurring jobs are durable, so Quartz keeps the job stored even when it has no
            // trigger left. AddJob returns the job name, which equals jobKey, or null after
            // logging a failure.
            var jobName = AddJob<TJob, TArgs>(args, BuildCronTrigger(cronExpression, timeZone, description), jobKey, true);
            if (jobName == null)
            {
                throw new UserFriendlyException("Could not create Quartz job");
            }

            return Task.FromResult(jobName);
        }

        public Task<string> AddRecurringJobAsync<TJob, TArgs>(TArgs args, string cronExpression, TimeZoneInfo timeZone, string description)
            where TJob : IBackgroundJob<TArgs>
        {
            return AddRecurringJobAsync<TJob, TArgs>(args, cronExpression, timeZone, description, Guid.NewGuid().ToString());
        }

        public Task<string> AddDelayedJobAsync<TJob, TArgs>(TArgs args, TimeSpan stopInterval, string description)
            where TJob : IBackgroundJob<TArgs>
        {
            // Delayed jobs are non-durable, so Quartz removes them once their single fire is done.
            // Unlike the recurring variant, a failure here yields a null name instead of an
            // exception.
            var jobName = AddJob<TJob, TArgs>(args, BuildSimpleTrigger(stopInterval, description), Guid.NewGuid().ToString(), false);

            return Task.FromResult(jobName);
        }

        public Task UpdateRecurringJobAsync<TJob, TArgs>(string jobKey, TArgs args, string cronExpression, TimeZoneInfo timeZone, string description)
            where TJob : IBackgroundJob<TArgs>
        {
            // The trigger is built first, so an invalid cron expression leaves the old job in
            // place. Delete and re-add is not atomic: if AddJob then fails, the old job is already
            // gone and the key is left unscheduled.
            var trigger = BuildCronTrigger(cronExpression, timeZone, description);
            bool success = _scheduler.DeleteJob(new JobKey(jobKey)).GetAwaiter().GetResult();
            if (!success)
            {
                throw new UserFriendlyException("Could not update Quartz job");
            }

            var newKey = AddJob<TJob, TArgs>(args, trigger, jobKey, true);
            if (newKey == null)
            {
                throw new UserFriendlyException("Could not update Quartz job");
            }

            return TaskHelpers.CompletedTask;
        }

        public void RescheduleJobsOnNewTimezone(KeyCronPair[] keyCronPairs, TimeZoneInfo timeZone)
        {
            // Each pair is handled on its own: a failure is logged and the loop goes on with the
            // next pair.
            foreach (var keyCronPair in keyCronPairs)
            {
                try
                {
                    var triggers = _scheduler.GetTriggersOfJob(new JobKey(keyCronPair.JobKey)).GetAwaiter().GetResult().ToList();
                    // Only the first trigger of the job is replaced, and its key and description
                    // are kept; a job with no triggers is left unchanged.
                    if (triggers.Any())
                    {
                        TriggerKey triggerKey = triggers[0].Key;
                        string description = triggers[0].Description;
                        _scheduler.RescheduleJob(triggerKey, BuildCronTrigger(keyCronPair.CronExpression, timeZone, description)).GetAwaiter().GetResult();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }
        public Task DeleteRecurringJobAsync(string jobKey)
        {
            var quartzJobKey = new JobKey(jobKey);
            // Deleting a key that does not exist does nothing and does not raise an error.
            if (_scheduler.CheckExists(quartzJobKey).GetAwaiter().GetResult())
            {
                bool success = _scheduler.DeleteJob(quartzJobKey).GetAwaiter().GetResult();
                if (!success)
                {
                    throw new UserFriendlyException("Could not delete Quartz job");
                }
            }
            return TaskHelpers.CompletedTask;
        }

        public Task DeleteRecurringJobsAsync(IEnumerable<string> strJobKeys)
        {
            // Keys not present in the store are dropped first, with one existence check per key.
            // The rest are removed in one call, and a false result throws.
            var quartzJobKeys = strJobKeys.Where(j => _scheduler.CheckExists(new JobKey(j)).GetAwaiter().GetResult())
                .Select(j => new JobKey(j)).ToList();
            bool success = _scheduler.DeleteJobs(quartzJobKeys).GetAwaiter().GetResult();
            if (!success)
            {
                throw new UserFriendlyException("Could not delete Quartz job");
            }
            return TaskHelpers.CompletedTask;
        }

        public DateTime? GetCronNextOccurence(string cronString, TimeZoneInfo timeZone)
        {
            try
            {
                // Takes the first fire time strictly after Clock.Now, reading the expression in
                // the given time zone, and normalizes it through Clock. An invalid expression is
                // logged and gives null, as does one with no future fire time.
                var executeTime = new CronExpression(cronString) { TimeZone = timeZone }.GetTimeAfter(Clock.Now);
                return executeTime.HasValue ? Clock.Normalize(executeTime.Value.DateTime) : (DateTime?)null;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }

        public void SetupSystemJobs(Core.BackgroundJobs.System.SystemJobDescriptor[] provisionedJobs)
        {
            // The whole system group is cleared first, so jobs missing from provisionedJobs
            // disappear and rerunning setup with the same descriptors does not hit duplicate keys.
            DeleteExistingSystemJobs();

            foreach (var systemJobDescriptor in provisionedJobs)
            {
                try
                {
                    var jobType = systemJobDescriptor.GetJobType();
                    var jobData = QuartzJobDataWrapper.WrapJobType(jobType);

                    // Job and trigger share the descriptor id in the system group. The job is
                    // non-durable, so Quartz drops it when its trigger is unscheduled.
                    IJobDetail jobDetail = JobBuilder.Create<AbpQuartzJob>()
                        .WithIdentity(systemJobDescriptor.Id, OrchestratorSystemGroupName)
                        .StoreDurably(false)
                        .SetJobData(jobData)
                        .Build();

                    var quartzTrigger = TriggerBuilder.Create()
                        .WithCronSchedule(systemJobDescriptor.CronTrigger)
                        .WithDescription(jobType.Name)
                        .WithIdentity(systemJobDescriptor.Id, OrchestratorSystemGroupName)
                        .Build();

                    _scheduler.ScheduleJob(jobDetail, quartzTrigger).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Logger.InfoFormat(LogTmpl.CantCreateJob , systemJobDescriptor.Id);
                    Logger.Error(e);
                }
            }
        }

        #region Private helpers

        private string AddJob<TJob, TArgs>(TArgs args, ITrigger trigger, string jobKey, bool durable) where TJob : IBackgroundJob<TArgs>
        {
            try
            {
                var jobData = QuartzJobDataWrapper.WrapJobData<TJob, TArgs>(args);

                // WithIdentity with a name only puts the job in the Quartz DEFAULT group, which
                // TriggerListener relies on to find the matching process schedule.
                IJobDetail jobDetail = JobBuilder.Create<AbpQuartzJob>()
                    .WithIdentity(jobKey)
                    .StoreDurably(durable)
                    .SetJobData(jobData)
                    .Build();
                
                _scheduler.ScheduleJob(jobDetail, trigger).GetAwaiter().GetResult();

                return jobDetail.Key.Name;
            }
            catch (Exception exception)
            {
                // Any failure, including a duplicate job key, is logged and reported to callers as
                // null instead of being thrown.
                Logger.Error(exception);

                return null;
            }
        }

        private bool EnsureDatabase()
        {
            var successfulInstantiation = false;
            try
            {
                // A cheap read of group names forces Quartz to touch the job store. A
                // JobPersistenceException here is handled by running the schema creation script.
                _scheduler.GetJobGroupNames().GetAwaiter().GetResult();
                successfulInstantiation = true;
            }
            catch (JobPersistenceException ex)
            {
                if (HandleJobPersistenceException())
                {
                    successfulInstantiation = true;
                }
                else
                {
                    Logger.Error(ex);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return successfulInstantiation;
        }

        private bool HandleJobPersistenceException()
        {
            bool repairedDatabase = false;
            try
            {
                if (_scheduler != null)
                {
                    CreateDatabaseSchema();
                    repairedDatabase = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return repairedDatabase;
        }

        private void CreateDatabaseSchema()
        {
            // The resource name joins namespace, folder and file into
            // UiPath.Abp.Quartz.Database.create_database.sql. The script runs against the
            // application's default connection string as one transaction.
            var sql = ResourceUtils.GetTextEmbeddedResource($"{DefaultNamespace}.{DbScriptPath}.{DbCreateScript}", Assembly.GetExecutingAssembly());
            AdoUtils.ExecuteGoSeparatedSqlScript(ApplicationSettings.DefaultConnectionString, sql);

            Logger.Info("Quartz database created");
        }

        private ITrigger BuildCronTrigger(string cronExpression, TimeZoneInfo timeZone, string description)
        {
            try
            {
                return TriggerBuilder.Create()
                    .WithCronSchedule(cronExpression, builder =>
                    {
                        // The DoNothing misfire instruction makes Quartz skip missed fire times
                        // and wait for the next scheduled one; TriggerListener.TriggerMisfired is
                        // still notified.
                        builder.InTimeZone(timeZone).WithMisfireHandlingInstructionDoNothing();
                    })
                    .WithDescription(description)
                    .Build();
            }
            catch (FormatException exc)
            {
                Logger.Error(exc);
                throw new BadRequestException("Invalid trigger format", exc.Message);
            }
        }

        private ITrigger BuildSimpleTrigger(TimeSpan stopAfterInterval, string description)
        {
            try
            {
                // With no schedule set, the trigger fires once at its start time; for example, an
                // interval of 10 minutes fires 10 minutes after Clock.Now.
                var simpleTrigger = TriggerBuilder.Create()
                    .StartAt(Clock.Now.Add(stopAfterInterval))
                    .WithDescription(description)
                    .Build();
                
                return simpleTrigger;
            }
            catch (FormatException exc)
            {
                Logger.Error(exc);
                throw new BadRequestException("Invalid trigger format", exc.Message);
            }
        }

        private void DeleteExistingSystemJobs()
        {
            try
            {
                // Only triggers in the system group are removed. A failure to list them is logged,
                // and setup goes on with adding jobs.
                var triggerKeys = _scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals(OrchestratorSystemGroupName)).GetAwaiter().GetResult();
                foreach (var existingTriggerKey in triggerKeys)
                {
                    SafeDeleteTrigger(existingTriggerKey);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not obtain the list of system background jobs", ex);
            }
        }

        private bool SafeDeleteTrigger(TriggerKey existingTriggerKey)
        {
            try
            {
                // Unscheduling removes the trigger and, because system jobs are non-durable, their
                // job as well; false means the trigger was not found.
                var unscheduled = _scheduler.UnscheduleJob(existingTriggerKey).GetAwaiter().GetResult();
                if (!unscheduled)
                {
                    Logger.DebugFormat(LogTmpl.CantDeleteJob, existingTriggerKey.Name);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        #endregion
    }
}
