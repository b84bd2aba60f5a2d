// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Modules, Abp.Configuration.Startup and the
// AbpBootstrapper that orders modules by DependsOn and runs PreInitialize / Initialize /
// PostInitialize, then Shutdown in reverse order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Abp.Auditing;
using Abp.Authorization;
using Abp.BackgroundJobs;
using Abp.Configuration;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Localization;
using Abp.Modules;
using Abp.Threading;
using Castle.MicroKernel.Registration;

namespace Abp.Modules
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute : Attribute
    {
        public Type[] DependedModuleTypes { get; private set; }
        public DependsOnAttribute(params Type[] dependedModuleTypes) { DependedModuleTypes = dependedModuleTypes; }
    }

    public abstract class AbpModule
    {
        protected internal IIocManager IocManager { get; internal set; }
        protected internal IAbpStartupConfiguration Configuration { get; internal set; }
        public Castle.Core.Logging.ILogger Logger { get; set; } = Castle.Core.Logging.NullLogger.Instance;

        public virtual void PreInitialize() { }
        public virtual void Initialize() { }
        public virtual void PostInitialize() { }
        public virtual void Shutdown() { }

        public static bool IsAbpModule(Type type)
            => type.IsClass && !type.IsAbstract && !type.IsGenericType && typeof(AbpModule).IsAssignableFrom(type);

        public static List<Type> FindDependedModuleTypes(Type moduleType)
        {
            if (!IsAbpModule(moduleType)) throw new AbpInitializationException("This type is not an ABP module: " + moduleType.AssemblyQualifiedName);
            var list = new List<Type>();
            foreach (DependsOnAttribute dependsOn in moduleType.GetCustomAttributes(typeof(DependsOnAttribute), true))
                foreach (var dependedModuleType in dependsOn.DependedModuleTypes)
                    if (!list.Contains(dependedModuleType)) list.Add(dependedModuleType);
            return list;
        }
    }

    public class AbpModuleInfo
    {
        public Type Type { get; }
        public AbpModule Instance { get; }
        public Assembly Assembly => Type.Assembly;
        public List<AbpModuleInfo> Dependencies { get; } = new List<AbpModuleInfo>();
        public AbpModuleInfo(Type type, AbpModule instance) { Type = type; Instance = instance; }
        public override string ToString() => Type.AssemblyQualifiedName;
    }

    public interface IAbpModuleManager
    {
        AbpModuleInfo StartupModule { get; }
        IReadOnlyList<AbpModuleInfo> Modules { get; }
        void Initialize(Type startupModule);
        void StartModules();
        void ShutdownModules();
    }

    public class AbpModuleManager : IAbpModuleManager
    {
        private readonly IIocManager _iocManager;
        private List<AbpModuleInfo> _modules = new List<AbpModuleInfo>();

        public AbpModuleInfo StartupModule { get; private set; }
        public IReadOnlyList<AbpModuleInfo> Modules => _modules;

        public AbpModuleManager(IIocManager iocManager) { _iocManager = iocManager; }

        /// <summary>
        /// Collects only the startup module, the types named in DependsOn and the kernel; the
        /// library's module manager also loads modules from plug-in sources.
        /// </summary>
        public void Initialize(Type startupModule)
        {
            var moduleTypes = new List<Type>();
            AddModuleAndDependenciesRecursively(moduleTypes, startupModule);
            if (!moduleTypes.Contains(typeof(AbpKernelModule))) moduleTypes.Add(typeof(AbpKernelModule));

            var configuration = _iocManager.Resolve<IAbpStartupConfiguration>();
            var infos = new Dictionary<Type, AbpModuleInfo>();
            foreach (var moduleType in moduleTypes)
            {
                if (!_iocManager.IsRegistered(moduleType))
                    _iocManager.IocContainer.Register(Component.For(moduleType).LifestyleSingleton());
                var instance = (AbpModule)_iocManager.Resolve(moduleType);
                instance.IocManager = _iocManager;
                instance.Configuration = configuration;
                infos[moduleType] = new AbpModuleInfo(moduleType, instance);
            }

            foreach (var info in infos.Values)
                foreach (var dependedType in AbpModule.FindDependedModuleTypes(info.Type))
                    info.Dependencies.Add(infos[dependedType]);
            // Making every other module depend on the kernel puts the kernel first after sorting,
            // which is the place the library's manager forces it into.
            var kernel = infos[typeof(AbpKernelModule)];
            foreach (var info in infos.Values.Where(m => m != kernel && !m.Dependencies.Contains(kernel)))
                info.Dependencies.Add(kernel);

            _modules = SortByDependencies(infos.Values.ToList());
            StartupModule = infos[startupModule];
        }

        public void StartModules()
        {
            foreach (var module in _modules) module.Instance.PreInitialize();
            foreach (var module in _modules) module.Instance.Initialize();
            foreach (var module in _modules) module.Instance.PostInitialize();
        }

        public void ShutdownModules()
        {
            foreach (var module in Enumerable.Reverse(_modules)) module.Instance.Shutdown();
        }

        private static void AddModuleAndDependenciesRecursively(List<Type> modules, Type module)
        {
            if (!AbpModule.IsAbpModule(module)) throw new AbpInitializationException("This type is not an ABP module: " + module.AssemblyQualifiedName);
            if (modules.Contains(module)) return;
            modules.Add(module);
            foreach (var dependedModule in AbpModule.FindDependedModuleTypes(module))
                AddModuleAndDependenciesRecursively(modules, dependedModule);
        }

        /// <summary>Depth-first order: every module comes after the modules it depends on.</summary>
        private static List<AbpModuleInfo> SortByDependencies(List<AbpModuleInfo> modules)
        {
            var sorted = new List<AbpModuleInfo>();
            var visiting = new HashSet<AbpModuleInfo>();
            void Visit(AbpModuleInfo module)
            {
                if (sorted.Contains(module)) return;
                if (!visiting.Add(module)) throw new AbpInitializationException("Cyclic module dependency found: " + module.Type.FullName);
                foreach (var dependency in module.Dependencies) Visit(dependency);
                visiting.Remove(module);
                sorted.Add(module);
            }
            foreach (var module in modules) Visit(module);
            return sorted;
        }
    }
}

