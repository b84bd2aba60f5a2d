using Abp.Configuration.Startup;
using Abp.Modules;
using Castle.MicroKernel.Registration;
using UiPath.Abp.Quartz;
using UiPath.Abp.Quartz.Configuration;
using UiPath.Application;
using UiPath.Core.Audit;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Model.Audit;
using UiPath.WebApi;

namespace UiPath.Web
{
    /// <summary>
    /// The server's start module: the data layer, the application services, the scheduler (Quartz as
    /// the recurring job manager) and the web API.
    /// </summary>
    [DependsOn(typeof(UiPathDataModule),
        typeof(UiPathApplicationModule),
        typeof(UiPathAbpQuartzModule),
        typeof(UiPathWebApiModule))]
    public class UiPathWebModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.BackgroundJobs.UseQuartzAsRecurringJobManager();
            // No component registers its own audit configuration: every entity is audited in full, but
            // the audit trail's own row, saved as the request ends while its auditor is still current.
            IocManager.IocContainer.Register(Component.For<IAuditorConfiguration>()
                .Instance(new AuditorConfiguration { IgnoredTypes = { typeof(UiAuditLog) } }));
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(UiPathWebModule).Assembly);
        }

        /// <summary>After the web API's own filters: the action's unit of work exists when the unit is set on it.</summary>
        public override void PostInitialize()
        {
            Configuration.Modules.AbpWebApi().HttpConfiguration.Filters.Add(IocManager.Resolve<OrganizationUnitUowFilter>());
        }
    }
}
