using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Abp;
using Abp.Organizations;
using UiPath.Core.Audit;
using UiPath.Core.Enums;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using Xunit;

namespace UiPath.EntityFramework.Tests
{
    [Collection(DataLayerCollection.Name)]
    public class OrganizationUnitAndAuditTests
    {
        private readonly DataLayerFixture _fixture;

        public OrganizationUnitAndAuditTests(DataLayerFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task RowsAreStampedWithAndScopedToTheCurrentUnit()
        {
            long otherUnitId;
            using (var uow = _fixture.Begin())
            using (_fixture.Session(_fixture.TenantId, null))
            {
                otherUnitId = await _fixture.Resolve<IOrganizationUnitsRepository>()
                    .InsertAndGetIdAsync(new OrganizationUnit { TenantId = _fixture.TenantId, DisplayName = "Other", Code = "00002" });
                uow.Complete();
            }

            using (var uow = _fixture.Begin())
            using (_fixture.SignIn(_fixture.OrganizationUnitId))
            {
                var robots = _fixture.Resolve<IUiPathRepository<UiRobot>>();
                var own = robots.Insert(RepositoryTests.NewRobot("OwnUnit"));
                // A unit set by the caller is kept.
                var other = RepositoryTests.NewRobot("OtherUnit");
                other.OrganizationUnitId = otherUnitId;
                robots.Insert(other);
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                Assert.Equal(_fixture.OrganizationUnitId, own.OrganizationUnitId);
                var visible = robots.GetAll().Where(r => r.Name.EndsWith("Unit")).Select(r => r.Name).ToList();
                Assert.Equal(new[] { "OwnUnit" }, visible);

                var units = _fixture.Resolve<IOrganizationUnitsRepository>();
                Assert.True(await units.HasDependentEntitiesAsync(otherUnitId));
                uow.Complete();
            }

            // Signed in with no unit chosen, a new scoped row cannot be saved.
            using (_fixture.Begin())
            using (_fixture.SignIn(null))
            {
                _fixture.Resolve<IUiPathRepository<UiRobot>>().Insert(RepositoryTests.NewRobot("NoUnit"));
                var error = await Assert.ThrowsAsync<AbpException>(() => _fixture.CurrentUnitOfWork.SaveChangesAsync());
                Assert.Contains("organization unit", error.Message);
            }
        }

        [Fact]
        public async Task SavesHandTheirEntriesToTheCurrentAuditor()
        {
            var configuration = new AuditorConfiguration();
            configuration.Components[AuditComponent.Robots] = new AuditorComponentConfigurator
            {
                PrimaryEntityType = typeof(UiRobot),
                DisplayNameEntityType = typeof(UiRobot),
                DisplayNamePropertiesInfo = new[] { typeof(UiRobot).GetProperty(nameof(UiRobot.Name)) }
            };
            configuration.Types[typeof(UiRobot)] = new AuditorTypeConfigurator(typeof(UiRobot), nameof(UiRobot.ExecutionSettingsData));
            configuration.IgnoredTypes.Add(typeof(UiSession));
            var auditor = new RecordingAuditor(new AuditorInfo { Component = AuditComponent.Robots, Action = AuditAction.Create }, configuration);

            _fixture.Auditors.Current = auditor;
            try
            {
                using (var uow = _fixture.Begin())
                using (_fixture.SignIn(_fixture.OrganizationUnitId))
                {
                    var robots = _fixture.Resolve<IUiPathRepository<UiRobot>>();
                    var robot = RepositoryTests.NewRobot("Audited");
                    robot.ExecutionSettingsData = "{}";
                    robots.Insert(robot);
                    await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                    var added = Assert.Single(auditor.Entries);
                    Assert.Equal(AuditAction.Added, added.Action);
                    Assert.Equal(nameof(UiRobot), added.EntityName);
                    Assert.Equal(robot.Id, added.EntityId);
                    Assert.True(added.IsPrimary);
                    Assert.Equal("Audited", added.DisplayName);
                    Assert.Equal("Audited", added.Values[nameof(UiRobot.Name)]);
                    Assert.False(added.Values.ContainsKey(nameof(UiRobot.ExecutionSettingsData)));

                    // A soft delete is audited as a deletion; ignored types are not audited.
                    auditor.Entries.Clear();
                    _fixture.Context.Sessions.Add(new UiSession { RobotId = robot.Id, ReportingTime = DateTime.UtcNow });
                    await robots.DeleteAsync(robot.Id);
                    await _fixture.CurrentUnitOfWork.SaveChangesAsync();
                    var deleted = Assert.Single(auditor.Entries);
                    Assert.Equal(AuditAction.Deleted, deleted.Action);
                    Assert.Equal(robot.Id, deleted.EntityId);
                    uow.Complete();
                }
            }
            finally
            {
                _fixture.Auditors.Current = null;
            }
        }
    }
}