namespace Abp.Configuration.Startup
{
    public interface IDictionaryBasedConfig
    {
        void Set<T>(string name, T value);
        object Get(string name);
        T Get<T>(string name);
        T GetOrCreate<T>(string name, Func<T> creator);
    }

    public class DictionaryBasedConfig : IDictionaryBasedConfig
    {
        protected Dictionary<string, object> CustomSettings { get; } = new Dictionary<string, object>();
        public object this[string name] { get => Get(name); set => CustomSettings[name] = value; }
        public void Set<T>(string name, T value) => CustomSettings[name] = value;
        public object Get(string name) => CustomSettings.TryGetValue(name, out var value) ? value : null;
        /// <summary>
        /// A stored value of another type gives default here, whereas the library converts it with
        /// Convert.ChangeType.
        /// </summary>
        public T Get<T>(string name) => Get(name) is T value ? value : default(T);
        public T GetOrCreate<T>(string name, Func<T> creator)
        {
            if (!CustomSettings.TryGetValue(name, out var value)) CustomSettings[name] = value = creator();
            return (T)value;
        }
    }

    public interface IModuleConfigurations
    {
        IAbpStartupConfiguration AbpConfiguration { get; }
    }

    internal class ModuleConfigurations : IModuleConfigurations
    {
        public IAbpStartupConfiguration AbpConfiguration { get; }
        public ModuleConfigurations(IAbpStartupConfiguration abpConfiguration) { AbpConfiguration = abpConfiguration; }
    }

    public interface IValidationConfiguration
    {
        List<Type> IgnoredTypes { get; }
    }

    internal class ValidationConfiguration : IValidationConfiguration
    {
        public List<Type> IgnoredTypes { get; } = new List<Type>();
    }

    public interface IMultiTenancyConfig
    {
        bool IsEnabled { get; set; }
    }

    internal class MultiTenancyConfig : IMultiTenancyConfig
    {
        public bool IsEnabled { get; set; }
    }

    public interface ISettingsConfiguration
    {
        List<Type> Providers { get; }
    }

    internal class SettingsConfiguration : ISettingsConfiguration
    {
        public List<Type> Providers { get; } = new List<Type>();
    }

    public interface IAuthorizationConfiguration
    {
        List<Type> Providers { get; }
        bool IsEnabled { get; set; }
    }

    internal class AuthorizationConfiguration : IAuthorizationConfiguration
    {
        public List<Type> Providers { get; } = new List<Type>();
        public bool IsEnabled { get; set; } = true;
    }

