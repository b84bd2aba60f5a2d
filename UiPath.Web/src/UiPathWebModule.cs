using Abp.Modules;
using UiPath.Abp.Quartz;
using UiPath.Abp.Quartz.Configuration;
using UiPath.Application;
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
        }
    }
}
