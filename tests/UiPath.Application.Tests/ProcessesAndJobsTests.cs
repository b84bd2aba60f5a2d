/*
 * Tests packages, releases and jobs through the application services. Deploy builds the common
 * setup: two versions of a uniquely named package, then an environment, an unattended robot in it,
 * and a release pinned to the older version. The tests check listing and updating that release,
 * and creating a pending job that the robot's next heartbeat turns into a start command, then
 * stopping it. They also check that an unknown release key is refused and that a version still
 * used by a release cannot be deleted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Releases;
using UiPath.Application.Dto.RobotService;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Exceptions;
using UiPath.Core.Model.Commands;
using UiPath.Core.Services;
using Xunit;

namespace UiPath.Application.Tests
{
    [Collection(ApplicationCollection.Name)]
    public class ProcessesAndJobsTests
    {
        private readonly ApplicationFixture _fixture;

        public ProcessesAndJobsTests(ApplicationFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Builds a package in memory that holds only a .nuspec manifest with the given id and
        /// version. leaveOpen keeps the stream usable after the archive is disposed, and the
        /// position is reset so the upload reads from the start.
        /// </summary>
        internal static Stream Package(string id, string version)
        {
            var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open(), Encoding.UTF8))
            {
                writer.Write($"<?xml version=\"1.0\"?><package><metadata><id>{id}</id><version>{version}</version><title>{id}</title><description>d</description></metadata></package>");
            }

            memory.Position = 0;
            return memory;
        }

        /// <summary>
        /// A robot in an environment, and a release of a new package deployed to it.
        /// </summary>
        private async Task<(RobotDto robot, ReleaseDto release, string package)> Deploy(string name)
        {
            // A random eight-character suffix keeps each test's package id apart from the others
            // in the shared database.
            var package = name + Guid.NewGuid().ToString("N").Substring(0, 8);
            _fixture.Resolve<ProcessesManager>().UploadPackage(Package(package, "1.0.0"));
            _fixture.Resolve<ProcessesManager>().UploadPackage(Package(package, "1.0.1"));
            var env = await _fixture.Call(() => _fixture.Resolve<IEnvironmentsService>().CreateAsync(new EnvironmentDto { Name = name, Type = EnvironmentType.Dev }));
            var robot = await _fixture.Call(() => _fixture.Resolve<IRobotsService>().CreateAsync(new RobotDto { Name = name, MachineName = "M" + name, LicenseKey = "LK" + name, Type = RobotType.Unattended, Username = "corp\\" + name }));
            await _fixture.Call(() => _fixture.Resolve<IEnvironmentsService>().AddRobotToEnvironment(env.Id, robot.Id));
            // The release pins 1.0.0 although 1.0.1 is the latest upload, so the update test has a
            // newer version to move to.
            var release = await _fixture.Call(() => _fixture.Resolve<IReleasesService>().CreateAsync(new ReleaseDto { Name = name, ProcessKey = package, ProcessVersion = "1.0.0", EnvironmentId = env.Id }));
            return (robot, release, package);
        }

        [Fact]
        public async Task PackagesAreListedAndDeployedToTheEnvironmentsRobots()
        {
            var (robot, release, package) = await Deploy("Deploy");
            var found = await _fixture.Call(() => Task.FromResult(_fixture.Resolve<IReleasesService>().FindAll("Deploy", null, true, 0, 10)));
            Assert.Equal(release.Id, found.Data.Single().Id);

            var processes = _fixture.Resolve<IProcessesService>().FindFiltered(package, null, true, 0, 10);
            // The process listing is expected to show the package once, at its latest version,
            // while GetPackageVersions counts both uploads.
            Assert.Equal("1.0.1", processes.Data.Single().Version);
            Assert.Equal(2, _fixture.Resolve<IProcessesService>().GetPackageVersions(package).TotalEntitiesNumber);

            // The robot's published processes are looked up by its key, not its id, and report the
            // version the release pins.
            var published = await _fixture.Call(() => Task.FromResult(_fixture.Resolve<IReleasesService>().GetAssociatedProcesses(RobotKeyOf(robot.Id)).ToList()));
            Assert.Equal(package, published.Single().PackageId);
            Assert.Equal("1.0.0", published.Single().PackageVersion);

            await _fixture.Call(() => _fixture.Resolve<IReleasesService>().UpdateToLatestProcessVersion(release.Id));
            published = await _fixture.Call(() => Task.FromResult(_fixture.Resolve<IReleasesService>().GetAssociatedProcesses(RobotKeyOf(robot.Id)).ToList()));
            Assert.Equal("1.0.1", published.Single().PackageVersion);
        }

        /// <summary>
        /// Blocks on Result because the helper is synchronous; the lookup still runs in its own
        /// request, like every other call.
        /// </summary>
        private string RobotKeyOf(long robotId) =>
            _fixture.Call(() => Task.FromResult(_fixture.Resolve<RobotsManager>().FindAll().Single(r => r.Id == robotId).Key)).Result;

        [Fact]
        public async Task JobsStartOnTheRobotsHeartbeatAndStop()
        {
            var (robot, release, _) = await Deploy("Jobs");
            var jobs = _fixture.Resolve<IJobsService>();

            // With one robot in the release's environment, starting on all robots yields exactly
            // one job.
            var job = (await _fixture.Call(() => jobs.CreateJobsAsync(new StartProcessDto { ReleaseKey = release.Key, Strategy = StartStrategies.All }))).Single();
            Assert.Equal(JobState.Pending, job.State);

            var robotKey = RobotKeyOf(robot.Id);
            // A heartbeat that reports the robot as Available returns one command for it. For the
            // pending job that command is a start command carrying the job's key, and HasLicense
            // is true because of the fixture's licence manager.
            var command = (await _fixture.Call(() => _fixture.Resolve<IHeartbeatService>().GetCommandsAsync(new[] { new HeartbeatDto { RobotKey = robotKey, RobotState = RobotState.Available } }))).Single();
            var start = Assert.IsType<StartProcessCommand>(command.Data);
            Assert.True(command.HasLicense);
            Assert.Equal(job.Key, start.JobKey);

            // Soft-stopping a job that has not started is expected to cancel it outright, so the
            // next heartbeat has nothing to start.
            await _fixture.Call(() => jobs.StopJobAsync(job.Id, StopStrategy.SoftStop));
            Assert.Equal(JobState.Canceled, (await _fixture.Call(() => jobs.GetInstanceAsync(job.Id))).State);
            command = (await _fixture.Call(() => _fixture.Resolve<IHeartbeatService>().GetCommandsAsync(new[] { new HeartbeatDto { RobotKey = robotKey, RobotState = RobotState.Available } }))).Single();
            Assert.IsType<NoneCommand>(command.Data);
        }

        [Fact]
        public async Task ReleaseOfAMissingPackageOrUnknownKeyIsRefused()
        {
            var (_, release, package) = await Deploy("Gone");
            // A random key matches no release, so it must raise NotFoundException.
            await Assert.ThrowsAsync<NotFoundException>(() => _fixture.Call(() => _fixture.Resolve<IJobsService>().CreateJobsAsync(new StartProcessDto { ReleaseKey = Guid.NewGuid().ToString(), Strategy = StartStrategies.All })));

            // Deleting the unused 1.0.1 works, but 1.0.0 is still pinned by the release, so
            // deleting it must fail. Once the release is deleted, deleting by the bare package id
            // removes what remains.
            await _fixture.Call(() => _fixture.Resolve<IProcessesService>().DeleteProcess(package + ":1.0.1"));
            await Assert.ThrowsAnyAsync<Exception>(() => _fixture.Call(() => _fixture.Resolve<IProcessesService>().DeleteProcess(package + ":1.0.0")));
            await _fixture.Call(() => _fixture.Resolve<IReleasesService>().DeleteAsync(release.Id));
            await _fixture.Call(() => _fixture.Resolve<IProcessesService>().DeleteProcess(package));
            Assert.Equal(0, _fixture.Resolve<IProcessesService>().FindFiltered(package, null, true, 0, 10).TotalEntitiesNumber);
        }
    }
}