    public interface IAbpStartupConfiguration : IDictionaryBasedConfig
    {
        IIocManager IocManager { get; }
        string DefaultNameOrConnectionString { get; set; }
        IModuleConfigurations Modules { get; }
        IUnitOfWorkDefaultOptions UnitOfWork { get; }
        IBackgroundJobConfiguration BackgroundJobs { get; }
        ISettingsConfiguration Settings { get; }
        IAuthorizationConfiguration Authorization { get; }
        IAuditingConfiguration Auditing { get; }
        IValidationConfiguration Validation { get; }
        IMultiTenancyConfig MultiTenancy { get; }
        ILocalizationConfiguration Localization { get; }
        void ReplaceService(Type type, Action replaceAction);
        T Get<T>();
    }

    public class AbpStartupConfiguration : DictionaryBasedConfig, IAbpStartupConfiguration
    {
        public IIocManager IocManager { get; }
        public string DefaultNameOrConnectionString { get; set; }
        public IModuleConfigurations Modules { get; }
        public IUnitOfWorkDefaultOptions UnitOfWork { get; }
        public IBackgroundJobConfiguration BackgroundJobs { get; }
        public ISettingsConfiguration Settings { get; } = new SettingsConfiguration();
        public IAuthorizationConfiguration Authorization { get; } = new AuthorizationConfiguration();
        public IAuditingConfiguration Auditing { get; } = new AuditingConfiguration();
        public IValidationConfiguration Validation { get; } = new ValidationConfiguration();
        public IMultiTenancyConfig MultiTenancy { get; }
        public ILocalizationConfiguration Localization { get; }
        public Dictionary<Type, Action> ServiceReplaceActions { get; } = new Dictionary<Type, Action>();

        public AbpStartupConfiguration(IIocManager iocManager)
        {
            IocManager = iocManager;
            Modules = new ModuleConfigurations(this);
            UnitOfWork = iocManager.Resolve<IUnitOfWorkDefaultOptions>();
            BackgroundJobs = new BackgroundJobConfiguration(this);
            iocManager.IocContainer.Register(Component.For<IBackgroundJobConfiguration>().Instance(BackgroundJobs));
            MultiTenancy = iocManager.Resolve<IMultiTenancyConfig>();
            Localization = iocManager.Resolve<ILocalizationConfiguration>();
        }

        public void ReplaceService(Type type, Action replaceAction) => ServiceReplaceActions[type] = replaceAction;

        public T Get<T>() => GetOrCreate(typeof(T).FullName, () => IocManager.Resolve<T>());
    }

    public static class AbpStartupConfigurationExtensions
    {
        public static void ReplaceService<TType, TImpl>(this IAbpStartupConfiguration configuration, DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton)
            where TType : class where TImpl : class, TType
            => configuration.ReplaceService(typeof(TType), () => configuration.IocManager.Register<TType, TImpl>(lifeStyle));
    }
}

namespace Abp
{
    /// <summary>Starts the module system: registers the core services, then starts every module in dependency order.</summary>
    public class AbpBootstrapper : IDisposable
    {
        public Type StartupModule { get; }
        public IIocManager IocManager { get; }
        private IAbpModuleManager _moduleManager;
        private bool _isDisposed;

        private AbpBootstrapper(Type startupModule, IIocManager iocManager)
        {
            if (!AbpModule.IsAbpModule(startupModule)) throw new ArgumentException($"{nameof(startupModule)} should be derived from {nameof(AbpModule)}.");
            StartupModule = startupModule;
            IocManager = iocManager;
        }

        public static AbpBootstrapper Create<TStartupModule>() where TStartupModule : AbpModule => new AbpBootstrapper(typeof(TStartupModule), Dependency.IocManager.Instance);
        public static AbpBootstrapper Create<TStartupModule>(IIocManager iocManager) where TStartupModule : AbpModule => new AbpBootstrapper(typeof(TStartupModule), iocManager);
        public static AbpBootstrapper Create(Type startupModule) => new AbpBootstrapper(startupModule, Dependency.IocManager.Instance);
        public static AbpBootstrapper Create(Type startupModule, IIocManager iocManager) => new AbpBootstrapper(startupModule, iocManager);

        /// <summary>
        /// Unlike the library's bootstrapper, the startup configuration is only resolved here and
        /// gets no separate Initialize call, and a failure is not logged before it propagates.
        /// </summary>
        public virtual void Initialize()
        {
            IocManager.IocContainer.Register(Component.For<AbpBootstrapper>().Instance(this));
            AbpCoreInstaller.Install(IocManager);
            IocManager.Resolve<AbpStartupConfiguration>();
            _moduleManager = IocManager.Resolve<AbpModuleManager>();
            _moduleManager.Initialize(StartupModule);
            _moduleManager.StartModules();
        }

