// Stand-in for ASP.NET Boilerplate (Abp.AutoMapper.dll): the module that builds AutoMapper's
// configuration once every module has started (the [AutoMapFrom]/[AutoMapTo]/[AutoMap] classes of
// the modules' assemblies plus the configured configurators), the static mapper, and MapTo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Modules;
using AutoMapper;
using Castle.MicroKernel.Registration;

namespace Abp.AutoMapper
{
    public interface IAbpAutoMapperConfiguration
    {
        List<Action<IMapperConfigurationExpression>> Configurators { get; }
        bool UseStaticMapper { get; set; }
    }

    public class AbpAutoMapperConfiguration : IAbpAutoMapperConfiguration
    {
        public List<Action<IMapperConfigurationExpression>> Configurators { get; } = new List<Action<IMapperConfigurationExpression>>();
        public bool UseStaticMapper { get; set; } = true;
    }

    public static class AbpAutoMapperConfigurationExtensions
    {
        public static IAbpAutoMapperConfiguration AbpAutoMapper(this IModuleConfigurations configurations)
            => configurations.AbpConfiguration.Get<IAbpAutoMapperConfiguration>();
    }

    [DependsOn(typeof(AbpKernelModule))]
    public class AbpAutoMapperModule : AbpModule
    {
        private static readonly object SyncObj = new object();
        private static bool _createdMappingsBefore;

        /// <summary>
        /// ABP's module also replaces the object mapper with its AutoMapper one here; this stub
        /// registers only the configuration.
        /// </summary>
        public override void PreInitialize()
        {
            IocManager.Register<IAbpAutoMapperConfiguration, AbpAutoMapperConfiguration>();
        }

        public override void PostInitialize() => CreateMappings();

        private void CreateMappings()
        {
            lock (SyncObj)
            {
                var configuration = IocManager.Resolve<IAbpAutoMapperConfiguration>();
                var assemblies = IocManager.Resolve<IAbpModuleManager>().Modules.Select(m => m.Assembly).Distinct().ToList();
                Action<IMapperConfigurationExpression> configurer = cfg =>
                {
                    FindAndAutoMapTypes(cfg, assemblies);
                    foreach (var configurator in configuration.Configurators) configurator(cfg);
                };

                if (configuration.UseStaticMapper)
                {
                    if (!_createdMappingsBefore)
                    {
                        Mapper.Initialize(configurer);
                        _createdMappingsBefore = true;
                    }
                    IocManager.IocContainer.Register(Component.For<IMapper>().Instance(Mapper.Instance).LifestyleSingleton());
                }
                else
                {
                    IocManager.IocContainer.Register(Component.For<IMapper>().Instance(new MapperConfiguration(configurer).CreateMapper()).LifestyleSingleton());
                }
            }
        }

        private static void FindAndAutoMapTypes(IMapperConfigurationExpression configuration, IEnumerable<Assembly> assemblies)
        {
            foreach (var type in assemblies.SelectMany(GetTypesSafe).Where(t => t.IsDefined(typeof(AutoMapAttributeBase), true)))
                foreach (AutoMapAttributeBase attribute in type.GetCustomAttributes(typeof(AutoMapAttributeBase), true))
                    attribute.CreateMap(configuration, type);
        }

        private static IEnumerable<Type> GetTypesSafe(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }

    public abstract class AutoMapAttributeBase : Attribute
    {
        public Type[] TargetTypes { get; private set; }
        protected AutoMapAttributeBase(params Type[] targetTypes) { TargetTypes = targetTypes; }
        public abstract void CreateMap(IMapperConfigurationExpression configuration, Type type);
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public class AutoMapFromAttribute : AutoMapAttributeBase
    {
        public MemberList MemberList { get; set; } = MemberList.Destination;
        public AutoMapFromAttribute(params Type[] targetTypes) : base(targetTypes) { }
        public AutoMapFromAttribute(MemberList memberList, params Type[] targetTypes) : this(targetTypes) { MemberList = memberList; }

        public override void CreateMap(IMapperConfigurationExpression configuration, Type type)
        {
            foreach (var targetType in TargetTypes ?? new Type[0]) configuration.CreateMap(targetType, type, MemberList);
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public class AutoMapToAttribute : AutoMapAttributeBase
    {
        public MemberList MemberList { get; set; } = MemberList.Source;
        public AutoMapToAttribute(params Type[] targetTypes) : base(targetTypes) { }
        public AutoMapToAttribute(MemberList memberList, params Type[] targetTypes) : this(targetTypes) { MemberList = memberList; }

        public override void CreateMap(IMapperConfigurationExpression configuration, Type type)
        {
            foreach (var targetType in TargetTypes ?? new Type[0]) configuration.CreateMap(type, targetType, MemberList);
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public class AutoMapAttribute : AutoMapAttributeBase
    {
        public AutoMapAttribute(params Type[] targetTypes) : base(targetTypes) { }

        public override void CreateMap(IMapperConfigurationExpression configuration, Type type)
        {
            foreach (var targetType in TargetTypes ?? new Type[0])
            {
                configuration.CreateMap(type, targetType, MemberList.Source);
                configuration.CreateMap(targetType, type, MemberList.Destination);
            }
        }
    }

    public static class AutoMapExtensions
    {
        public static TDestination MapTo<TDestination>(this object source) => Mapper.Map<TDestination>(source);
        public static TDestination MapTo<TSource, TDestination>(this TSource source, TDestination destination) => Mapper.Map(source, destination);
    }
}
