/*
 * Tests the recurring-job manager against a Quartz scheduler shared through SchedulerFixture. Each
 * test adds, updates or deletes jobs through IRecurringJobManager, then checks the result in the
 * scheduler's triggers and job data, in the fixture's log, and once in the Quartz tables
 * themselves. Jobs run RecordingJob, and the tests expect RecordingJob.Next() to give the
 * ScheduleId of the job that fired. Most tests remove the jobs they add, in finally blocks or by
 * the test's last steps, so later tests on the shared scheduler can reuse the keys.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Quartz.Quartz.Configuration;
using Abp.UI;
using Quartz;
using Quartz.Impl.Matchers;
using UiPath.Core.BackgroundJobs.Args;
using UiPath.Core.BackgroundJobs.System;
using UiPath.Core.Exceptions;
using UiPath.Core.Interfaces;
using UiPath.Core.Services;
using Xunit;

namespace UiPath.Abp.Quartz.Tests
{
    [Collection(SchedulerCollection.Name)]
    public class RecurringJobTests
    {
        /// <summary>
        /// Quartz cron fields are seconds, minutes, hours, day-of-month, month and day-of-week, so
        /// this fires at 00:00:00 each day; "?" leaves day-of-month open because day-of-week is
        /// given.
        /// </summary>
        private const string Daily = "0 0 0 ? * *";
        private readonly SchedulerFixture _fixture;

        public RecurringJobTests(SchedulerFixture fixture) => _fixture = fixture;

        private IRecurringJobManager Manager => _fixture.Resolve<IRecurringJobManager>();

        private IScheduler Scheduler => _fixture.Resolve<IAbpQuartzConfiguration>().Scheduler;

        /// <summary>
        /// The defaults give a UTC daily job with ScheduleId 1 and description "daily", which later
        /// asserts read back through the trigger's Description.
        /// </summary>
        private Task<string> AddAsync(string key, string cron = Daily, long scheduleId = 1, string description = "daily")
            => Manager.AddRecurringJobAsync<RecordingJob, ScheduledStartProcessArgs>(new ScheduledStartProcessArgs { ScheduleId = scheduleId }, cron, TimeZoneInfo.Utc, description, key);

        /// <summary>
        /// Single() throws unless the job has exactly one trigger, so the update test also shows
        /// that an update replaces the trigger rather than adding a second one.
        /// </summary>
        private ICronTrigger Trigger(string key) => (ICronTrigger)Scheduler.GetTriggersOfJob(new JobKey(key)).Result.Single();

        [Fact]
        public async Task RecurringJobIsStoredInTheDatabaseAndFires()
        {
            // Six fields with "*" in the seconds field fire every second, so the job runs while
            // the test waits.
            var key = await AddAsync("recurring", "* * * * * ?", 7, "every second");
            try
            {
                Assert.Equal("recurring", key);
                // Joins the job, trigger and cron-trigger tables and expects exactly one row, with
                // the job stored as durable.
                Assert.Equal(1L, _fixture.Execute("SELECT COUNT(*) FROM QRTZ_JOB_DETAILS j JOIN QRTZ_TRIGGERS t ON t.JOB_NAME = j.JOB_NAME JOIN QRTZ_CRON_TRIGGERS c ON c.TRIGGER_NAME = t.TRIGGER_NAME WHERE j.JOB_NAME = 'recurring' AND j.IS_DURABLE = 1", true, _fixture.QuartzConnectionString));
                Assert.Equal(7L, RecordingJob.Next());
                Assert.True(SchedulerFixture.Log.Has("Trigger of job recurring (every second) fired"));
            }
            finally
            {
                await Manager.DeleteRecurringJobAsync(key);
            }
        }

        [Fact]
        public async Task DelayedJobFiresOnceAndIsThenGone()
        {
            // The key comes from the manager, so the log check and the existence checks below use
            // it rather than a fixed name.
            var key = await Manager.AddDelayedJobAsync<RecordingJob, ScheduledStartProcessArgs>(new ScheduledStartProcessArgs { ScheduleId = 9 }, TimeSpan.FromMilliseconds(100), "stop");

            Assert.Equal(9L, RecordingJob.Next());
            Assert.True(SchedulerFixture.Log.Has($"Trigger of job {key} (stop) completed: DeleteTrigger"));
            // Polls at most 50 times, 100 ms apart (about 5 s), until the job is gone, so the
            // final assert doesn't race its removal.
            for (var i = 0; i < 50 && await Scheduler.CheckExists(new JobKey(key)); i++) Thread.Sleep(100);
            Assert.False(await Scheduler.CheckExists(new JobKey(key)));
        }

        [Fact]
        public async Task UpdateReplacesTheTriggerAndDeleteForgetsTheJob()
        {
            await AddAsync("updated");
            await Manager.UpdateRecurringJobAsync<RecordingJob, ScheduledStartProcessArgs>("updated", new ScheduledStartProcessArgs { ScheduleId = 2 }, "0 30 1 ? * *", TimeZoneInfo.Utc, "nightly");

            Assert.Equal("0 30 1 ? * *", Trigger("updated").CronExpressionString);
            Assert.Equal("nightly", Trigger("updated").Description);
            // The job arguments live in the JobDataMap under "AbpJobArgs"; ScheduleId 2 shows the
            // update replaced them, not only the cron.
            Assert.Equal(2L, ((ScheduledStartProcessArgs)(await Scheduler.GetJobDetail(new JobKey("updated"))).JobDataMap["AbpJobArgs"]).ScheduleId);

            await AddAsync("other");
            // "unknown" and the second delete of "other" below are expected to pass without
            // throwing.
            await Manager.DeleteRecurringJobsAsync(new[] { "updated", "unknown" });
            await Manager.DeleteRecurringJobAsync("other");
            await Manager.DeleteRecurringJobAsync("other");
            Assert.False(await Scheduler.CheckExists(new JobKey("updated")));
            Assert.False(await Scheduler.CheckExists(new JobKey("other")));
            // Updating a key that no longer exists fails with a UserFriendlyException rather than
            // creating the job.
            Assert.Equal("Could not update Quartz job", (await Assert.ThrowsAsync<UserFriendlyException>(() =>
                Manager.UpdateRecurringJobAsync<RecordingJob, ScheduledStartProcessArgs>("updated", new ScheduledStartProcessArgs(), Daily, TimeZoneInfo.Utc, "x"))).Message);
        }

        [Fact]
        public async Task InvalidCronAndTakenKeyAreRefused()
        {
            // A cron string that doesn't parse is refused as a bad request before any job is
            // created.
            Assert.Equal("Invalid trigger format", (await Assert.ThrowsAsync<BadRequestException>(() => AddAsync("bad", "every day"))).Message);
            await AddAsync("taken");
            try
            {
                Assert.Equal("Could not create Quartz job", (await Assert.ThrowsAsync<UserFriendlyException>(() => AddAsync("taken"))).Message);
                await Assert.ThrowsAsync<BadRequestException>(() =>
                    Manager.UpdateRecurringJobAsync<RecordingJob, ScheduledStartProcessArgs>("taken", new ScheduledStartProcessArgs(), "every day", TimeZoneInfo.Utc, "x"));
                // The trigger still carries "daily", so the failed update left the existing
                // trigger in place.
                Assert.Equal("daily", Trigger("taken").Description);
            }
            finally
            {
                await Manager.DeleteRecurringJobAsync("taken");
            }
        }

        [Fact]
        public async Task RescheduleOnNewTimeZoneKeepsTheDescription()
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
            await AddAsync("zoned");
            try
            {
                // The pair for "missing" has no job behind it and is expected to be skipped
                // without an exception.
                Manager.RescheduleJobsOnNewTimezone(new[] { new KeyCronPair { JobKey = "zoned", CronExpression = "0 0 6 ? * *" }, new KeyCronPair { JobKey = "missing", CronExpression = Daily } }, zone);

                var trigger = Trigger("zoned");
                Assert.Equal(("0 0 6 ? * *", "Asia/Tokyo", "daily"), (trigger.CronExpressionString, trigger.TimeZone.Id, trigger.Description));
                // 06:00 in Tokyo (UTC+9) is 21:00 UTC on the previous day.
                Assert.Equal(21, trigger.GetNextFireTimeUtc().Value.UtcDateTime.Hour);
            }
            finally
            {
                await Manager.DeleteRecurringJobAsync("zoned");
            }
        }

        [Fact]
        public void NextOccurrenceFollowsTheCronAndIsNullWhenInvalid()
        {
            var schedules = _fixture.Resolve<ProcessSchedulesManager>();

            // The next 10:15 must fall within one day from now; the five-field expression below is
            // not valid Quartz cron, so the result is null.
            var next = schedules.GetCronNextOccurence("0 15 10 ? * *", null).Value;
            Assert.Equal((10, 15), (next.Hour, next.Minute));
            Assert.InRange(next - DateTime.UtcNow, TimeSpan.Zero, TimeSpan.FromDays(1));
            Assert.Null(schedules.GetCronNextOccurence("0 15 10 ? *", null));
        }

        [Fact]
        public async Task SystemJobsAreRebuiltOnEachSetup()
        {
            var job = typeof(RecordingJob).AssemblyQualifiedName;
            Manager.SetupSystemJobs(new[]
            {
                new SystemJobDescriptor { Id = "cleanup", CronTrigger = Daily, JobTypeName = job },
                new SystemJobDescriptor { Id = "broken", CronTrigger = "never", JobTypeName = job }
            });
            // System jobs are kept in the ORCHESTRATOR_INTERNAL group, apart from the user jobs
            // above.
            var system = GroupMatcher<TriggerKey>.GroupEquals("ORCHESTRATOR_INTERNAL");

            // Only "cleanup" exists, because "broken" has an invalid cron and is logged instead of
            // failing the whole setup.
            Assert.Equal(new[] { "cleanup" }, (await Scheduler.GetTriggerKeys(system)).Select(k => k.Name));
            Assert.Equal("RecordingJob", (await Scheduler.GetTrigger(new TriggerKey("cleanup", "ORCHESTRATOR_INTERNAL"))).Description);
            Assert.True(SchedulerFixture.Log.Has("Could not create the system job broken"));

            // Setting up an empty list removes the earlier system job's trigger and job.
            Manager.SetupSystemJobs(new SystemJobDescriptor[0]);
            Assert.Empty(await Scheduler.GetTriggerKeys(system));
            Assert.False(await Scheduler.CheckExists(new JobKey("cleanup", "ORCHESTRATOR_INTERNAL")));
        }
    }
}