        public virtual void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            _moduleManager?.ShutdownModules();
        }
    }

    internal static class AbpCoreInstaller
    {
        public static void Install(IIocManager iocManager)
        {
            iocManager.IocContainer.Register(
                Component.For<IUnitOfWorkDefaultOptions, UnitOfWorkDefaultOptions>().ImplementedBy<UnitOfWorkDefaultOptions>().LifestyleSingleton(),
                Component.For<IMultiTenancyConfig, MultiTenancyConfig>().ImplementedBy<MultiTenancyConfig>().LifestyleSingleton(),
                Component.For<ILocalizationConfiguration, LocalizationConfiguration>().ImplementedBy<LocalizationConfiguration>().LifestyleSingleton(),
                Component.For<IAbpStartupConfiguration, AbpStartupConfiguration>().ImplementedBy<AbpStartupConfiguration>().LifestyleSingleton(),
                Component.For<IAbpModuleManager, AbpModuleManager>().ImplementedBy<AbpModuleManager>().LifestyleSingleton());
        }
    }

    /// <summary>The kernel module: always first; registers the framework's own services.</summary>
    public sealed class AbpKernelModule : AbpModule
    {
        public override void PreInitialize()
        {
            // The library's kernel hooks more interceptor registrars at this step (auditing,
            // validation and authorization among them) and sets cache defaults; this stub sets up
            // only conventional and unit-of-work registration.
            IocManager.AddConventionalRegistrar(new BasicConventionalRegistrar());
            UnitOfWorkRegistrar.Initialize(IocManager);
            Events.Bus.EventBusInstaller.Install(IocManager);
            Configuration.Settings.Providers.Add(typeof(LocalizationSettingProvider));
            Configuration.Settings.Providers.Add(typeof(Net.Mail.EmailSettingProvider));
            Configuration.Settings.Providers.Add(typeof(Timing.TimingSettingProvider));
            Configuration.UnitOfWork.RegisterFilter(AbpDataFilters.SoftDelete, true);
            Configuration.UnitOfWork.RegisterFilter(AbpDataFilters.MustHaveTenant, true);
            Configuration.UnitOfWork.RegisterFilter(AbpDataFilters.MayHaveTenant, true);
        }

        public override void Initialize()
        {
            foreach (var replaceAction in ((AbpStartupConfiguration)Configuration).ServiceReplaceActions.Values)
                replaceAction();
            IocManager.RegisterAssemblyByConvention(typeof(AbpKernelModule).Assembly, new ConventionalRegistrationConfig { InstallInstallers = false });
        }

        public override void PostInitialize()
        {
            RegisterMissingComponents();
            // Only localization, permission and setting definitions are initialized; the library's
            // kernel also initializes features, notifications and navigation at this step.
            IocManager.Resolve<LocalizationManager>().Initialize();
            IocManager.Resolve<PermissionManager>().Initialize();
            IocManager.Resolve<SettingDefinitionManager>().Initialize();
            if (Configuration.BackgroundJobs.IsJobExecutionEnabled)
            {
                var workerManager = IocManager.Resolve<Threading.BackgroundWorkers.IBackgroundWorkerManager>();
                // The worker manager is started with no background job manager added to it, unlike
                // the library, which adds its job manager as a worker.
                workerManager.Start();
            }
        }

        /// <summary>
        /// This registers fewer fallbacks than the library: there are none here for unit of work,
        /// notifications or tenant stores.
        /// </summary>
        private void RegisterMissingComponents()
        {
            IocManager.IocContainer.Register(Component.For<IGuidGenerator, SequentialGuidGenerator>().Instance(SequentialGuidGenerator.Instance).IsFallback());
            IocManager.IocContainer.Register(Component.For<IPermissionChecker>().Instance(NullPermissionChecker.Instance).IsFallback());
            IocManager.IocContainer.Register(Component.For<IAuditingStore>().Instance(SimpleLogAuditingStore.Instance).IsFallback());
            IocManager.IocContainer.Register(Component.For<IClientInfoProvider>().Instance(NullClientInfoProvider.Instance).IsFallback());
            IocManager.IocContainer.Register(Component.For<ISettingStore>().Instance(NullSettingStore.Instance).IsFallback());
        }

        public override void Shutdown()
        {
            if (Configuration.BackgroundJobs.IsJobExecutionEnabled)
                IocManager.Resolve<Threading.BackgroundWorkers.IBackgroundWorkerManager>().StopAndWaitToStop();
        }
    }
}
