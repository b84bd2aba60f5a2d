using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Domain.Uow;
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

        internal static UiRobot NewRobot(string name) =>
            new UiRobot { Name = name, Key = Guid.NewGuid().ToString("D"), MachineName = "M-" + name, Username = "u" };

        [Fact]
        public async Task GenericRepositoryReadsWritesAndThrowsNotFound()
        {
            using (var uow = _fixture.Begin())
            using (_fixture.SignIn(_fixture.OrganizationUnitId))
            {
                var repository = _fixture.Resolve<IUiPathRepository<UiEnvironment>>();
                var id = await repository.InsertAndGetIdAsync(new UiEnvironment { Name = "Generic", Description = "first" });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                var stored = repository.Get(id, null);
                Assert.Equal(_fixture.TenantId, stored.TenantId);
                Assert.Equal(_fixture.OrganizationUnitId, stored.OrganizationUnitId);
                Assert.Equal("first", (await repository.FirstOrDefaultAsync(e => e.Name == "Generic")).Description);
                Assert.Equal(1, await repository.CountAsync(e => e.Name == "Generic"));
                Assert.Equal(new[] { id }, await repository.FindIdsAsync(e => e.Name == "Generic", null, true));

                stored.Description = "second";
                await repository.UpdateAsync(stored);
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();
                Assert.Equal("second", (await repository.GetAsync(id, new[] { nameof(UiEnvironment.Robots) }, true)).Description);

                await repository.DeleteAsync(id);
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();
                Assert.Throws<NotFoundException>(() => repository.Get(id, null));
                await Assert.ThrowsAsync<NotFoundException>(() => repository.GetAsync(id, null, true));
                uow.Complete();
            }
        }

        [Fact]
        public async Task ScheduleIsSavedWithItsRobots()
        {
            using (var uow = _fixture.Begin())
            using (_fixture.SignIn(_fixture.OrganizationUnitId))
            {
                var robots = _fixture.Resolve<IUiPathRepository<UiRobot>>();
                var first = robots.Insert(NewRobot("Sched1"));
                var second = robots.Insert(NewRobot("Sched2"));
                var release = _fixture.Context.Releases.Add(new UiRelease { Name = "R", ProcessKey = "P", Environment = new UiEnvironment { Name = "SchedEnv" } });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                // The robots come in detached, as from a request: they are linked, not inserted again.
                var schedules = _fixture.Resolve<IUiPathRepository<UiProcessSchedule>>();
                var schedule = await schedules.InsertAsync(new UiProcessSchedule
                {
                    Name = "Nightly", ReleaseId = release.Id, StartProcessCron = "0 0 0 ? * *",
                    ExecutorRobots = new List<UiRobot> { new UiRobot { Id = first.Id, Name = first.Name, Key = first.Key } }
                });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                await schedules.UpdateAsync(new UiProcessSchedule
                {
                    Id = schedule.Id, Name = "Nightly", ReleaseId = release.Id, StartProcessCron = "0 0 1 ? * *",
                    TenantId = schedule.TenantId, OrganizationUnitId = schedule.OrganizationUnitId,
                    ExecutorRobots = new List<UiRobot> { new UiRobot { Id = second.Id } }
                });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                var stored = schedules.Get(schedule.Id, new[] { nameof(UiProcessSchedule.ExecutorRobots) });
                Assert.Equal("0 0 1 ? * *", stored.StartProcessCron);
                Assert.Equal(new[] { second.Id }, stored.ExecutorRobots.Select(r => r.Id));
                Assert.Equal(2, robots.Count(r => r.Name.StartsWith("Sched")));
                uow.Complete();
            }
        }

        [Fact]
        public async Task ReleaseVersionsFollowTheSavedRelease()
        {
            using (var uow = _fixture.Begin())
            using (_fixture.SignIn(_fixture.OrganizationUnitId))
            {
                var releases = _fixture.Resolve<IReleasesRepository>();
                var release = await releases.InsertAsync(new UiRelease
                {
                    Name = "Invoices", ProcessKey = "Invoices", Environment = new UiEnvironment { Name = "RelEnv" },
                    Versions = new List<UiReleaseVersion> { new UiReleaseVersion { VersionNumber = "1.0.1" }, new UiReleaseVersion { VersionNumber = "1.0.2" } }
                });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                var incoming = releases.Get(release.Id, new[] { nameof(UiRelease.Versions) });
                incoming.Description = "kept";
                incoming.Versions = incoming.Versions.Where(v => v.VersionNumber == "1.0.2").ToList();
                await releases.UpdateAsync(incoming);
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                var stored = releases.Get(release.Id, new[] { nameof(UiRelease.Versions) });
                Assert.Equal("kept", stored.Description);
                Assert.Equal(new[] { "1.0.2" }, stored.Versions.Select(v => v.VersionNumber));

                await releases.RemoveInactiveVersions("Invoices", "1.0.2");
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();
                Assert.Empty(releases.Get(release.Id, new[] { nameof(UiRelease.Versions) }).Versions);
                uow.Complete();
            }
        }

        [Fact]
        public async Task OnlyFailedAndPeopleLoginAttemptsAreStored()
        {
            using (var uow = _fixture.Begin())
            using (_fixture.Session(_fixture.TenantId, null))
            {
                var attempts = _fixture.Resolve<IUiPathRepository<UserLoginAttempt>>();
                var robotName = $"key@{UiPath.Authorization.UiPathAuthorizationProvider.RobotProvider}";
                Assert.Null(await attempts.InsertAsync(new UserLoginAttempt { UserId = 5, UserNameOrEmailAddress = robotName, Result = AbpLoginResultType.Success }));
                Assert.Null(await attempts.InsertAsync(new UserLoginAttempt { UserNameOrEmailAddress = "nobody", Result = AbpLoginResultType.Success }));
                Assert.NotNull(await attempts.InsertAsync(new UserLoginAttempt { UserNameOrEmailAddress = robotName, Result = AbpLoginResultType.InvalidPassword }));
                Assert.NotNull(await attempts.InsertAsync(new UserLoginAttempt { UserId = _fixture.AdminUserId, UserNameOrEmailAddress = "admin", Result = AbpLoginResultType.Success }));
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                var stored = attempts.GetAll().Where(a => a.TenantId == _fixture.TenantId).ToList();
                Assert.Equal(2, stored.Count);
                Assert.Contains(stored, a => a.Result == AbpLoginResultType.InvalidPassword);
                uow.Complete();
            }
        }
    }
}
