/*
 * Checks the seeded database the fixture starts from. That covers the host admin and role, and the
 * default tenant with its admin, Administrator and Robot roles, permissions and organization unit.
 * It also covers the edition, languages and settings. A second test shows that running the role
 * seeding again restores a removed permission without doubling existing ones. Both tests open a
 * unit with Begin and switch off both tenant filters, so host rows (TenantId null) and tenant rows
 * show up in one query.
 */
using System.Linq;
using Abp.Authorization.Roles;
using Abp.Domain.Uow;
using Microsoft.AspNet.Identity;
using Xunit;

namespace UiPath.EntityFramework.Tests
{
    [Collection(DataLayerCollection.Name)]
    public class SeedTests
    {
        private readonly DataLayerFixture _fixture;

        public SeedTests(DataLayerFixture fixture) => _fixture = fixture;

        [Fact]
        public void NewDatabaseIsCreatedAndSeeded()
        {
            using (var uow = _fixture.Begin())
            using (_fixture.CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            {
                var context = _fixture.Context;

                var hostAdmin = context.Users.Single(u => u.TenantId == null && u.UserName == "admin");
                // The stored value is a hash, so it is checked with PasswordHasher rather than
                // compared as text.
                Assert.Equal(PasswordVerificationResult.Success, new PasswordHasher().VerifyHashedPassword(hostAdmin.Password, "3edcVFR$"));
                Assert.True(context.Roles.Any(r => r.TenantId == null && r.Name == "Administrator" && r.IsStatic));

                var tenant = context.Tenants.Single(t => t.TenancyName == "Default");
                var tenantAdmin = context.Users.Single(u => u.TenantId == tenant.Id && u.UserName == "admin");
                Assert.Equal("admin@defaulttenant.com", tenantAdmin.EmailAddress);
                var adminRole = context.Roles.Single(r => r.TenantId == tenant.Id && r.Name == "Administrator");
                var robotRole = context.Roles.Single(r => r.TenantId == tenant.Id && r.Name == "Robot");
                Assert.True(context.UserRoles.Any(ur => ur.UserId == tenantAdmin.Id && ur.RoleId == adminRole.Id));

                // Groups are granted with their actions; a group the Robot role lacks is stored as not granted.
                var permissions = context.Permissions.OfType<RolePermissionSetting>().Where(p => p.TenantId == tenant.Id).ToList();
                Assert.Contains(permissions, p => p.RoleId == adminRole.Id && p.Name == "Users.Delete" && p.IsGranted);
                Assert.Contains(permissions, p => p.RoleId == robotRole.Id && p.Name == "Transactions.Create" && p.IsGranted);
                // Robot has a row for Users that is not granted; Robots.Delete has no row at all
                // for it.
                Assert.Contains(permissions, p => p.RoleId == robotRole.Id && p.Name == "Users" && !p.IsGranted);
                Assert.DoesNotContain(permissions, p => p.RoleId == robotRole.Id && p.Name == "Robots.Delete");
                // Host-level role permissions are seeded too, with a TenantId of null.
                Assert.True(context.Permissions.OfType<RolePermissionSetting>().Any(p => p.TenantId == null && p.Name == "Robots.Edit"));

                // Single requires exactly one organization unit for the tenant.
                var unit = context.OrganizationUnits.Single(ou => ou.TenantId == tenant.Id);
                Assert.Equal("Default", unit.DisplayName);
                Assert.True(context.UserOrganizationUnits.Any(uou => uou.OrganizationUnitId == unit.Id && uou.UserId == tenantAdmin.Id));

                Assert.True(context.Editions.Any(e => e.Name == "Standard"));
                // Exactly eight host languages are seeded.
                Assert.Equal(8, context.Languages.Count(l => l.TenantId == null));
                Assert.True(context.Settings.Any(s => s.TenantId == null && s.Name == "Abp.Localization.DefaultLanguageName" && s.Value == "en"));
                Assert.True(context.Settings.Any(s => s.TenantId == tenant.Id && s.Name == "LoggingIndex" && s.Value == "default"));
                uow.Complete();
            }
        }

        [Fact]
        public void DefaultRolesRunAgainAddOnlyMissingPermissions()
        {
            using (var uow = _fixture.Begin())
            using (_fixture.CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            {
                var context = _fixture.Context;
                var adminRole = context.Roles.Single(r => r.TenantId == _fixture.TenantId && r.Name == "Administrator");
                // Counts the admin role's rows with a given name; a result of 1 means present
                // exactly once.
                int Count(string name) => context.Permissions.OfType<RolePermissionSetting>().Count(p => p.RoleId == adminRole.Id && p.Name == name);
                // Removes the Assets row and saves, so the seeder sees it missing.
                context.Permissions.Remove(context.Permissions.OfType<RolePermissionSetting>().Single(p => p.RoleId == adminRole.Id && p.Name == "Assets"));
                context.SaveChanges();

                // Runs the role seeding again on the same context and tenant.
                new UiPath.Migrations.SeedData.RolesCreator(context, _fixture.TenantId).CreateDefaultRoles();
                context.SaveChanges();

                // Assets is back exactly once, and Assets.View, which was never removed, is still
                // there only once.
                Assert.Equal(1, Count("Assets"));
                Assert.Equal(1, Count("Assets.View"));
                uow.Complete();
            }
        }
    }
}
