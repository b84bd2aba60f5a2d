// Stand-in for ASP.NET Boilerplate (Abp.EntityFramework.dll): the module, which registers every
// AbpDbContext class, the unit-of-work DbContext provider, and an IRepository for each entity a
// context exposes as a DbSet.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.EntityFramework.Repositories;
using Abp.Modules;
using Castle.MicroKernel.Registration;

namespace Abp.EntityFramework
{
    [DependsOn(typeof(AbpKernelModule))]
    public class AbpEntityFrameworkModule : AbpModule
    {
        public override void PreInitialize()
        {
            IocManager.AddConventionalRegistrar(new EntityFrameworkConventionalRegistrar());
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpEntityFrameworkModule).Assembly);
            IocManager.IocContainer.Register(
                Component.For(typeof(IDbContextProvider<>)).ImplementedBy(typeof(UnitOfWorkDbContextProvider<>)).LifestyleTransient());
            RegisterGenericRepositories();
        }

        /// <summary>Every AbpDbContext in the modules' assemblies gets a default repository per DbSet entity.</summary>
        private void RegisterGenericRepositories()
        {
            var assemblies = IocManager.Resolve<IAbpModuleManager>().Modules.Select(m => m.Assembly).Distinct();
            var dbContextTypes = assemblies.SelectMany(GetTypesSafe)
                .Where(type => type.IsPublic && !type.IsAbstract && type.IsClass && typeof(AbpDbContext).IsAssignableFrom(type));
            // Every entity gets the EfRepositoryBase defaults here. ABP's registrar instead reads
            // an AutoRepositoryTypes attribute on the context type, when one is present, to choose
            // which repository interfaces and implementations to register.
            foreach (var dbContextType in dbContextTypes)
                foreach (var entityType in GetEntityTypes(dbContextType))
                {
                    var primaryKeyType = EntityHelper.GetPrimaryKeyType(entityType);
                    if (primaryKeyType == typeof(int))
                        RegisterIfNot(typeof(IRepository<>).MakeGenericType(entityType), typeof(EfRepositoryBase<,>).MakeGenericType(dbContextType, entityType));
                    RegisterIfNot(typeof(IRepository<,>).MakeGenericType(entityType, primaryKeyType), typeof(EfRepositoryBase<,,>).MakeGenericType(dbContextType, entityType, primaryKeyType));
                }
        }

        private void RegisterIfNot(Type service, Type implementation)
        {
            if (IocManager.IsRegistered(service)) return;
            IocManager.IocContainer.Register(Component.For(service).ImplementedBy(implementation).Named(Guid.NewGuid().ToString("N")).LifestyleTransient());
        }

        private static IEnumerable<Type> GetTypesSafe(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }

        internal static IEnumerable<Type> GetEntityTypes(Type dbContextType)
            => dbContextType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType.IsGenericType
                            && (p.PropertyType.GetGenericTypeDefinition() == typeof(IDbSet<>) || p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                            && EntityHelper.IsEntity(p.PropertyType.GetGenericArguments()[0]))
                .Select(p => p.PropertyType.GetGenericArguments()[0])
                .Distinct();
    }

    /// <summary>Registers the AbpDbContext classes of an assembly as transient components of their own type.</summary>
    public class EntityFrameworkConventionalRegistrar : IConventionalDependencyRegistrar
    {
        public void RegisterAssembly(IConventionalRegistrationContext context)
        {
            context.IocManager.IocContainer.Register(
                Classes.FromAssembly(context.Assembly).IncludeNonPublicTypes()
                    .BasedOn<AbpDbContext>()
                    .Unless(type => context.IocManager.IsRegistered(type))
                    .WithServiceSelf()
                    .LifestyleTransient());
        }
    }
}
