using System.Collections.Specialized;
using System.IO;
using Abp.BackgroundJobs;
using Abp.Quartz.Quartz.Configuration;
using Quartz;
using Quartz.Impl;
using UiPath.Abp.Quartz.Manager;
using Xunit;

namespace UiPath.Abp.Quartz.Tests
{
    [Collection(SchedulerCollection.Name)]
    public class JobStoreTests
    {
        private readonly SchedulerFixture _fixture;

        public JobStoreTests(SchedulerFixture fixture) => _fixture = fixture;

        private class EmptyStore : IAbpQuartzConfiguration
        {
            public IScheduler Scheduler { get; } = new StdSchedulerFactory(new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = "EmptyStore",
                ["quartz.serializer.type"] = "binary",
                ["quartz.jobStore.type"] = "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz",
                ["quartz.jobStore.driverDelegateType"] = "Quartz.Impl.AdoJobStore.SQLiteDelegate, Quartz",
                ["quartz.jobStore.dataSource"] = "default",
                ["quartz.dataSource.default.provider"] = "SQLite",
                ["quartz.dataSource.default.connectionString"] = $"Data Source={Path.GetTempFileName()}"
            }).GetScheduler().Result;
        }

        /// <summary>
        /// Without the job store's tables the manager runs the create script through SQL Server's
        /// client, which a SQLite connection string fails: the error is logged and the scheduler
        /// stays stopped, while the server goes on starting.
        /// </summary>
        [Fact]
        public void SchedulerStaysStoppedWhenTheJobStoreCannotBeCreated()
        {
            var store = new EmptyStore();
            var log = new RecordingLogger();
            var manager = new QuartzRecurringJobManager(store, _fixture.Resolve<IBackgroundJobConfiguration>()) { Logger = log };

            manager.Start();

            Assert.False(store.Scheduler.IsStarted);
            Assert.True(log.Has("Error: ", 0));
            Assert.False(log.Has("Quartz database created", 0));
            store.Scheduler.Shutdown().Wait();
        }
    }
}
