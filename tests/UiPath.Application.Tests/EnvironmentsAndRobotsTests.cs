/*
 * Checks through the application services, each call in its own request of the fixture's admin,
 * that a robot created and added to a new environment is returned by both environment queries.
 * After a rename, the robot must read back with its new name and the environment's name.
 */
using System.Linq;
using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using Xunit;

namespace UiPath.Application.Tests
{
    [Collection(ApplicationCollection.Name)]
    public class EnvironmentsAndRobotsTests
    {
        private readonly ApplicationFixture _fixture;

        public EnvironmentsAndRobotsTests(ApplicationFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task RobotJoinsAnEnvironment()
        {
            var environments = _fixture.Resolve<IEnvironmentsService>();
            var robots = _fixture.Resolve<IRobotsService>();
            var env = await _fixture.Call(() => environments.CreateAsync(new EnvironmentDto { Name = "Finance", Type = EnvironmentType.Prod }));
            var robot = await _fixture.Call(() => robots.CreateAsync(new RobotDto { Name = "R1", MachineName = "M1", LicenseKey = "LK1", Type = RobotType.Unattended, Username = "corp\\r1" }));

            await _fixture.Call(() => environments.AddRobotToEnvironment(env.Id, robot.Id));

            Assert.Equal(new[] { robot.Id }, await _fixture.Call(() => environments.GetRobotIdsForEnvironment(env.Id)));
            var listed = await _fixture.Call(() => Task.FromResult(environments.GetRobotsForEnvironment(env.Id, new AllQuery<RobotDto, long>())));
            Assert.Equal("R1", listed.Data.First().Name);

            // A robot in an environment is read and renamed.
            robot.Name = "R1b";
            await _fixture.Call(() => robots.UpdateAsync(robot));
            var read = await _fixture.Call(() => robots.GetInstanceAsync(robot.Id));
            // RobotEnvironments is compared with the one environment's name, so for a single
            // environment it must read as just "Finance".
            Assert.Equal(("R1b", "Finance"), (read.Name, read.RobotEnvironments));
        }
    }
}
