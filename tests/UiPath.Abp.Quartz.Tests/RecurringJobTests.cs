using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.UI;
using UiPath.Core.BackgroundJobs.Args;
using UiPath.Core.Exceptions;
using UiPath.Core.Interfaces;
using Xunit;

namespace UiPath.Abp.Quartz.Tests
{
    [Collection(SchedulerCollection.Name)]
    public class RecurringJobTests
    {
        private readonly SchedulerFixture _fixture;

        public RecurringJobTests(SchedulerFixture fixture) => _fixture = fixture;

        private IRecurringJobManager Manager => _fixture.Resolve<IRecurringJobManager>();

        [Fact]
        public async Task RecurringJobIsStoredInTheDatabaseAndFires()
        {
            var key = await Manager.AddRecurringJobAsync<RecordingJob, ScheduledStartProcessArgs>(new ScheduledStartProcessArgs { ScheduleId = 7 }, "* * * * * ?", TimeZoneInfo.Utc, "every second", "recurring");
            try
            {
                Assert.Equal("recurring", key);
                Assert.Equal(1L, _fixture.Execute("SELECT COUNT(*) FROM QRTZ_CRON_TRIGGERS t JOIN QRTZ_JOB_DETAILS j ON j.JOB_NAME = t.JOB_NAME WHERE j.JOB_NAME = 'recurring' AND j.IS_DURABLE = 1", true));
                Assert.Equal(7L, RecordingJob.Next());
                Assert.True(SchedulerFixture.Log.Has("Trigger of job recurring (every second) fired"));
            }
            finally
            {
                await Manager.DeleteRecurringJobAsync(key);
            }
        }
    }
}
