/*
 * Sets up the application layer as an ABP module. It registers services and audit components in
 * the Castle Windsor container, adds the AutoMapper profile and sets global JSON defaults. After
 * all modules initialize, it excludes ClaimsIdentity and UserPrincipal from validation and
 * auditing.
 */
using System.Security.Claims;
using System.DirectoryServices.AccountManagement;
using Abp.Collections.Extensions;
using UiPath.Core;
using Abp.IO.Extensions;
using Abp.Modules;
using Abp.Threading;
using Abp.Zero.Ldap;
using Abp.AutoMapper;
using UiPath.Application.Audit;
using UiPath.Application.Dto.Mappings.Audit;
using UiPath.Application.Dto.Mappings;
using UiPath.Application.Interfaces;
using UiPath.Application.Services;
using Castle.MicroKernel.Registration;
using Newtonsoft.Json;

namespace UiPath.Application
{
    /// <summary>
    /// DependsOn makes ABP initialize the core, AutoMapper and LDAP modules before this one.
    /// </summary>
    [DependsOn(typeof(UiPathCoreModule), typeof(AbpAutoMapperModule), typeof(AbpZeroLdapModule))]
    public class UiPathApplicationModule : AbpModule
    {
        public override void Initialize()
        {
            // Every class in this assembly that derives from UiPathAppServiceBase is registered as
            // a singleton under itself and its default interfaces, so one instance serves all
            // callers.
            IocManager.IocContainer.Register(Classes.FromThisAssembly()
                .BasedOn<UiPathAppServiceBase>()
                .WithServiceSelf()
                .WithServiceDefaultInterfaces()
                .LifestyleSingleton());

            // IsDefault makes this named implementation win when other IAuditStore components
            // exist; the three registrations below follow the same pattern.
            IocManager.IocContainer.Register(
                Component
                    .For<IAuditStore>()
                    .ImplementedBy<AuditDatabaseStore>()
                    .Named("AuditDatabaseStore")
                    .IsDefault()
                    .LifestyleSingleton());

            IocManager.IocContainer.Register(
                Component
                    .For<IStatusService>()
                    .ImplementedBy<DatabaseStatusService>()
                    .Named("DatabaseStatusService")
                    .IsDefault()
                    .LifestyleSingleton());

            IocManager.IocContainer.Register(
                Component
                    .For<AuditDetailsComponentMapper>()
                    .ImplementedBy<AuditDetailsComponentMapper>()
                    .Named("AuditDetailsComponentMapper")
                    .IsDefault()
                    .LifestyleSingleton());

            IocManager.IocContainer.Register(
                Component
                    .For<AuditDetailsAssetMapper>()
                    .ImplementedBy<AuditDetailsAssetMapper>()
                    .Named("AuditDetailsAssetMapper")
                    .IsDefault()
                    .LifestyleSingleton()
                );

            Configuration.Modules.AbpAutoMapper().Configurators.Add(cfg =>
            {
                cfg.AddProfile<AutoMapperProfile>();
            });

            // Applies to every JsonConvert call made without explicit settings: reference loops
            // are skipped instead of raising an error.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        }

        public override void PostInitialize()
        {
            // AddIfNotContains avoids a duplicate entry if the type is already listed; the listed
            // types are excluded from validation and from auditing.
            Configuration.Validation.IgnoredTypes.AddIfNotContains(typeof(ClaimsIdentity));
            Configuration.Auditing.IgnoredTypes.AddIfNotContains(typeof(ClaimsIdentity));
            Configuration.Validation.IgnoredTypes.AddIfNotContains(typeof(UserPrincipal));
            Configuration.Auditing.IgnoredTypes.AddIfNotContains(typeof(UserPrincipal));
        }
    }
}
