/*
 * Keeps each process schedule's row in step with its recurring job in the scheduler. Create,
 * update, delete and enable/disable all go through ScheduleAsync or UnscheduleAsync. Those two
 * add, update or delete the job keyed by ExternalJobKey and refresh StartProcessNextOccurrence.
 * The schedule is then saved so that the key and the next time persist. An empty time zone id
 * falls back to UTC.
 */
using System;
using System.Linq;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Core.BackgroundJobs;
using UiPath.Core.BackgroundJobs.Args;
using UiPath.Core.Interfaces;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;

namespace UiPath.Core.Services
{
    /// <summary>
    /// The process schedules and their cron triggers in the scheduler.
    /// </summary>
    public class ProcessSchedulesManager : EntityManager<UiProcessSchedule>
    {
        private readonly IRepository<UiProcessSchedule, long> _repository;
        private readonly IRecurringJobManager _recurringJobManager;

        public ProcessSchedulesManager(IUiPathRepository<UiProcessSchedule> repository, IRecurringJobManager recurringJobManager)
            : base(repository)
        {
            _repository = repository;
            _recurringJobManager = recurringJobManager;
        }

        /// <summary>
        /// The next time the cron expression fires in the schedule's time zone (UTC when none), or null.
        /// </summary>
        public DateTime? GetCronNextOccurence(string cronExpression, string timeZoneId)
            => _recurringJobManager.GetCronNextOccurence(cronExpression, string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));

        /// <summary>
        /// Stores the schedule and, when enabled, its trigger in the scheduler.
        /// </summary>
        public override async Task<UiProcessSchedule> CreateAsync(UiProcessSchedule schedule)
        {
            // The insert comes first so that schedule.Id exists for the job arguments. The second
            // save stores the job key and next occurrence that ScheduleAsync set.
            schedule = await base.CreateAsync(schedule);
            await ScheduleAsync(schedule);
            await Repository.UpdateAsync(schedule);
            return schedule;
        }

        public override async Task UpdateAsync(UiProcessSchedule schedule)
        {
            // The scheduler is updated before the row, so the saved row carries the current key
            // and next time. If the scheduler call throws, the row is left unchanged.
            await ScheduleAsync(schedule);
            await base.UpdateAsync(schedule);
        }

        public override async Task DeleteAsync(long id)
        {
            // The recurring job is removed before the row. If the scheduler call fails, the
            // schedule stays stored.
            var schedule = await Repository.GetAsync(id, null, false);
            await UnscheduleAsync(schedule);
            await Repository.DeleteAsync(schedule);
        }

        public async Task SetEnabledAsync(IEnumerable<long> scheduleIds, bool enabled)
        {
            // Each schedule is rescheduled and saved on its own. A failure partway leaves the
            // earlier ones already changed.
            foreach (var id in scheduleIds)
            {
                var schedule = await Repository.GetAsync(id, null, false);
                schedule.Enabled = enabled;
                await ScheduleAsync(schedule);
                await Repository.UpdateAsync(schedule);
            }
        }

        /// <summary>
        /// An enabled schedule has a trigger with its cron and time zone, a disabled one none;
        /// the trigger's key is kept on the schedule.
        /// </summary>
        private async Task ScheduleAsync(UiProcessSchedule schedule)
        {
            if (!schedule.Enabled)
            {
                await UnscheduleAsync(schedule);
                return;
            }

            // FindSystemTimeZoneById throws for an id the system does not know, so the failure
            // surfaces before any scheduler call.
            var timeZone = string.IsNullOrEmpty(schedule.TimeZoneId) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneId);
            var args = new ScheduledStartProcessArgs { ScheduleId = schedule.Id };
            // With no key there is no job yet, so one is added and its returned key kept on the
            // schedule. Otherwise the existing job is updated with the current cron, zone and
            // name.
            if (string.IsNullOrEmpty(schedule.ExternalJobKey))
            {
                schedule.ExternalJobKey = await _recurringJobManager.AddRecurringJobAsync<StartProcessJob, ScheduledStartProcessArgs>(args, schedule.StartProcessCron, timeZone, schedule.Name);
            }
            else
            {
                await _recurringJobManager.UpdateRecurringJobAsync<StartProcessJob, ScheduledStartProcessArgs>(schedule.ExternalJobKey, args, schedule.StartProcessCron, timeZone, schedule.Name);
            }

            // The next occurrence is computed in the same zone the job was registered with.
            schedule.StartProcessNextOccurrence = _recurringJobManager.GetCronNextOccurence(schedule.StartProcessCron, timeZone);
        }

        private async Task UnscheduleAsync(UiProcessSchedule schedule)
        {
            if (!string.IsNullOrEmpty(schedule.ExternalJobKey))
            {
                await _recurringJobManager.DeleteRecurringJobAsync(schedule.ExternalJobKey);
                // Clearing the key makes a later enable add a fresh job rather than update the
                // deleted one.
                schedule.ExternalJobKey = null;
            }

            // The next occurrence is cleared even when no job existed.
            schedule.StartProcessNextOccurrence = null;
        }
    }
}
