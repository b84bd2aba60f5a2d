/*
 * Tests the scheduler's trigger and scheduler listeners against the modules the shared fixture
 * boots. One test seeds a release and a schedule whose external job key matches a recurring job.
 * It lets Quartz miss that job's firings while on standby, then checks the logged misfire and the
 * tenant notification written for it. The other test calls the listeners directly with triggers
 * that match no schedule and with a scheduler error, and checks only the log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Quartz.Quartz.Configuration;
using Quartz;
using UiPath.Core.BackgroundJobs.Args;
using UiPath.Core.Extensions;
using UiPath.Core.Interfaces;
using UiPath.Core.Model;
using Xunit;

namespace UiPath.Abp.Quartz.Tests
{
    [Collection(SchedulerCollection.Name)]
    public class ListenerTests
    {
        private readonly SchedulerFixture _fixture;

        public ListenerTests(SchedulerFixture fixture) => _fixture = fixture;

        private IScheduler Scheduler => _fixture.Resolve<IAbpQuartzConfiguration>().Scheduler;

        [Fact]
        public async Task MisfiredScheduleTriggerRaisesAnAlertForTheSchedule()
        {
            // SQLite hands the id back as a boxed long, so it is unboxed to long before it is
            // narrowed to int. ExecuteScalar returns the first row's value, so the default tenant
            // is expected to have one organization unit.
            var tenantId = (int)(long)_fixture.Execute("SELECT Id FROM Tenants WHERE TenancyName = 'Default'", true);
            var unitId = (long)_fixture.Execute($"SELECT Id FROM OrganizationUnits WHERE TenantId = {tenantId}", true);
            using (_fixture.Session(tenantId))
            using (var uow = _fixture.Begin())
            using (_fixture.Resolve<IUnitOfWorkManager>().Current.SetOrganizationUnitId(unitId))
            {
                var release = _fixture.Resolve<IRepository<UiRelease, long>>().Insert(new UiRelease { Name = "Invoices", ProcessKey = "Invoices", Environment = new UiEnvironment { Name = "Misfire" } });
                // ExternalJobKey is the same "misfired" key the recurring job is added under
                // below, and the assertions expect the misfire to be matched to this schedule
                // through it: the log names the schedule, and the notification carries the job id
                // DEFAULT_misfired and this release's name.
                _fixture.Resolve<IRepository<UiProcessSchedule, long>>().Insert(new UiProcessSchedule { Name = "Nightly", Release = release, Enabled = true, StartProcessCron = "* * * * * ?", ExternalJobKey = "misfired" });
                uow.Complete();
            }

            // A scheduler on standby past the misfire threshold (1 s here) misses the firings.
            await Scheduler.Standby();
            await _fixture.Resolve<IRecurringJobManager>().AddRecurringJobAsync<RecordingJob, ScheduledStartProcessArgs>(new ScheduledStartProcessArgs(), "* * * * * ?", TimeZoneInfo.Utc, "every second", "misfired");
            // Standing by for 2.5 s lets the every-second trigger fall more than its threshold
            // behind, so starting the scheduler reports a misfire instead of firing late.
            Thread.Sleep(2500);
            await Scheduler.Start();
            try
            {
                Assert.True(SchedulerFixture.Log.Has("Trigger every second of the schedule Nightly (job misfired) misfired"));
                // Polls up to 50 times at 100 ms, about 5 s in all, because the notification row
                // may appear later than the log line.
                for (var i = 0; i < 50 && (long)_fixture.Execute("SELECT COUNT(*) FROM TenantNotifications", true) == 0; i++) Thread.Sleep(100);
                var data = (string)_fixture.Execute($"SELECT Data FROM TenantNotifications WHERE TenantId = {tenantId} AND NotificationName = 'BackgroundJobNotificationData'", true);
                Assert.Contains("\"ExternalJobId\":\"DEFAULT_misfired\"", data);
                Assert.Contains("\"ReleaseName\":\"Invoices\"", data);
            }
            finally
            {
                // The recurring job is removed even when an assertion fails, because otherwise it
                // would keep firing every second on the scheduler the collection's other tests
                // share.
                await _fixture.Resolve<IRecurringJobManager>().DeleteRecurringJobAsync("misfired");
            }
        }

        [Fact]
        public async Task MisfiresWithoutAScheduleAndSchedulerErrorsAreLogged()
        {
            var listener = _fixture.Resolve<ITriggerListener>();
            // The first trigger's job is in the ORCHESTRATOR_INTERNAL group and the second's is in
            // the default group. Both are expected to be logged as system triggers, using the
            // trigger's description and the job's name.
            await listener.TriggerMisfired(TriggerBuilder.Create().ForJob("cleanup", "ORCHESTRATOR_INTERNAL").WithDescription("Cleanup").Build());
            await listener.TriggerMisfired(TriggerBuilder.Create().ForJob("orphan").WithDescription("Orphan").Build());
            await _fixture.Resolve<ISchedulerListener>().SchedulerError("Store failed", new SchedulerException("disk full"));

            Assert.True(SchedulerFixture.Log.Has("System trigger Cleanup (job cleanup) misfired"));
            Assert.True(SchedulerFixture.Log.Has("System trigger Orphan (job orphan) misfired"));
            Assert.True(SchedulerFixture.Log.Has("Store failed - Quartz.SchedulerException: disk full"));
        }
    }
}
