/*
 * Declares the scheduler contract, in which recurring jobs are identified by string keys. The add
 * methods return a key, and the update, reschedule and delete methods take keys back. Each job
 * type is tied to its argument type through IBackgroundJob<TArgs>.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.BackgroundJobs;
using UiPath.Core.BackgroundJobs.System;

namespace UiPath.Core.Interfaces
{
    /// <summary>
    /// The scheduler of the server: recurring (cron) and delayed background jobs, and the system jobs.
    /// </summary>
    public interface IRecurringJobManager
    {
        Task<string> AddRecurringJobAsync<TJob, TArgs>(TArgs args, string cronExpression, TimeZoneInfo timeZone, string description, string jobKey) where TJob : IBackgroundJob<TArgs>;

        Task<string> AddRecurringJobAsync<TJob, TArgs>(TArgs args, string cronExpression, TimeZoneInfo timeZone, string description) where TJob : IBackgroundJob<TArgs>;

        Task<string> AddDelayedJobAsync<TJob, TArgs>(TArgs args, TimeSpan stopInterval, string description) where TJob : IBackgroundJob<TArgs>;

        Task UpdateRecurringJobAsync<TJob, TArgs>(string jobKey, TArgs args, string cronExpression, TimeZoneInfo timeZone, string description) where TJob : IBackgroundJob<TArgs>;

        /// <summary>
        /// Takes each existing trigger's key with its cron expression, so every trigger can be
        /// rebuilt in the new zone.
        /// </summary>
        void RescheduleJobsOnNewTimezone(KeyCronPair[] keyCronPairs, TimeZoneInfo timeZone);

        Task DeleteRecurringJobAsync(string jobKey);

        Task DeleteRecurringJobsAsync(IEnumerable<string> strJobKeys);

        /// <summary>
        /// The next time the cron expression fires, reckoned in the given zone; the result is
        /// nullable.
        /// </summary>
        DateTime? GetCronNextOccurence(string cronString, TimeZoneInfo timeZone);

        /// <summary>
        /// Takes the system job descriptors as one array, separate from the keyed recurring jobs
        /// above.
        /// </summary>
        void SetupSystemJobs(SystemJobDescriptor[] provisionedJobs);
    }
}
