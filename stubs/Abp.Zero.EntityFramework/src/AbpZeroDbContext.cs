// Stand-in for ASP.NET Boilerplate (Abp.Zero.EntityFramework.dll): AbpZeroDbContext with the sets
// of module zero's entities, ChangeAbpTablePrefix, the module, and the migrator that creates or
// migrates the host (or a tenant) database and seeds it.
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Transactions;
using Abp.Application.Editions;
using Abp.Application.Features;
using Abp.Auditing;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.BackgroundJobs;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFramework;
using Abp.Localization;
using Abp.Modules;
using Abp.MultiTenancy;
using Abp.Notifications;
using Abp.Organizations;
using Abp.Zero;

namespace Abp.Zero.EntityFramework
{
    public abstract class AbpZeroDbContext<TTenant, TRole, TUser> : AbpDbContext
        where TTenant : AbpTenant<TUser>
        where TRole : AbpRole<TUser>
        where TUser : AbpUser<TUser>
    {
        public virtual IDbSet<TTenant> Tenants { get; set; }
        public virtual IDbSet<Edition> Editions { get; set; }
        public virtual IDbSet<FeatureSetting> FeatureSettings { get; set; }
        public virtual IDbSet<TenantFeatureSetting> TenantFeatureSettings { get; set; }
        public virtual IDbSet<EditionFeatureSetting> EditionFeatureSettings { get; set; }
        public virtual IDbSet<BackgroundJobInfo> BackgroundJobs { get; set; }
        public virtual IDbSet<UserAccount> UserAccounts { get; set; }
        public virtual IDbSet<TRole> Roles { get; set; }
        public virtual IDbSet<TUser> Users { get; set; }
        public virtual IDbSet<UserLogin> UserLogins { get; set; }
        public virtual IDbSet<UserLoginAttempt> UserLoginAttempts { get; set; }
        public virtual IDbSet<UserRole> UserRoles { get; set; }
        public virtual IDbSet<UserClaim> UserClaims { get; set; }
        public virtual IDbSet<PermissionSetting> Permissions { get; set; }
        public virtual IDbSet<RolePermissionSetting> RolePermissions { get; set; }
        public virtual IDbSet<UserPermissionSetting> UserPermissions { get; set; }
        public virtual IDbSet<Setting> Settings { get; set; }
        public virtual IDbSet<AuditLog> AuditLogs { get; set; }
        public virtual IDbSet<ApplicationLanguage> Languages { get; set; }
        public virtual IDbSet<ApplicationLanguageText> LanguageTexts { get; set; }
        public virtual IDbSet<OrganizationUnit> OrganizationUnits { get; set; }
        public virtual IDbSet<UserOrganizationUnit> UserOrganizationUnits { get; set; }
        public virtual IDbSet<NotificationInfo> Notifications { get; set; }
        public virtual IDbSet<TenantNotificationInfo> TenantNotifications { get; set; }
        public virtual IDbSet<UserNotificationInfo> UserNotifications { get; set; }
        public virtual IDbSet<NotificationSubscriptionInfo> NotificationSubscriptions { get; set; }

        protected AbpZeroDbContext() { }
        protected AbpZeroDbContext(string nameOrConnectionString) : base(nameOrConnectionString) { }
        protected AbpZeroDbContext(DbCompiledModel model) : base(model) { }
        protected AbpZeroDbContext(DbConnection existingConnection, bool contextOwnsConnection) : base(existingConnection, contextOwnsConnection) { }
        protected AbpZeroDbContext(string nameOrConnectionString, DbCompiledModel model) : base(nameOrConnectionString, model) { }
        protected AbpZeroDbContext(ObjectContext objectContext, bool dbContextOwnsObjectContext) : base(objectContext, dbContextOwnsObjectContext) { }
        protected AbpZeroDbContext(DbConnection existingConnection, DbCompiledModel model, bool contextOwnsConnection) : base(existingConnection, model, contextOwnsConnection) { }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Entity<UserLogin>().Property(e => e.LoginProvider).IsRequired();
        }
    }

    public static class AbpZeroDbModelBuilderExtensions
    {
        /// <summary>Names every module zero table prefix + its plain name ("Abp" by default), in the given schema.</summary>
        public static void ChangeAbpTablePrefix<TTenant, TRole, TUser>(this DbModelBuilder modelBuilder, string prefix, string schemaName = null)
            where TTenant : AbpTenant<TUser>
            where TRole : AbpRole<TUser>
            where TUser : AbpUser<TUser>
        {
            prefix = prefix ?? "";
            SetTableName<AuditLog>(modelBuilder, prefix + "AuditLogs", schemaName);
            SetTableName<BackgroundJobInfo>(modelBuilder, prefix + "BackgroundJobs", schemaName);
            SetTableName<Edition>(modelBuilder, prefix + "Editions", schemaName);
            SetTableName<FeatureSetting>(modelBuilder, prefix + "Features", schemaName);
            SetTableName<EditionFeatureSetting>(modelBuilder, prefix + "Features", schemaName);
            SetTableName<TenantFeatureSetting>(modelBuilder, prefix + "Features", schemaName);
            SetTableName<ApplicationLanguage>(modelBuilder, prefix + "Languages", schemaName);
            SetTableName<ApplicationLanguageText>(modelBuilder, prefix + "LanguageTexts", schemaName);
            SetTableName<NotificationInfo>(modelBuilder, prefix + "Notifications", schemaName);
            SetTableName<NotificationSubscriptionInfo>(modelBuilder, prefix + "NotificationSubscriptions", schemaName);
            SetTableName<OrganizationUnit>(modelBuilder, prefix + "OrganizationUnits", schemaName);
            SetTableName<PermissionSetting>(modelBuilder, prefix + "Permissions", schemaName);
            SetTableName<RolePermissionSetting>(modelBuilder, prefix + "Permissions", schemaName);
            SetTableName<UserPermissionSetting>(modelBuilder, prefix + "Permissions", schemaName);
            SetTableName<TRole>(modelBuilder, prefix + "Roles", schemaName);
            SetTableName<Setting>(modelBuilder, prefix + "Settings", schemaName);
            SetTableName<TenantNotificationInfo>(modelBuilder, prefix + "TenantNotifications", schemaName);
            SetTableName<TTenant>(modelBuilder, prefix + "Tenants", schemaName);
            SetTableName<UserAccount>(modelBuilder, prefix + "UserAccounts", schemaName);
            SetTableName<UserClaim>(modelBuilder, prefix + "UserClaims", schemaName);
            SetTableName<UserLoginAttempt>(modelBuilder, prefix + "UserLoginAttempts", schemaName);
            SetTableName<UserLogin>(modelBuilder, prefix + "UserLogins", schemaName);
            SetTableName<UserNotificationInfo>(modelBuilder, prefix + "UserNotifications", schemaName);
            SetTableName<UserOrganizationUnit>(modelBuilder, prefix + "UserOrganizationUnits", schemaName);
            SetTableName<UserRole>(modelBuilder, prefix + "UserRoles", schemaName);
            SetTableName<TUser>(modelBuilder, prefix + "Users", schemaName);
        }

        private static void SetTableName<TEntity>(DbModelBuilder modelBuilder, string tableName, string schemaName) where TEntity : class
        {
            if (schemaName == null) modelBuilder.Entity<TEntity>().ToTable(tableName);
            else modelBuilder.Entity<TEntity>().ToTable(tableName, schemaName);
        }
    }

    [DependsOn(typeof(AbpZeroCoreModule), typeof(AbpEntityFrameworkModule))]
    public class AbpZeroEntityFrameworkModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpZeroEntityFrameworkModule).Assembly);
        }
    }

    /// <summary>Seeds what a migration configuration seeds for a tenant (null: the host).</summary>
    public interface IMultiTenantSeed
    {
        AbpTenantBase Tenant { get; set; }
    }

    public abstract class AbpZeroDbMigrator<TDbContext, TConfiguration> : IAbpZeroDbMigrator, ITransientDependency
        where TDbContext : DbContext
        where TConfiguration : DbMigrationsConfiguration<TDbContext>, IMultiTenantSeed, new()
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IDbPerTenantConnectionStringResolver _connectionStringResolver;
        private readonly IIocResolver _iocResolver;

        protected AbpZeroDbMigrator(IUnitOfWorkManager unitOfWorkManager, IDbPerTenantConnectionStringResolver connectionStringResolver, IIocResolver iocResolver)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _connectionStringResolver = connectionStringResolver;
            _iocResolver = iocResolver;
        }

        public virtual void CreateOrMigrateForHost() => CreateOrMigrate(null);
        public virtual void CreateOrMigrateForTenant(AbpTenantBase tenant)
        {
            if (tenant.ConnectionString.IsNullOrEmptyString()) return;
            CreateOrMigrate(tenant);
        }

        protected virtual void CreateOrMigrate(AbpTenantBase tenant)
        {
            var args = new DbPerTenantConnectionStringResolveArgs(tenant?.Id, tenant == null ? MultiTenancySides.Host : MultiTenancySides.Tenant);
            args["DbContextType"] = typeof(TDbContext);
            args["DbContextConcreteType"] = typeof(TDbContext);
            var nameOrConnectionString = _connectionStringResolver.GetNameOrConnectionString(args);

            using (var uow = _unitOfWorkManager.Begin(TransactionScopeOption.Suppress))
            {
                using (var dbContext = _iocResolver.ResolveAsDisposable<TDbContext>(new { nameOrConnectionString }))
                {
                    var dbInitializer = new MigrateDatabaseToLatestVersion<TDbContext, TConfiguration>(true, new TConfiguration { Tenant = tenant });
                    dbInitializer.InitializeDatabase(dbContext.Object);
                    _unitOfWorkManager.Current.SaveChanges();
                    uow.Complete();
                }
            }
        }
    }

    public interface IAbpZeroDbMigrator
    {
        void CreateOrMigrateForHost();
        void CreateOrMigrateForTenant(AbpTenantBase tenant);
    }

    internal static class StringHelper
    {
        public static bool IsNullOrEmptyString(this string s) => string.IsNullOrEmpty(s);
    }
}
