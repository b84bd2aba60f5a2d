using System.Reflection;
using Abp.Modules;
using Abp.Zero;

namespace UiPath.Core
{
    /// <summary>
    /// The server core module: registers the core's managers and services by convention.
    /// </summary>
    [DependsOn(typeof(AbpZeroCoreModule))]
    public class UiPathCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(Assembly.GetExecutingAssembly());
        }
    }
}
