/*
 * Configures the data layer as an ABP module. PreInitialize sets the connection string name, turns
 * on a unit-of-work filter and raises the process-wide .NET Remoting lease time to at least 905
 * seconds. Initialize then registers this assembly's classes by convention and binds each
 * repository interface, plus IUnitOfWork, to a named, default, transient implementation in the
 * Castle Windsor container. It also adds an Entity Framework command interceptor when the
 * configuration flag is set. ABP runs PreInitialize on every module before any Initialize, so
 * these settings are in place before anything is registered.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Interception;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using Abp.Dependency;
using Abp.Modules;
using Abp.Zero.EntityFramework;
using Castle.MicroKernel.Registration;
using UiPath.Core;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Assets;
using UiPath.Core.Model.Audit;
using UiPath.Core.Model.Queues;
using UiPath.EntityFramework;
using UiPath.EntityFramework.Repositories;
using UiPath.Interceptors;

namespace UiPath {
    /// <summary>
    /// ABP initializes the listed modules before this one, so their settings and registrations
    /// already exist when PreInitialize and Initialize run here.
    /// </summary>
    [DependsOn(typeof(AbpZeroEntityFrameworkModule), typeof(UiPathCoreModule))]
    public class UiPathDataModule : AbpModule {
        public override void PreInitialize() {
            // ABP accepts either a connection string or a connection string name here, and Entity
            // Framework looks up "Default" among the configured connection strings.
            Configuration.DefaultNameOrConnectionString = "Default";
            // The filter is enabled by default, so every unit of work applies it unless that unit
            // of work disables it by this exact name.
            Configuration.UnitOfWork.RegisterFilter("MustHaveOrganizationUnit", true);

            // LeaseTime is a static, process-wide default for Remoting objects, and its stock
            // value is five minutes. Only values below 900 seconds are raised, so a larger value
            // set elsewhere is kept. For example, 300 becomes 905, while 1200 stays 1200.
            if(LifetimeServices.LeaseTime.TotalSeconds < 900) {
                LifetimeServices.LeaseTime = TimeSpan.FromSeconds(905);
            }
        }

        public override void Initialize() {
            // This registers classes from this assembly that implement ABP's dependency marker
            // interfaces. The explicit registrations that follow use IsDefault, so the named
            // components below are the ones resolved even if convention also registered an
            // implementation of the same interface.
            IocManager.RegisterAssemblyByConvention(Assembly.GetExecutingAssembly());

            RegisterRepositories();
            
            // DbInterception.Add is global to the AppDomain and affects every DbContext. Each call
            // adds another interceptor instance, so this line must run only once per process.
            if(ConfigurationReader.IsEFQueryDecoratorsEnabled) {
                DbInterception.Add(new UiPathDbCommandInterceptor());
            }
        }

        /// <summary>
        /// Every registration has the same shape: the service interface, the implementation, a
        /// name, IsDefault and a transient lifestyle. Windsor requires component names to be
        /// unique, so a copied block must get a new name or registration throws. Transient means
        /// each resolve creates a new repository.
        /// </summary>
        private void RegisterRepositories() {
            //Register the repositories implemented in the data layer.
            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiRobot>>()
                .ImplementedBy<UiPathRepositoryBase<UiRobot>>()
                .Named("RobotsUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiEnvironment>>()
                .ImplementedBy<UiPathRepositoryBase<UiEnvironment>>()
                .Named("EnvironmentsUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            // Schedules use the dedicated ProcessSchedulesRepository rather than the generic
            // UiPathRepositoryBase, so callers of IUiPathRepository<UiProcessSchedule> get its
            // behavior.
            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiProcessSchedule>>()
                .ImplementedBy<ProcessSchedulesRepository>()
                .Named("ProcessSchedulesUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            // Assets are likewise bound to the dedicated AssetsRepository instead of the generic
            // base.
            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiAsset>>()
                .ImplementedBy<AssetsRepository>()
                .Named("AssetsRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiQueueDefinition>>()
                .ImplementedBy<UiPathRepositoryBase<UiQueueDefinition>>()
                .Named("QueueDefinitionsRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiQueueItemComment>>()
                .ImplementedBy<UiPathRepositoryBase<UiQueueItemComment>>()
                .Named("UiQueueItemCommentsRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiQueueItemEvent>>()
                .ImplementedBy<UiPathRepositoryBase<UiQueueItemEvent>>()
                .Named("UiQueueItemEventsRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiSession>>()
                .ImplementedBy<UiPathRepositoryBase<UiSession>>()
                .Named("SessionsUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiJob>>()
                .ImplementedBy<UiPathRepositoryBase<UiJob>>()
                .Named("JobsUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            // ABP's notification entities use Guid keys, so they use the two-argument generic
            // forms that take the key type. The other entities here use the single-argument form.
            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<Abp.Notifications.NotificationInfo, Guid>>()
                .ImplementedBy<UiPathRepositoryBase<Abp.Notifications.NotificationInfo, Guid>>()
                .Named("NotificationsInfoUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<Abp.Notifications.TenantNotificationInfo, Guid>>()
                .ImplementedBy<UiPathRepositoryBase<Abp.Notifications.TenantNotificationInfo, Guid>>()
                .Named("TenantNotificationsInfoUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<Abp.Notifications.UserNotificationInfo, Guid>>()
                .ImplementedBy<UiPathRepositoryBase<Abp.Notifications.UserNotificationInfo, Guid>>()
                .Named("UserNotificationsInfoUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiLog>>()
                .ImplementedBy<UiPathRepositoryBase<UiLog>>()
                .Named("LogsUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            // UserLoginAttempt comes from ABP's own user model, but it is still resolved through
            // IUiPathRepository, backed by UserLoginAttemptsRepository.
            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<Abp.Authorization.Users.UserLoginAttempt>>()
                .ImplementedBy<UserLoginAttemptsRepository>()
                .Named("UserLoginAttemptsRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiReleaseVersion>>()
                .ImplementedBy<UiPathRepositoryBase<UiReleaseVersion>>()
                .Named("ReleaseVersionsUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiLicense>>()
                .ImplementedBy<UiPathRepositoryBase<UiLicense>>()
                .Named("LicenseUiPathRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            // Organization units have their own repository interface, so consumers resolve
            // IOrganizationUnitsRepository rather than a generic IUiPathRepository.
            IocManager.IocContainer.Register(Component
                .For<IOrganizationUnitsRepository>()
                .ImplementedBy<OrganizationUnitRepository>()
                .Named("OrganizationUnitRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            // This replaces ABP's default IUnitOfWork with UiUnitOfWork. Because the lifestyle is
            // transient, every resolution of IUnitOfWork creates a new UiUnitOfWork.
            IocManager.IocContainer.Register(Component
                .For<Abp.Domain.Uow.IUnitOfWork>()
                .ImplementedBy<UiUnitOfWork>()
                .Named("UiUnitOfWork")
                .IsDefault()
                .LifestyleTransient()
            );

            // Robot credentials use the generic repository like robots, with no dedicated class.
            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiRobotCredential>>()
                .ImplementedBy<UiPathRepositoryBase<UiRobotCredential>>()
                .Named("RobotCredentialsRepository")
                .IsDefault()
                .LifestyleTransient()
            );

            // Status queries go through their own IStatusRepository interface and implementation.
            IocManager.IocContainer.Register(Component
                .For<IStatusRepository>()
                .ImplementedBy<StatusRepository>()
                .Named("StatusRepository")
                .IsDefault()
                .LifestyleTransient()
            );
            // Audit logs and their entity records are registered as separate generic repositories,
            // one for each entity type.
            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiAuditLog>>()
                .ImplementedBy<UiPathRepositoryBase<UiAuditLog>>()
                .Named("UiAuditLogRepository")
                .IsDefault()
                .LifestyleTransient()
            );
            IocManager.IocContainer.Register(Component
                .For<IUiPathRepository<UiAuditLogEntity>>()
                .ImplementedBy<UiPathRepositoryBase<UiAuditLogEntity>>()
                .Named("UiAuditLogEntityRepository")
                .IsDefault()
                .LifestyleTransient()
            );
            // Robot licenses and their logs each have a dedicated interface and class, registered
            // the same way as the other repositories.
            IocManager.IocContainer.Register(Component
                .For<IRobotLicensesRepository>()
                .ImplementedBy<RobotLicensesRepository>()
                .Named("RobotLicensesRepository")
                .IsDefault()
                .LifestyleTransient()
            );
            IocManager.IocContainer.Register(Component
                .For<IRobotLicenseLogsRepository>()
                .ImplementedBy<RobotLicenseLogsRepository>()
                .Named("RobotLicenseLogsRepository")
                .IsDefault()
                .LifestyleTransient()
            );
        }
    }
}
