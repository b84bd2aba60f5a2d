/*
 * Exercises the data layer through DataLayerFixture: how rows get stamped with and filtered by
 * organization unit, and how saves are audited. The first test creates a second unit, inserts one
 * robot into it explicitly and one with no unit set, then counts what is visible under the default
 * unit, with no user signed in, and with no unit chosen. The second installs a RecordingAuditor
 * configured for robots, checks the entries for an insert and a delete, then writes the log and
 * entries as the audit store does and reads them back. The auditor is cleared in finally for later
 * tests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Organizations;
using UiPath.Core.Audit;
using UiPath.Core.Enums;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Audit;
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
            // Created under the default unit; the returned id is set on a robot below.
            var otherUnitId = await _fixture.InUnitAsync(() => _fixture.Resolve<IOrganizationUnitsRepository>()
                .InsertAndGetIdAsync(new OrganizationUnit { TenantId = _fixture.TenantId, DisplayName = "Other", Code = "00002" }));

            // Both inserts share one unit of work; InsertAsync returns the saved robot, which
            // gives own.
            var own = await _fixture.InUnitAsync(() =>
            {
                var robots = _fixture.Resolve<IUiPathRepository<UiRobot>>();
                // A unit set by the caller is kept.
                var other = RepositoryTests.NewRobot("OtherUnit");
                other.OrganizationUnitId = otherUnitId;
                robots.Insert(other);
                return robots.InsertAsync(RepositoryTests.NewRobot("OwnUnit"));
            });
            // The robot with no unit set is stamped with the current unit.
            Assert.Equal(_fixture.OrganizationUnitId, own.OrganizationUnitId);

            // Under the default unit the filter hides OtherUnit, so only OwnUnit is listed.
            var visible = await _fixture.InUnitAsync(() => Task.FromResult(
                _fixture.Resolve<IUiPathRepository<UiRobot>>().GetAll().Where(r => r.Name.EndsWith("Unit")).Select(r => r.Name).ToList()));
            Assert.Equal(new[] { "OwnUnit" }, visible);

            // Work with no one signed in (background jobs) sees every unit's rows.
            using (_fixture.Session(_fixture.TenantId, null))
            using (var uow = _fixture.Begin())
            {
                // Both robots count, the one in the other unit included.
                Assert.Equal(2, _fixture.Resolve<IUiPathRepository<UiRobot>>().Count(r => r.Name.EndsWith("Unit")));
                uow.Complete();
            }

            // With no unit chosen the filter is off, but a new scoped row cannot be saved.
            var all = await _fixture.InUnitAsync(() => Task.FromResult(
                _fixture.Resolve<IUiPathRepository<UiRobot>>().Count(r => r.Name.EndsWith("Unit"))), inDefaultUnit: false);
            Assert.Equal(2, all);
            // The failure message names the organization unit, which shows why the insert is
            // refused.
            var error = await Assert.ThrowsAsync<AbpException>(() => _fixture.InUnitAsync(() =>
                _fixture.Resolve<IUiPathRepository<UiRobot>>().InsertAsync(RepositoryTests.NewRobot("NoUnit")), inDefaultUnit: false));
            Assert.Contains("organization unit", error.Message);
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
            // Leaves ExecutionSettingsData out of the entry's values, as the check that Values
            // lacks that key shows.
            configuration.Types[typeof(UiRobot)] = new AuditorTypeConfigurator(typeof(UiRobot), nameof(UiRobot.ExecutionSettingsData));
            // UiSession is ignored, so the session added next to the delete yields no entry.
            configuration.IgnoredTypes.Add(typeof(UiSession));
            var auditor = new RecordingAuditor(new AuditorInfo { Component = AuditComponent.Robots, Action = AuditAction.Create, TenantId = _fixture.TenantId }, configuration);

            _fixture.Auditors.Current = auditor;
            try
            {
                var robot = RepositoryTests.NewRobot("Audited");
                robot.ExecutionSettingsData = "{}";
                await _fixture.InUnitAsync(() => _fixture.Resolve<IUiPathRepository<UiRobot>>().InsertAsync(robot));

                // Exactly one entry for the insert, marked primary, with the Name value as display
                // name.
                var added = Assert.Single(auditor.Entries);
                Assert.Equal(AuditAction.Added, added.Action);
                Assert.Equal(nameof(UiRobot), added.EntityName);
                // The robot's Id is filled in by the save, so it matches the entry.
                Assert.Equal(robot.Id, added.EntityId);
                Assert.True(added.IsPrimary);
                Assert.Equal("Audited", added.DisplayName);
                Assert.Equal("Audited", added.Values[nameof(UiRobot.Name)]);
                Assert.False(added.Values.ContainsKey(nameof(UiRobot.ExecutionSettingsData)));

                // A delete (made soft on save) is audited as a deletion; ignored types are not audited.
                auditor.Entries.Clear();
                await _fixture.InUnitAsync(async () =>
                {
                    // The session is added straight to the context and saved in the same unit as
                    // the delete.
                    _fixture.Context.Sessions.Add(new UiSession { RobotId = robot.Id, ReportingTime = DateTime.UtcNow });
                    await _fixture.Resolve<IUiPathRepository<UiRobot>>().DeleteAsync(robot.Id);
                    return 0;
                });
                // A single entry: the delete, though made soft, is recorded as Deleted, and the
                // ignored session adds none.
                var deleted = Assert.Single(auditor.Entries);
                Assert.Equal(AuditAction.Deleted, deleted.Action);
                Assert.Equal(robot.Id, deleted.EntityId);

                // The trail as the audit store writes it: the operation, then its entries in bulk.
                _fixture.Auditors.Current = null;
                var stored = await _fixture.InUnitAsync(async () =>
                {
                    // The log row is inserted first to get the id its entry rows refer to.
                    var logId = await _fixture.Resolve<IUiPathRepository<UiAuditLog>>().InsertAndGetIdAsync(UiAuditLog.CreateFromAuditorInfo(auditor.Info));
                    _fixture.Resolve<IUiPathRepository<UiAuditLogEntity>>().BulkInsert(new[] { added, deleted }.Select(e => UiAuditLogEntity.CreateFromAuditorEntry(e, logId)));
                    return logId;
                });
                var trail = await _fixture.InUnitAsync(() => Task.FromResult(
                    _fixture.Resolve<IUiPathRepository<UiAuditLog>>().Get(stored, new[] { nameof(UiAuditLog.Entities) })));
                Assert.Equal(AuditComponent.Robots, trail.Component);
                // Ordered by Id, the entries read in the order they were bulk inserted: added,
                // then deleted.
                Assert.Equal(new[] { AuditAction.Added, AuditAction.Deleted }, trail.Entities.OrderBy(e => e.Id).Select(e => e.Action).ToArray());
                // CustomData holds the entry's values as JSON, including the robot's Name.
                Assert.Contains("\"Name\":\"Audited\"", trail.Entities.First().CustomData);
            }
            finally
            {
                // Reset so later tests in the collection do not hand entries to this auditor.
                _fixture.Auditors.Current = null;
            }
        }
    }
}
