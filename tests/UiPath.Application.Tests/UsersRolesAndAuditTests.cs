/*
 * Checks user and role rules and the audit trail through the shared fixture's services. The first
 * test creates a role granting one permission, checks that role names are unique, creates a user
 * in that role and the fixture's unit, and checks the user's roles, permissions, full name and
 * email confirmation. The second puts an Auditor for environment creation on the test auditor
 * provider, creates an environment, commits, and reads the stored trail back as a sentence. The
 * provider is cleared in a finally block so later tests in the collection do not report to this
 * auditor.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Runtime.Session;
using UiPath.Application.Audit;
using UiPath.Application.Dto;
using UiPath.Application.Dto.OrganizationUnits;
using UiPath.Application.Dto.Roles;
using UiPath.Application.Interfaces;
using UiPath.Application.Roles;
using UiPath.Core.Audit;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Exceptions;
using UiPath.Core.Model;
using UiPath.Core.Users.Dto;
using UiPath.Users;
using Xunit;

namespace UiPath.Application.Tests
{
    [Collection(ApplicationCollection.Name)]
    public class UsersRolesAndAuditTests
    {
        private readonly ApplicationFixture _fixture;

        public UsersRolesAndAuditTests(ApplicationFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task UsersGetTheirRolesAndRoleNamesAreUnique()
        {
            var roles = _fixture.Resolve<IRoleService>();
            var users = _fixture.Resolve<IUserService>();
            // Only Robots.View is granted, so the user holds it and lacks Robots.Delete.
            var viewRobots = new[] { new UiPath.Application.Dto.Permissions.PermissionDto { Name = "Robots.View", IsGranted = true } };
            await _fixture.Call(() => roles.CreateAsync(new RoleDto { Name = "Reviewers", Groups = "corp\\reviewers", Permissions = viewRobots }));
            // A second role named "Reviewers" is rejected with BadRequestException even with no
            // Groups set.
            await Assert.ThrowsAsync<BadRequestException>(() => _fixture.Call(() => roles.CreateAsync(new RoleDto { Name = "Reviewers", Permissions = viewRobots })));

            // Roles are given by name and the organization unit by the fixture's unit id.
            var user = await _fixture.Call(() => users.CreateAsync(new UserDto
            {
                UserName = "jdoe", Name = "John", Surname = "Doe", EmailAddress = "jdoe@example.com", Password = "Passw0rd!",
                RolesList = new[] { "Reviewers" }, OrganizationUnits = new[] { new OrganizationUnitDto { Id = _fixture.OrganizationUnitId } }
            }));
            // FullName joins Name and Surname with a space.
            Assert.Equal("John Doe", user.FullName);
            var stored = await _fixture.Call(() => _fixture.Resolve<UiPath.Core.Services.Users.UserManager>().GetRolesAsync(user.Id));
            Assert.Equal(new[] { "Reviewers" }, stored);
            var userManager = _fixture.Resolve<UiPath.Core.Services.Users.UserManager>();
            Assert.True(await _fixture.Call(() => userManager.IsGrantedAsync(user.Id, "Robots.View")));
            Assert.False(await _fixture.Call(() => userManager.IsGrantedAsync(user.Id, "Robots.Delete")));

            var resetToken = await _fixture.Call(() => userManager.GeneratePasswordResetTokenAsync(user.Id));
            // A password reset token is not accepted as an email confirmation code; only the token
            // generated for email confirmation confirms the address.
            await Assert.ThrowsAsync<Abp.UI.UserFriendlyException>(() => _fixture.Call(() => users.ConfirmEmailAsync(user.Id, resetToken)));
            var code = await _fixture.Call(() => userManager.GenerateEmailConfirmationTokenAsync(user.Id));
            await _fixture.Call(() => users.ConfirmEmailAsync(user.Id, code));
            Assert.True(await _fixture.Call(() => userManager.IsEmailConfirmedAsync(user.Id)));

            // A user given only a user name, with no roles, is rejected with BadRequestException.
            await Assert.ThrowsAsync<BadRequestException>(() => _fixture.Call(() => users.CreateAsync(new UserDto { UserName = "noroles" })));
        }

        [Fact]
        public async Task ChangesAreAuditedAsSentences()
        {
            var configuration = new AuditorConfiguration();
            // The display name comes from UiEnvironment.Name, which puts "Audited" in the trail's
            // sentence.
            configuration.Components[AuditComponent.Environment] = new AuditorComponentConfigurator
            {
                PrimaryEntityType = typeof(UiEnvironment),
                DisplayNameEntityType = typeof(UiEnvironment),
                DisplayNamePropertiesInfo = new[] { typeof(UiEnvironment).GetProperty(nameof(UiEnvironment.Name)) }
            };
            var store = _fixture.Resolve<IAuditStore>();
            // The Auditor writes to the resolved IAuditStore; its info names the fixture's tenant
            // and admin as the actor.
            var auditor = new Auditor(new AuditorInfo { Component = AuditComponent.Environment, Action = AuditAction.Create, TenantId = _fixture.TenantId, UserId = _fixture.AdminUserId, ExecutionTime = DateTime.UtcNow }, configuration, store);
            // The cast holds only if the fixture registers TestAuditorProvider as the
            // IAuditorProvider.
            var provider = (TestAuditorProvider)_fixture.Resolve<IAuditorProvider>();
            provider.Current = auditor;
            try
            {
                await _fixture.Call(() => _fixture.Resolve<IEnvironmentsService>().CreateAsync(new EnvironmentDto { Name = "Audited", Type = EnvironmentType.Test }));
                // Commit runs inside Call so the write to the store happens in the fixture's usual
                // call context.
                await _fixture.Call(() => { auditor.Commit(); return Task.CompletedTask; });
            }
            finally
            {
                provider.Current = null;
            }

            var trail = await _fixture.Call(() => Task.FromResult(store.FindAll(new AllQuery<AuditLogDto, long>()).Data.ToList()));
            // "admin" is the acting user and "Audited" the display name taken from the configured
            // Name property.
            Assert.Contains(trail, a => a.OperationText == "admin created environment Audited");
        }
    }
}
