// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Dependency, the container over Castle.Windsor
// with conventional registration of ITransientDependency / ISingletonDependency classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Abp.Dependency
{
    public interface ITransientDependency { }
    public interface ISingletonDependency { }

    /// <summary>A component that wants a call after it is built and its properties are set.</summary>
    public interface IShouldInitialize
    {
        void Initialize();
    }

    public enum DependencyLifeStyle { Singleton, Transient }

    public interface IIocResolver
    {
        T Resolve<T>();
        T Resolve<T>(Type type);
        T Resolve<T>(object argumentsAsAnonymousType);
        object Resolve(Type type);
        object Resolve(Type type, object argumentsAsAnonymousType);
        T[] ResolveAll<T>();
        void Release(object obj);
        bool IsRegistered(Type type);
        bool IsRegistered<T>();
    }

    public interface IIocRegistrar
    {
        void AddConventionalRegistrar(IConventionalDependencyRegistrar registrar);
        void RegisterAssemblyByConvention(Assembly assembly);
        void RegisterAssemblyByConvention(Assembly assembly, ConventionalRegistrationConfig config);
        void Register<T>(DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton) where T : class;
        void Register(Type type, DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton);
        void Register<TType, TImpl>(DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton) where TType : class where TImpl : class, TType;
        void Register(Type type, Type impl, DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton);
        bool IsRegistered(Type type);
        bool IsRegistered<TType>();
    }

    public interface IIocManager : IIocRegistrar, IIocResolver, IDisposable
    {
        IWindsorContainer IocContainer { get; }
        new bool IsRegistered(Type type);
        new bool IsRegistered<T>();
    }

    public class ConventionalRegistrationConfig
    {
        public bool InstallInstallers { get; set; } = true;
    }

    public interface IConventionalRegistrationContext
    {
        Assembly Assembly { get; }
        IIocManager IocManager { get; }
        ConventionalRegistrationConfig Config { get; }
    }

    internal class ConventionalRegistrationContext : IConventionalRegistrationContext
    {
        public Assembly Assembly { get; }
        public IIocManager IocManager { get; }
        public ConventionalRegistrationConfig Config { get; }
        public ConventionalRegistrationContext(Assembly assembly, IIocManager iocManager, ConventionalRegistrationConfig config) { Assembly = assembly; IocManager = iocManager; Config = config; }
    }

    public interface IConventionalDependencyRegistrar
    {
        void RegisterAssembly(IConventionalRegistrationContext context);
    }

    /// <summary>Registers the classes marked ITransientDependency / ISingletonDependency as themselves and their interfaces.</summary>
    public class BasicConventionalRegistrar : IConventionalDependencyRegistrar
    {
        /// <summary>
        /// ABP's basic registrar also registers every Castle IInterceptor class in the assembly as
        /// a transient component, but this stub applies only the two marker-interface conventions,
        /// so interceptors are not picked up here.
        /// </summary>
        public void RegisterAssembly(IConventionalRegistrationContext context)
        {
            context.IocManager.IocContainer.Register(
                Classes.FromAssembly(context.Assembly).IncludeNonPublicTypes()
                    .BasedOn<ITransientDependency>().If(type => !type.IsGenericTypeDefinition)
                    .WithService.Self().WithService.DefaultInterfaces().LifestyleTransient());

            context.IocManager.IocContainer.Register(
                Classes.FromAssembly(context.Assembly).IncludeNonPublicTypes()
                    .BasedOn<ISingletonDependency>().If(type => !type.IsGenericTypeDefinition)
                    .WithService.Self().WithService.DefaultInterfaces().LifestyleSingleton());
        }
    }

    public class IocManager : IIocManager
    {
        public static IocManager Instance { get; private set; }

        static IocManager() { Instance = new IocManager(); }

        public IWindsorContainer IocContainer { get; private set; }

        private readonly List<IConventionalDependencyRegistrar> _conventionalRegistrars = new List<IConventionalDependencyRegistrar>();

        public IocManager()
        {
            IocContainer = new WindsorContainer();
            IocContainer.Kernel.ComponentCreated += (model, instance) => (instance as IShouldInitialize)?.Initialize();
            IocContainer.Register(
                Component.For<IocManager, IIocManager, IIocRegistrar, IIocResolver>().Instance(this));
        }

        public void AddConventionalRegistrar(IConventionalDependencyRegistrar registrar) => _conventionalRegistrars.Add(registrar);

        public void RegisterAssemblyByConvention(Assembly assembly) => RegisterAssemblyByConvention(assembly, new ConventionalRegistrationConfig());

        public void RegisterAssemblyByConvention(Assembly assembly, ConventionalRegistrationConfig config)
        {
            var context = new ConventionalRegistrationContext(assembly, this, config);
            foreach (var registerer in _conventionalRegistrars)
            {
                registerer.RegisterAssembly(context);
            }

            if (config.InstallInstallers)
            {
                IocContainer.Install(Castle.Windsor.Installer.FromAssembly.Instance(assembly));
            }
        }

        public void Register<TType>(DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton) where TType : class
            => IocContainer.Register(ApplyLifestyle(Component.For<TType>(), lifeStyle));

        public void Register(Type type, DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton)
            => IocContainer.Register(ApplyLifestyle(Component.For(type), lifeStyle));

        public void Register<TType, TImpl>(DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton) where TType : class where TImpl : class, TType
            => IocContainer.Register(ApplyLifestyle(Component.For<TType, TImpl>().ImplementedBy<TImpl>(), lifeStyle));

        public void Register(Type type, Type impl, DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton)
            => IocContainer.Register(ApplyLifestyle(Component.For(type, impl).ImplementedBy(impl), lifeStyle));

        public bool IsRegistered(Type type) => IocContainer.Kernel.HasComponent(type);
        public bool IsRegistered<TType>() => IsRegistered(typeof(TType));

        public T Resolve<T>() => IocContainer.Resolve<T>();
        public T Resolve<T>(Type type) => (T)IocContainer.Resolve(type);
        public T Resolve<T>(object argumentsAsAnonymousType) => IocContainer.Resolve<T>(Castle.MicroKernel.Arguments.FromProperties(argumentsAsAnonymousType));
        public object Resolve(Type type) => IocContainer.Resolve(type);
        public object Resolve(Type type, object argumentsAsAnonymousType) => IocContainer.Resolve(type, Castle.MicroKernel.Arguments.FromProperties(argumentsAsAnonymousType));
        public T[] ResolveAll<T>() => IocContainer.ResolveAll<T>();

        public void Release(object obj)
        {
            if (obj != null) IocContainer.Release(obj);
        }

        public void Dispose() => IocContainer.Dispose();

        private static ComponentRegistration<T> ApplyLifestyle<T>(ComponentRegistration<T> registration, DependencyLifeStyle lifeStyle) where T : class
            => lifeStyle == DependencyLifeStyle.Transient ? registration.LifestyleTransient() : registration.LifestyleSingleton();
    }

    public static class IocRegistrarExtensions
    {
        public static bool RegisterIfNot<T>(this IIocRegistrar iocRegistrar, DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton) where T : class
        {
            if (iocRegistrar.IsRegistered<T>()) return false;
            iocRegistrar.Register<T>(lifeStyle);
            return true;
        }

        public static bool RegisterIfNot<TType, TImpl>(this IIocRegistrar iocRegistrar, DependencyLifeStyle lifeStyle = DependencyLifeStyle.Singleton) where TType : class where TImpl : class, TType
        {
            if (iocRegistrar.IsRegistered<TType>()) return false;
            iocRegistrar.Register<TType, TImpl>(lifeStyle);
            return true;
        }
    }

    public interface IDisposableDependencyObjectWrapper<out T> : IDisposable
    {
        T Object { get; }
    }

    internal class DisposableDependencyObjectWrapper<T> : IDisposableDependencyObjectWrapper<T>
    {
        private readonly IIocResolver _iocResolver;
        public T Object { get; }
        public DisposableDependencyObjectWrapper(IIocResolver iocResolver, T obj) { _iocResolver = iocResolver; Object = obj; }
        public void Dispose() => _iocResolver.Release(Object);
    }

    public static class IocResolverExtensions
    {
        public static IDisposableDependencyObjectWrapper<T> ResolveAsDisposable<T>(this IIocResolver iocResolver)
            => new DisposableDependencyObjectWrapper<T>(iocResolver, iocResolver.Resolve<T>());

        public static IDisposableDependencyObjectWrapper<T> ResolveAsDisposable<T>(this IIocResolver iocResolver, object argumentsAsAnonymousType)
            => new DisposableDependencyObjectWrapper<T>(iocResolver, iocResolver.Resolve<T>(argumentsAsAnonymousType));

        public static void Using<T>(this IIocResolver iocResolver, Action<T> action)
        {
            using (var wrapper = iocResolver.ResolveAsDisposable<T>()) action(wrapper.Object);
        }
    }
}
