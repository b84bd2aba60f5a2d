/*
 * Sets up Entity Framework code-first migrations for UiPathDbContext and seeds the host database
 * after they run. Seeding runs only when no Tenant is set. It then calls the seed builders in a
 * fixed order. The default tenant's id is passed to the tenant user, role and organization unit
 * builders. The default user's id is passed to the organization unit builder. One final
 * SaveChanges stores the rows that the builders add but do not save themselves.
 */
using System.Data.Entity.Migrations;
using Abp.Domain.Entities;
using Abp.MultiTenancy;
using Abp.Zero.EntityFramework;
using EntityFramework.DynamicFilters;
using Microsoft.AspNet.Identity;
using UiPath.EntityFramework;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.Users;
using UiPath.Core.Services.Authorization;
using Abp.Organizations;
using Abp.Authorization;
using UiPath.Core.Model.MultiTenancy;
using Abp.Authorization.Users;
using Abp.Authorization.Roles;
using Abp.Configuration;
using Abp.Localization;
using UiPath.Migrations.SeedData;

namespace UiPath.Migrations
{
    public sealed class Configuration : DbMigrationsConfiguration<EntityFramework.UiPathDbContext>, IMultiTenantSeed
    {


        public AbpTenantBase Tenant { get; set; }

        public Configuration()
        {
            // Schema changes are applied only through explicit migration classes.
            AutomaticMigrationsEnabled = false;
            // ContextKey separates this context's rows in the migrations history table.
            ContextKey = "UiPath";
            // The value is in seconds, so migration commands may run for up to 15 minutes.
            CommandTimeout = 900;
        }

        /// <summary>
        /// The seed of a database made without migrations (SQLite).
        /// </summary>
        internal void SeedDatabase(UiPathDbContext context) => Seed(context);

        protected override void Seed(UiPathDbContext context)
        {
            // Filters are turned off so the seed lookups also see rows that the context's dynamic
            // filters would hide.
            context.DisableAllFilters();
            // A null Tenant means a host-database seed. When a tenant is set, nothing is seeded.
            if (Tenant == null)
            {
                //Host seed
                new InitialHostDbBuilder(context).Create();

                //Default tenant seed (in host database).
                var defaultTenantId = new DefaultTenantCreator(context).Create();

                //User "admin" and "Default" tenant
                var defaultUserId = new TenantRoleAndUserBuilder(context, defaultTenantId).Create();

                //Create default administration roles and permissions
                new RolesCreator(context, defaultTenantId).CreateDefaultRoles();

                //Create default organization unit
                new DefaultOrganizationUnitCreator(context, defaultTenantId, defaultUserId).Create();

                // This saves the adds and removals that the builders leave pending, such as role
                // permissions and the user to organization unit link.
                context.SaveChanges();
            }
        }
    }
}
