using System;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Configuration.Startup;
using Abp.Modules;
using Castle.MicroKernel.Registration;
using UiPath.Abp.Quartz;
using UiPath.Abp.Quartz.Configuration;
using UiPath.Application;
using UiPath.Core.Audit;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Model;
using UiPath.Core.Model.Assets;
using UiPath.Core.Model.Audit;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Queues;
using UiPath.Core.Model.Users;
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
            // Every entity is audited in full, but the audit trail's own row, saved as the request ends
            // while its auditor is still current. Each audited component names the entity its actions
            // save, whose id and name the audit entry takes.
            IocManager.IocContainer.Register(Component.For<IAuditorConfiguration>()
                .Instance(new AuditorConfiguration
                {
                    IgnoredTypes = { typeof(UiAuditLog) },
                    Components =
                    {
                        [AuditComponent.Asset] = Audited(typeof(UiAsset), nameof(UiAsset.Name)),
                        [AuditComponent.Comment] = Audited(typeof(UiQueueItemComment)),
                        [AuditComponent.Environment] = Audited(typeof(UiEnvironment), nameof(UiEnvironment.Name)),
                        [AuditComponent.Job] = Audited(typeof(UiJob)),
                        [AuditComponent.Process] = Audited(typeof(UiRelease), nameof(UiRelease.Name)),
                        [AuditComponent.Queue] = Audited(typeof(UiQueueDefinition), nameof(UiQueueDefinition.Name)),
                        [AuditComponent.Robot] = Audited(typeof(UiRobot), nameof(UiRobot.Name)),
                        [AuditComponent.Role] = Audited(typeof(UiRole), nameof(UiRole.DisplayName)),
                        [AuditComponent.Schedule] = Audited(typeof(UiProcessSchedule), nameof(UiProcessSchedule.Name)),
                        [AuditComponent.Settings] = Audited(typeof(Setting), nameof(Setting.Name)),
                        [AuditComponent.Tenant] = Audited(typeof(UiTenant), nameof(UiTenant.Name)),
                        [AuditComponent.User] = Audited(typeof(UiUser), nameof(UiUser.UserName)),
                        [AuditComponent.UserOrganizationUnit] = Audited(typeof(UserOrganizationUnit)),
                        [AuditComponent.UserRole] = Audited(typeof(UserRole))
                    }
                }));
        }

        /// <summary>The component's primary entity, by its Id, and its display name's property when it has one.</summary>
        private static AuditorComponentConfigurator Audited(Type entity, string displayName = null) => new AuditorComponentConfigurator
        {
            PrimaryEntityType = entity,
            PrimaryEntityIdPropertyInfo = entity.GetProperty("Id"),
            DisplayNameEntityType = displayName == null ? null : entity,
            DisplayNamePropertiesInfo = displayName == null ? null : new[] { entity.GetProperty(displayName) }
        };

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
