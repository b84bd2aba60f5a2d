using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using Xunit;

namespace UiPath.Application.Tests
{
    [Collection(ApplicationCollection.Name)]
    public class RobotsUpdateTests
    {
        private readonly ApplicationFixture _fixture;

        public RobotsUpdateTests(ApplicationFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task ARobotInAnEnvironmentIsReadAndRenamed()
        {
            var robots = _fixture.Resolve<IRobotsService>();
            var environments = _fixture.Resolve<IEnvironmentsService>();
            var env = await _fixture.Call(() => environments.CreateAsync(new EnvironmentDto { Name = "PutEnv" }));
            var robot = await _fixture.Call(() => robots.CreateAsync(new RobotDto { Name = "PutBot", MachineName = "MP", LicenseKey = "LKP", Type = RobotType.Unattended, Username = "corp\\p" }));
            await _fixture.Call(() => environments.AddRobotToEnvironment(env.Id, robot.Id));

            robot.Name = "PutBot2";
            await _fixture.Call(() => robots.UpdateAsync(robot));
            var read = await _fixture.Call(() => robots.GetInstanceAsync(robot.Id));
            Assert.Equal("PutBot2", read.Name);
            Assert.Equal("PutEnv", read.RobotEnvironments);
        }
    }
}
