// Stand-in for ASP.NET Boilerplate (Abp.Quartz.dll, old line): the Quartz scheduler as the
// background job manager. Jobs are IBackgroundJob<TArgs> classes whose type and arguments travel
// in the Quartz job data ("AbpJobType", "AbpJobArgs"); QuartzBackgroundJob resolves and runs them.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.BackgroundJobs;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Modules;
using Abp.Quartz.Quartz;
using Abp.Quartz.Quartz.Configuration;
using Abp.Threading.BackgroundWorkers;
using Castle.Core.Logging;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;

namespace Abp.Quartz.Quartz.Configuration
{
    public interface IAbpQuartzConfiguration
    {
        IScheduler Scheduler { get; }
    }

    public class AbpQuartzConfiguration : IAbpQuartzConfiguration
    {
        public IScheduler Scheduler => StdSchedulerFactory.GetDefaultScheduler().GetAwaiter().GetResult();
    }

    public static class AbpQuartzConfigurationExtensions
    {
        public static IAbpQuartzConfiguration AbpQuartz(this IModuleConfigurations configurations)
            => configurations.AbpConfiguration.Get<IAbpQuartzConfiguration>();
    }
}

namespace Abp.Quartz.Quartz
{
    public interface IQuartzScheduleJobManager : IBackgroundWorker
    {
        Task ScheduleAsync<TJob>(Action<JobBuilder> configureJob, Action<TriggerBuilder> configureTrigger) where TJob : IJob;
    }

    /// <summary>Job data naming the background job type ("Full.Type.Name, Assembly") and its arguments.</summary>
    public static class QuartzJobDataWrapper
    {
        public const string JobTypeKey = "AbpJobType";
        public const string JobArgsKey = "AbpJobArgs";

        public static JobDataMap WrapJobData<TJob, TArgs>(TArgs args) where TJob : IBackgroundJob<TArgs>
            => new JobDataMap { { JobTypeKey, TypeName(typeof(TJob)) }, { JobArgsKey, args } };

        public static JobDataMap WrapJobType(Type jobType) => new JobDataMap { { JobTypeKey, TypeName(jobType) } };

        private static string TypeName(Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";
    }

    /// <summary>The Quartz job that runs the background job its data names, with its arguments.</summary>
    public class QuartzBackgroundJob : IJob, ITransientDependency
    {
        public ILogger Logger { get; set; } = NullLogger.Instance;
        public IIocResolver IocResolver { get; set; } = IocManager.Instance;

