/*
 * Exercises the generic and specialised repositories through the shared data-layer fixture. It
 * covers reads, writes and NotFoundException on the generic repository, and the robot links of a
 * schedule. It also covers release versions replaced on update and then pruned, SQL commands
 * prefixed with a caller comment, and which login attempts get stored. Each step runs in its own
 * unit through InUnitAsync. Entities returned by one unit are passed to the next one detached, as
 * a request would send them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Authorization.Users;
using UiPath.Core.Exceptions;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using Xunit;

namespace UiPath.EntityFramework.Tests
{
    [Collection(DataLayerCollection.Name)]
    public class RepositoryTests
    {
        private readonly DataLayerFixture _fixture;

        public RepositoryTests(DataLayerFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Each robot gets a fresh Guid key in "D" form, so repeated calls never clash; the machine
        /// name is derived from the name, e.g. "Sched1" gives "M-Sched1". QueueAndHeartbeatTests
        /// uses this helper too.
        /// </summary>
        internal static UiRobot NewRobot(string name) =>
            new UiRobot { Name = name, Key = Guid.NewGuid().ToString("D"), MachineName = "M-" + name, UserName = "u" };

        /// <summary>
        /// Resolves a repository from the fixture's container; call it inside a unit so the
        /// repository works on that unit's context.
        /// </summary>
        private T Repository<T>() => _fixture.Resolve<T>();

        [Fact]
        public async Task GenericRepositoryReadsWritesAndThrowsNotFound()
        {
            // InsertAndGetIdAsync returns the new key, which the later units use to find the row
            // again.
            var id = await _fixture.InUnitAsync(() =>
                Repository<IUiPathRepository<UiEnvironment>>().InsertAndGetIdAsync(new UiEnvironment { Name = "Generic", Description = "first" }));

            var stored = await _fixture.InUnitAsync(async () =>
            {
                var repository = Repository<IUiPathRepository<UiEnvironment>>();
                Assert.Equal("first", (await repository.FirstOrDefaultAsync(e => e.Name == "Generic")).Description);
                Assert.Equal(1, await repository.CountAsync(e => e.Name == "Generic"));
                Assert.Equal(new[] { id }, await repository.FindIdsAsync(e => e.Name == "Generic", null, true));
                // The entity read here is used after its unit ends, which makes it detached for
                // the update below.
                return repository.Get(id, null);
            });
            // Tenant and organization unit were never set on insert; the repository fills them in
            // from the fixture's current values.
            Assert.Equal(_fixture.TenantId, stored.TenantId);
            Assert.Equal(_fixture.OrganizationUnitId, stored.OrganizationUnitId);

            // The detached entity is edited and then handed to UpdateAsync in a new unit, so the
            // update must attach it rather than rely on tracking.
            stored.Description = "second";
            await _fixture.InUnitAsync(() => Repository<IUiPathRepository<UiEnvironment>>().UpdateAsync(stored));
            await _fixture.InUnitAsync(async () =>
            {
                var repository = Repository<IUiPathRepository<UiEnvironment>>();
                // GetAsync takes the names of navigation properties to include; here Robots is
                // loaded with the environment.
                Assert.Equal("second", (await repository.GetAsync(id, new[] { nameof(UiEnvironment.Robots) }, true)).Description);
                await repository.DeleteAsync(id);
                return 0;
            });
            await _fixture.InUnitAsync(async () =>
            {
                var repository = Repository<IUiPathRepository<UiEnvironment>>();
                // After the delete, both the sync Get and the async GetAsync throw
                // NotFoundException instead of returning null.
                Assert.Throws<NotFoundException>(() => repository.Get(id, null));
                await Assert.ThrowsAsync<NotFoundException>(() => repository.GetAsync(id, null, true));
                return 0;
            });
        }

        [Fact]
        public async Task ScheduleIsSavedWithItsRobots()
        {
            // Robots are inserted through the repository and the release through the context; one
            // SaveChangesAsync assigns all their ids.
            var (first, second, releaseId) = await _fixture.InUnitAsync(async () =>
            {
                var robots = Repository<IUiPathRepository<UiRobot>>();
                var release = _fixture.Context.Releases.Add(new UiRelease { Name = "R", ProcessKey = "P", Environment = new UiEnvironment { Name = "SchedEnv" } });
                var result = (robots.Insert(NewRobot("Sched1")), robots.Insert(NewRobot("Sched2")), release);
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();
                return (result.Item1, result.Item2, release.Id);
            });

            // The robots come detached, as in a request: they are linked, not inserted again.
            var schedule = await _fixture.InUnitAsync(() => Repository<IUiPathRepository<UiProcessSchedule>>().InsertAsync(new UiProcessSchedule
            {
                Name = "Nightly", ReleaseId = releaseId, StartProcessCron = "0 0 0 ? * *",
                ExecutorRobots = new List<UiRobot> { new UiRobot { Id = first.Id, Name = first.Name, Key = first.Key } }
            }));
            // The update replaces the executor set, swapping the first robot for the second.
            // TenantId, OrganizationUnitId and CreationTime are copied from the inserted schedule
            // because the object is built from scratch.
            await _fixture.InUnitAsync(() => Repository<IUiPathRepository<UiProcessSchedule>>().UpdateAsync(new UiProcessSchedule
            {
                Id = schedule.Id, Name = "Nightly", ReleaseId = releaseId, StartProcessCron = "0 0 1 ? * *",
                TenantId = schedule.TenantId, OrganizationUnitId = schedule.OrganizationUnitId, CreationTime = schedule.CreationTime,
                ExecutorRobots = new List<UiRobot> { new UiRobot { Id = second.Id } }
            }));

            await _fixture.InUnitAsync(async () =>
            {
                var stored = await Repository<IUiPathRepository<UiProcessSchedule>>().GetAsync(schedule.Id, new[] { nameof(UiProcessSchedule.ExecutorRobots) }, true);
                Assert.Equal("0 0 1 ? * *", stored.StartProcessCron);
                // Only the second robot remains linked, so the update replaced the set and did not
                // add to it.
                Assert.Equal(new[] { second.Id }, stored.ExecutorRobots.Select(r => r.Id));
                // Still exactly two "Sched" robots: the detached robot stubs were linked and not
                // inserted as new rows.
                Assert.Equal(2, Repository<IUiPathRepository<UiRobot>>().Count(r => r.Name.StartsWith("Sched")));
                return 0;
            });
        }

        [Fact]
        public async Task ReleaseVersionsFollowTheSavedRelease()
        {
            // The release is inserted with a new environment and two versions in one call.
            var release = await _fixture.InUnitAsync(() => Repository<IReleasesRepository>().InsertAsync(new UiRelease
            {
                Name = "Invoices", ProcessKey = "Invoices", Environment = new UiEnvironment { Name = "RelEnv" },
                Versions = new List<UiReleaseVersion> { new UiReleaseVersion { VersionNumber = "1.0.1" }, new UiReleaseVersion { VersionNumber = "1.0.2" } }
            }));
            var kept = release.Versions.Single(v => v.VersionNumber == "1.0.2");

            // The update lists only version 1.0.2, reusing its id, so 1.0.1 is expected to be
            // dropped from the release.
            await _fixture.InUnitAsync(() => Repository<IReleasesRepository>().UpdateAsync(new UiRelease
            {
                Id = release.Id, Name = "Invoices", ProcessKey = "Invoices", Description = "kept", EnvironmentId = release.EnvironmentId,
                TenantId = release.TenantId, OrganizationUnitId = release.OrganizationUnitId, CreationTime = release.CreationTime,
                Versions = new List<UiReleaseVersion> { new UiReleaseVersion { Id = kept.Id, ReleaseId = release.Id, VersionNumber = "1.0.2" } }
            }));
            await _fixture.InUnitAsync(async () =>
            {
                var stored = await Repository<IReleasesRepository>().GetAsync(release.Id, new[] { nameof(UiRelease.Versions) }, true);
                Assert.Equal("kept", stored.Description);
                Assert.Equal(new[] { "1.0.2" }, stored.Versions.Select(v => v.VersionNumber));
                // RemoveInactiveVersions is given the process key and a version number; the next
                // unit expects the release to have no versions left after it.
                await Repository<IReleasesRepository>().RemoveInactiveVersions("Invoices", "1.0.2");
                return 0;
            });
            await _fixture.InUnitAsync(async () =>
            {
                Assert.Empty((await Repository<IReleasesRepository>().GetAsync(release.Id, new[] { nameof(UiRelease.Versions) }, true)).Versions);
                return 0;
            });
        }

        [Fact]
        public async Task CommandsAreTaggedWithTheirCaller()
        {
            // DbInterception is global to Entity Framework. The finally block removes the recorder
            // even when the query throws, so it records only around this one count.
            var recorder = new CommandRecorder();
            System.Data.Entity.Infrastructure.Interception.DbInterception.Add(recorder);
            try
            {
                await _fixture.InUnitAsync(() => Repository<IUiPathRepository<UiRobot>>().CountAsync());
            }
            finally
            {
                System.Data.Entity.Infrastructure.Interception.DbInterception.Remove(recorder);
            }

            // At least one command must start with a block comment that ends right before its
            // SELECT.
            Assert.Contains(recorder.Commands, c => c.StartsWith("/* ") && c.Contains("*/ SELECT"));
        }

        /// <summary>
        /// Keeps the text of every command that returns a reader, which covers the SELECT that
        /// CountAsync sends.
        /// </summary>
        private class CommandRecorder : System.Data.Entity.Infrastructure.Interception.DbCommandInterceptor
        {
            public List<string> Commands { get; } = new List<string>();

            public override void ReaderExecuting(System.Data.Common.DbCommand command, System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext<System.Data.Common.DbDataReader> interceptionContext)
                => Commands.Add(command.CommandText);
        }

        [Fact]
        public async Task OnlyFailedAndPeopleLoginAttemptsAreStored()
        {
            // A user name carrying the robot provider's suffix, as a robot login would use.
            var robotName = $"key@{UiPath.Authorization.UiPathAuthorizationProvider.RobotProvider}";
            await _fixture.InUnitAsync(async () =>
            {
                var attempts = Repository<IUiPathRepository<UserLoginAttempt>>();
                // A successful robot login is not stored, and InsertAsync returns null for it; a
                // successful login with no user id is not stored either.
                Assert.Null(await attempts.InsertAsync(new UserLoginAttempt { TenantId = _fixture.TenantId, UserId = 5, UserNameOrEmailAddress = robotName, Result = AbpLoginResultType.Success }));
                Assert.Null(await attempts.InsertAsync(new UserLoginAttempt { TenantId = _fixture.TenantId, UserNameOrEmailAddress = "nobody", Result = AbpLoginResultType.Success }));
                // A failed robot login is stored, and so is a successful login by a real user.
                Assert.NotNull(await attempts.InsertAsync(new UserLoginAttempt { TenantId = _fixture.TenantId, UserNameOrEmailAddress = robotName, Result = AbpLoginResultType.InvalidPassword }));
                Assert.NotNull(await attempts.InsertAsync(new UserLoginAttempt { TenantId = _fixture.TenantId, UserId = _fixture.AdminUserId, UserNameOrEmailAddress = "admin", Result = AbpLoginResultType.Success }));
                return 0;
            });
            var stored = await _fixture.InUnitAsync(() => Task.FromResult(Repository<IUiPathRepository<UserLoginAttempt>>().GetAll().ToList()));
            // Exactly the two attempts that were stored above remain, one of them the failed one.
            Assert.Equal(2, stored.Count);
            Assert.Contains(stored, a => a.Result == AbpLoginResultType.InvalidPassword);
        }
    }
}
