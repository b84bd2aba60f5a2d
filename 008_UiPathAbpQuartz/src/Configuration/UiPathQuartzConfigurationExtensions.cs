/*
 * Registers QuartzRecurringJobManager in the Windsor container as a singleton named component
 * serving IBackgroundJobManager. It then passes the module's Quartz configuration to an optional
 * callback so the caller can adjust it. Call it during startup configuration, before the container
 * resolves the background job manager.
 */
using System;
using Abp.BackgroundJobs;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Quartz.Quartz;
using Abp.Quartz.Quartz.Configuration;
using Castle.MicroKernel.Registration;
using UiPath.Abp.Quartz.Manager;

namespace UiPath.Abp.Quartz.Configuration
{
    public static class UiPathQuartzConfigurationExtensions
    {
        public static void UseQuartzAsRecurringJobManager(this IBackgroundJobConfiguration backgroundJobConfiguration,
            Action<IAbpQuartzConfiguration> configureAction = null)
        {
            // override kernel with quartz
            backgroundJobConfiguration.AbpConfiguration.IocManager.IocContainer.Register(
                    Component
                        .For<IBackgroundJobManager>()
                        .ImplementedBy<QuartzRecurringJobManager>()
                        .Named("QuartzRecurringJobManager")
                        .LifestyleSingleton()
                );

            configureAction?.Invoke(backgroundJobConfiguration.AbpConfiguration.Modules.AbpQuartz());
        }
    }
}