        public virtual Task Execute(IJobExecutionContext context)
        {
            var data = context.MergedJobDataMap;
            var jobType = Type.GetType(data.GetString(QuartzJobDataWrapper.JobTypeKey), true);
            data.TryGetValue(QuartzJobDataWrapper.JobArgsKey, out var args);
            var jobInterface = jobType.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IBackgroundJob<>));
            var job = IocResolver.IsRegistered(jobType) ? IocResolver.Resolve(jobType) : Activator.CreateInstance(jobType);
            try
            {
                var argsType = jobInterface.GetGenericArguments()[0];
                if (args == null && argsType.IsValueType) args = Activator.CreateInstance(argsType);
                jobInterface.GetMethod("Execute").Invoke(job, new[] { args });
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                Logger.Error(ex.InnerException?.ToString() ?? ex.ToString(), ex.InnerException ?? ex);
                throw new JobExecutionException(ex.InnerException ?? ex);
            }
            finally
            {
                IocResolver.Release(job);
            }
            return Task.FromResult(0);
        }
    }

    /// <summary>Builds Quartz jobs through the container.</summary>
    public class AbpQuartzJobFactory : IJobFactory
    {
        private readonly IIocResolver _iocResolver;
        public AbpQuartzJobFactory(IIocResolver iocResolver) { _iocResolver = iocResolver; }
        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler) => (IJob)_iocResolver.Resolve(bundle.JobDetail.JobType);
        public void ReturnJob(IJob job) => _iocResolver.Release(job);
    }

    public class AbpQuartzJobListener : IJobListener
    {
        public string Name => "AbpJobListener";
        public ILogger Logger { get; set; } = NullLogger.Instance;

        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken)) => Task.FromResult(0);

        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            Logger.Info("Job vetoed: " + context.JobDetail.JobType.FullName);
            return Task.FromResult(0);
        }

        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (jobException == null) Logger.Info("Job executed: " + context.JobDetail.JobType.FullName);
            else Logger.Error(jobException.Message, jobException);
            return Task.FromResult(0);
        }
    }

    /// <summary>Runs the Quartz scheduler as a background worker and enqueues background jobs as Quartz jobs.</summary>
    public class QuartzScheduleJobManager : BackgroundWorkerBase, IQuartzScheduleJobManager, IBackgroundJobManager, ISingletonDependency
    {
        private readonly IBackgroundJobConfiguration _backgroundJobConfiguration;
        private readonly IAbpQuartzConfiguration _quartzConfiguration;

        public QuartzScheduleJobManager(IAbpQuartzConfiguration quartzConfiguration, IBackgroundJobConfiguration backgroundJobConfiguration)
        {
            _quartzConfiguration = quartzConfiguration;
            _backgroundJobConfiguration = backgroundJobConfiguration;
        }

        public async Task ScheduleAsync<TJob>(Action<JobBuilder> configureJob, Action<TriggerBuilder> configureTrigger) where TJob : IJob
        {
            var jobToBuild = JobBuilder.Create<TJob>();
            configureJob(jobToBuild);
            var triggerToBuild = TriggerBuilder.Create();
            configureTrigger(triggerToBuild);
            await _quartzConfiguration.Scheduler.ScheduleJob(jobToBuild.Build(), triggerToBuild.Build());
        }

        public virtual async Task<string> EnqueueAsync<TJob, TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
            where TJob : IBackgroundJob<TArgs>
        {
            var job = JobBuilder.Create<QuartzBackgroundJob>().SetJobData(QuartzJobDataWrapper.WrapJobData<TJob, TArgs>(args)).Build();
            var trigger = TriggerBuilder.Create().StartAt(DateTimeOffset.Now.Add(delay ?? TimeSpan.Zero)).WithPriority((int)priority).Build();
            await _quartzConfiguration.Scheduler.ScheduleJob(job, trigger);
            return job.Key.Name;
        }

        public virtual Task<bool> DeleteAsync(string jobId) => _quartzConfiguration.Scheduler.DeleteJob(new JobKey(jobId));

        public override void Start()
        {
            base.Start();
            if (_backgroundJobConfiguration.IsJobExecutionEnabled) _quartzConfiguration.Scheduler.Start().GetAwaiter().GetResult();
            Logger.Info("Started QuartzScheduleJobManager");
        }

        public override void WaitToStop()
        {
            try { _quartzConfiguration.Scheduler?.Shutdown(true).GetAwaiter().GetResult(); }
            catch (Exception ex) { Logger.Warn(ex.ToString(), ex); }
            base.WaitToStop();
            Logger.Info("Stopped QuartzScheduleJobManager");
        }
    }
}

namespace Abp.Quartz
{
    [DependsOn(typeof(AbpKernelModule))]
    public class AbpQuartzModule : AbpModule
    {
        public override void PreInitialize()
        {
            IocManager.Register<IAbpQuartzConfiguration, AbpQuartzConfiguration>();
            Configuration.Modules.AbpQuartz().Scheduler.JobFactory = new AbpQuartzJobFactory(IocManager);
        }

        public override void Initialize() => IocManager.RegisterAssemblyByConvention(typeof(AbpQuartzModule).Assembly);

        public override void PostInitialize()
        {
            IocManager.RegisterIfNot<IJobListener, AbpQuartzJobListener>();
            Configuration.Modules.AbpQuartz().Scheduler.ListenerManager.AddJobListener(IocManager.Resolve<IJobListener>());
            if (Configuration.BackgroundJobs.IsJobExecutionEnabled)
                IocManager.Resolve<IBackgroundWorkerManager>().Add(IocManager.Resolve<IQuartzScheduleJobManager>());
        }
    }
}
