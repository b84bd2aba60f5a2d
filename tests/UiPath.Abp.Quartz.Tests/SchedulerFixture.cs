/*
 * Sets up the databases and container that the scheduler tests share. A temporary folder holds two
 * SQLite files: one for the application's data and one for Quartz's job store. The job store's
 * tables come from an embedded script, run batch by batch before the modules boot. Tests reach
 * services through Resolve, run raw SQL through Execute, and open units of work and tenant
 * sessions. One static RecordingLogger is registered as the container's logger and collects every
 * log message, so a test can wait for a piece of text to appear.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Abp;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Modules;
using Abp.Runtime.Session;
using Castle.Core.Logging;
using Castle.MicroKernel.Registration;
using UiPath.Abp.Quartz.Configuration;
using UiPath.Core.BackgroundJobs.Args;
using UiPath.Core.Resources;
using UiPath.EntityFramework;
using UiPath.Migrations.Factory;
using Xunit;

namespace UiPath.Abp.Quartz.Tests
{
    /// <summary>
    /// Boots the scheduler module with the data module as the server does: Quartz's ADO job store in
    /// a SQLite database of its own, its tables made from the module's own create_database.sql.
    /// </summary>
    public sealed class SchedulerFixture : IDisposable
    {
        /// <summary>
        /// Static because the module's PreInitialize, which runs inside this constructor, has no
        /// reference to the fixture and must still register this logger; every test therefore reads
        /// the same message queue.
        /// </summary>
        public static readonly RecordingLogger Log = new RecordingLogger();

        public AbpBootstrapper Bootstrapper { get; }

        public string ConnectionString { get; }

        public string QuartzConnectionString { get; }

        public SchedulerFixture()
        {
            // A new folder on each run keeps both database files apart from earlier runs.
            // DataDirectory points at it for any connection string that uses that placeholder.
            var directory = Path.Combine(Path.GetTempPath(), "uipath-quartz-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            AppDomain.CurrentDomain.SetData("DataDirectory", directory);
            ConnectionString = $"Data Source={directory}/uipath.db";
            QuartzConnectionString = $"Data Source={directory}/quartz.db";
            var script = ResourceUtils.GetTextEmbeddedResource("UiPath.Abp.Quartz.Database.create_database.sql", typeof(UiPathAbpQuartzModule).Assembly);
            // The script separates its batches with lines starting with GO, a separator for tools
            // rather than SQL, so it is split on those lines and each non-blank batch runs on its
            // own against the Quartz database. This happens before the modules boot, so the
            // scheduler finds its tables already in place.
            foreach (var batch in Regex.Split(script, "^GO", RegexOptions.Multiline).Where(b => b.Trim().Length > 0))
                Execute(batch, false, QuartzConnectionString);

            Bootstrapper = AbpBootstrapper.Create<TestSchedulerModule>();
            Bootstrapper.Initialize();
            // Creates and seeds the application database, which the tests' Tenants and
            // OrganizationUnits queries read.
            new UiPathDbContextFactory().InitializeDatabase();
        }

        /// <summary>
        /// Opens a new connection on each call, against the application database unless another
        /// connection string is given. With scalar set it returns the first column of the first
        /// row; otherwise it returns the affected-row count, boxed as an int.
        /// </summary>
        public object Execute(string sql, bool scalar = false, string connectionString = null)
        {
            using (var connection = new SQLiteConnection(connectionString ?? ConnectionString))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                return scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
            }
        }

        public T Resolve<T>() => Bootstrapper.IocManager.Resolve<T>();

        public IUnitOfWorkCompleteHandle Begin() => Resolve<IUnitOfWorkManager>().Begin();

        /// <summary>
        /// Sets the session's tenant, with no user, until the returned handle is disposed.
        /// </summary>
        public IDisposable Session(int? tenantId) => Resolve<IAbpSession>().Use(tenantId, null);

        public void Dispose() => Bootstrapper.Dispose();
    }

    [CollectionDefinition(Name)]
    public class SchedulerCollection : ICollectionFixture<SchedulerFixture>
    {
        public const string Name = "scheduler";
    }

    [DependsOn(typeof(UiPathAbpQuartzModule), typeof(UiPathDataModule))]
    public class TestSchedulerModule : AbpModule
    {
        public override void PreInitialize()
        {
            // Registered in PreInitialize, so components created during initialization already get
            // this logger.
            IocManager.IocContainer.Register(Component.For<ILogger>().Instance(SchedulerFixture.Log));
            Configuration.BackgroundJobs.UseQuartzAsRecurringJobManager();
        }
    }

    /// <summary>
    /// The background job the tests schedule: it records the schedule id it ran for.
    /// </summary>
    public class RecordingJob : BackgroundJob<ScheduledStartProcessArgs>, ITransientDependency
    {
        public static readonly BlockingCollection<long> Runs = new BlockingCollection<long>();

        public override void Execute(ScheduledStartProcessArgs args) => Runs.Add(args.ScheduleId);

        /// <summary>
        /// Waits up to the given number of seconds for a recorded run and returns null if none
        /// arrives. Each run is taken only once.
        /// </summary>
        public static long? Next(int seconds = 5) => Runs.TryTake(out var id, TimeSpan.FromSeconds(seconds)) ? id : (long?)null;
    }

    public class RecordingLogger : LevelFilteredLogger
    {
        public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();

        public RecordingLogger() : base(LoggerLevel.Debug) { }

        /// <summary>
        /// Every child logger is this same instance, so messages from all named loggers land in one
        /// queue.
        /// </summary>
        public override ILogger CreateChildLogger(string loggerName) => this;

        protected override void Log(LoggerLevel loggerLevel, string loggerName, string message, Exception exception)
            => Messages.Enqueue($"{loggerLevel}: {message}");

        /// <summary>Waits a few seconds at most for a message containing the text.</summary>
        public bool Has(string text, int seconds = 5)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Scans the whole queue on each pass, so messages logged before the call count too.
            // Messages read "level: message", so "Error: " matches any error-level entry. With
            // seconds at 0 the end time is already reached after the first scan, so exactly one
            // check is made.
            while (!Messages.Any(m => m.Contains(text)))
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
