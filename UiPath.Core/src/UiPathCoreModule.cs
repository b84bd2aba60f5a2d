using System.Reflection;
using Abp.Modules;
using Abp.Zero;
using Castle.Core.Logging;
using Castle.MicroKernel.Registration;
using UiPath.Core.Logging;

namespace UiPath.Core
{
    /// <summary>
    /// The server core module: registers the core's managers and services by convention.
    /// </summary>
    [DependsOn(typeof(AbpZeroCoreModule))]
    public class UiPathCoreModule : AbpModule
    {
        /// <summary>
        /// The server hosts tenants: host rows have no tenant.
        /// </summary>
        public override void PreInitialize()
        {
            Configuration.MultiTenancy.IsEnabled = true;
            Configuration.Settings.Providers.Add(typeof(Settings.UiPathSettingProvider));
            Configuration.Authorization.Providers.Add(typeof(UiPath.Authorization.UiPathAuthorizationProvider));
            Configuration.Localization.Sources.Add(Localization.UiPathLocalizationSource.Create());
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(Assembly.GetExecutingAssembly());
            IocManager.IocContainer.Register(Component.For<ILogger, IUiPathLogger>().ImplementedBy<UiPathLogger>().LifestyleSingleton());
            IocManager.IocContainer.Register(Component.For(typeof(Services.EntityManager<>)).LifestyleTransient());
        }
    }
}
