// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.BackgroundJobs (job contracts and their
// configuration) and Abp.Threading.BackgroundWorkers (workers started and stopped with the app).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Threading;
using Abp.Threading.BackgroundWorkers;

namespace Abp.BackgroundJobs
{
    public enum BackgroundJobPriority : byte { Low = 5, BelowNormal = 10, Normal = 15, AboveNormal = 20, High = 25 }

    public interface IBackgroundJob<in TArgs>
    {
        void Execute(TArgs args);
    }

    public abstract class BackgroundJob<TArgs> : AbpServiceBase, IBackgroundJob<TArgs>
    {
        public abstract void Execute(TArgs args);
    }

    public interface IBackgroundJobManager : IBackgroundWorker
    {
        Task<string> EnqueueAsync<TJob, TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
            where TJob : IBackgroundJob<TArgs>;
        Task<bool> DeleteAsync(string jobId);
    }

    public interface IBackgroundJobConfiguration
    {
        bool IsJobExecutionEnabled { get; set; }
        IAbpStartupConfiguration AbpConfiguration { get; }
    }

    internal class BackgroundJobConfiguration : IBackgroundJobConfiguration
    {
        public bool IsJobExecutionEnabled { get; set; } = true;
        public IAbpStartupConfiguration AbpConfiguration { get; }
        public BackgroundJobConfiguration(IAbpStartupConfiguration abpConfiguration) { AbpConfiguration = abpConfiguration; }
    }
}

namespace Abp.Threading
{
    public interface IRunnable
    {
        void Start();
        void Stop();
        void WaitToStop();
    }

    public abstract class RunnableBase : IRunnable
    {
        public bool IsRunning => _isRunning;
        private volatile bool _isRunning;
        public virtual void Start() => _isRunning = true;
        public virtual void Stop() => _isRunning = false;
        public virtual void WaitToStop() { }
    }

    public static class RunnableExtensions
    {
        public static void StopAndWaitToStop(this IRunnable runnable)
        {
            runnable.Stop();
            runnable.WaitToStop();
        }
    }
}

namespace Abp.Threading.BackgroundWorkers
{
    public interface IBackgroundWorker : IRunnable { }

    public interface IBackgroundWorkerManager : IRunnable
    {
        void Add(IBackgroundWorker worker);
    }

    public abstract class BackgroundWorkerBase : RunnableBase, IBackgroundWorker
    {
        public Castle.Core.Logging.ILogger Logger { protected get; set; } = Castle.Core.Logging.NullLogger.Instance;
        /// <summary>
        /// This is a plain property, so reading it before it is set gives null, whereas ABP's
        /// worker base throws an AbpException in that case.
        /// </summary>
        public Domain.Uow.IUnitOfWorkManager UnitOfWorkManager { get; set; }
    }

    /// <summary>Starts added workers with itself (or at once when already running) and stops them in reverse order.</summary>
    public class BackgroundWorkerManager : RunnableBase, IBackgroundWorkerManager, ISingletonDependency, IDisposable
    {
        private readonly IIocResolver _iocResolver;
        private readonly List<IBackgroundWorker> _backgroundJobs = new List<IBackgroundWorker>();

        public BackgroundWorkerManager(IIocResolver iocResolver) { _iocResolver = iocResolver; }

        public override void Start()
        {
            base.Start();
            _backgroundJobs.ForEach(job => job.Start());
        }

        public override void Stop()
        {
            _backgroundJobs.ForEach(job => job.Stop());
            base.Stop();
        }

        public override void WaitToStop()
        {
            _backgroundJobs.ForEach(job => job.WaitToStop());
            base.WaitToStop();
        }

        public void Add(IBackgroundWorker worker)
        {
            _backgroundJobs.Add(worker);
            if (IsRunning) worker.Start();
        }

        public void Dispose()
        {
            if (!IsRunning) return;
            this.StopAndWaitToStop();
            _backgroundJobs.ForEach(_iocResolver.Release);
            _backgroundJobs.Clear();
        }
    }
}
