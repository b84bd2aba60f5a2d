// Stand-in for ASP.NET Boilerplate (Abp.Web.Api.OData.dll): the OData module, whose configuration
// holds the convention model builder and the action that maps the OData route (by default
// "odata" with the builder's model), run once every module has started.
using System;
using Abp.Configuration.Startup;
using Abp.Modules;
using Abp.WebApi.Configuration;
using Abp.WebApi.OData.Configuration;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;

namespace Abp.WebApi.OData.Configuration
{
    public interface IAbpWebApiODataModuleConfiguration
    {
        ODataConventionModelBuilder ODataModelBuilder { get; set; }
        Action<IAbpStartupConfiguration> MapAction { get; set; }
    }

    public class AbpWebApiODataModuleConfiguration : IAbpWebApiODataModuleConfiguration
    {
        public ODataConventionModelBuilder ODataModelBuilder { get; set; } = new ODataConventionModelBuilder();
        public Action<IAbpStartupConfiguration> MapAction { get; set; }

        public AbpWebApiODataModuleConfiguration()
        {
            MapAction = configuration => configuration.Modules.AbpWebApi().HttpConfiguration.MapODataServiceRoute(
                routeName: "ODataRoute", routePrefix: "odata", model: ODataModelBuilder.GetEdmModel());
        }
    }

    public static class AbpWebApiODataConfigurationExtensions
    {
        public static IAbpWebApiODataModuleConfiguration AbpWebApiOData(this IModuleConfigurations configurations)
            => configurations.AbpConfiguration.Get<IAbpWebApiODataModuleConfiguration>();
    }
}

namespace Abp.WebApi.OData
{
    [DependsOn(typeof(AbpWebApiModule))]
    public class AbpWebApiODataModule : AbpModule
    {
        public override void PreInitialize()
        {
            IocManager.Register<IAbpWebApiODataModuleConfiguration, AbpWebApiODataModuleConfiguration>();
            // Controllers come from the container: OData's own $metadata controller too.
            IocManager.Register<Microsoft.AspNet.OData.MetadataController>(Dependency.DependencyLifeStyle.Transient);
        }

        public override void Initialize() => IocManager.RegisterAssemblyByConvention(typeof(AbpWebApiODataModule).Assembly);

        public override void PostInitialize() => Configuration.Modules.AbpWebApiOData().MapAction?.Invoke(Configuration);
    }
}
