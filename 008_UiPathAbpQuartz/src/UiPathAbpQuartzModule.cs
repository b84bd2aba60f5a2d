/*
 * Wires Quartz into the application across the ABP startup phases. PreInitialize registers the
 * Quartz configuration and gives the scheduler a job factory that builds jobs through the ABP
 * container. Initialize registers this assembly by convention and supplies a default job listener
 * and job type. PostInitialize attaches the job, trigger and scheduler listeners and, when job
 * execution is enabled, runs the recurring job manager as a background worker; every component it
 * resolves is released afterwards.
 */
using System.Reflection;
using Abp;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Modules;
using Abp.Quartz;
using Abp.Quartz.Quartz;
using Abp.Quartz.Quartz.Configuration;
using Abp.Threading.BackgroundWorkers;
using Quartz;
using UiPath.Core;
using UiPath.Core.Interfaces;

namespace UiPath.Abp.Quartz
{
    [DependsOn(typeof(AbpKernelModule), typeof(UiPathCoreModule))]
    public class UiPathAbpQuartzModule : AbpModule
    {
        public override void PreInitialize()
        {
            IocManager.Register<IAbpQuartzConfiguration, AbpQuartzConfiguration>();

            Configuration.Modules.AbpQuartz().Scheduler.JobFactory = new AbpQuartzJobFactory(IocManager);
        }

        public override void Initialize()
        {
            // Convention registration makes this assembly's ITransientDependency classes, such as
            // TriggerListener and SchedulerListener, resolvable from the container.
            IocManager.RegisterAssemblyByConvention(Assembly.GetExecutingAssembly());

            // RegisterIfNot keeps any registration made earlier and only supplies a default.
            IocManager.RegisterIfNot<IJobListener, AbpQuartzJobListener>();
            IocManager.RegisterIfNot<QuartzBackgroundJob, QuartzBackgroundJob>();
        }

        public override void PostInitialize()
        {
            IJobListener jobListener = null;
            ITriggerListener triggerListener = null;
            ISchedulerListener schedulerListener = null;
            IBackgroundWorkerManager manager = null;
            IRecurringJobManager recurringJobManager = null;
            try
            {
                var scheduler = Configuration.Modules.AbpQuartz().Scheduler;

                jobListener = IocManager.Resolve<IJobListener>();
                triggerListener = IocManager.Resolve<ITriggerListener>();
                schedulerListener = IocManager.Resolve<ISchedulerListener>();

                scheduler.ListenerManager.AddJobListener(jobListener);
                scheduler.ListenerManager.AddTriggerListener(triggerListener);
                scheduler.ListenerManager.AddSchedulerListener(schedulerListener);

                if (Configuration.BackgroundJobs.IsJobExecutionEnabled)
                {
                    manager = IocManager.Resolve<IBackgroundWorkerManager>();
                    recurringJobManager = IocManager.Resolve<IRecurringJobManager>();

                    // The cast needs the resolved recurring job manager to also be a background
                    // worker. Once it is added, the worker manager's start reaches its Start,
                    // where QuartzRecurringJobManager checks the database.
                    manager.Add((IBackgroundWorker)recurringJobManager);
                }
            }
            finally
            {
                IocManager.Release(jobListener);
                IocManager.Release(triggerListener);
                IocManager.Release(schedulerListener);
                IocManager.Release(manager);
                IocManager.Release(recurringJobManager);
            }
        }
    }

}
