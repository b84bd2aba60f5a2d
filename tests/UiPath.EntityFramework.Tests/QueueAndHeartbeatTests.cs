using System;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Core.Enums;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;
using Xunit;

namespace UiPath.EntityFramework.Tests
{
    [Collection(DataLayerCollection.Name)]
    public class QueueAndHeartbeatTests
    {
        private readonly DataLayerFixture _fixture;

        public QueueAndHeartbeatTests(DataLayerFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task ResubmittedItemIsTheNextAttemptOfTheSameTransaction()
        {
            using (var uow = _fixture.Begin())
            using (_fixture.SignIn(_fixture.OrganizationUnitId))
            {
                var queue = _fixture.Context.QueueDefinitions.Add(new UiQueueDefinition { Name = "Orders", MaxNumberOfRetries = 2 });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                var items = _fixture.Resolve<IQueueItemsRepository>();
                var failed = await items.InsertAsync(new UiQueueItem
                {
                    QueueDefinitionId = queue.Id, Key = Guid.NewGuid(), Reference = "order-1", SpecificData = "{\"a\":1}",
                    Status = ProcessingStatus.Failed, Priority = QueueItemPriority.High, DueDate = DateTime.UtcNow.AddDays(1),
                    SecondsInPreviousAttempts = 12, ProcessingExceptionType = ProcessingExceptionType.ApplicationException
                });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                var retry = await items.ResubmitItem(failed, jobId: 7);

                Assert.NotEqual(failed.Id, retry.Id);
                Assert.Equal(failed.Id, retry.AncestorId);
                Assert.Equal(1, retry.RetryNumber);
                Assert.Equal(ProcessingStatus.New, retry.Status);
                Assert.True(retry.HasDueDate);
                Assert.Equal(7, retry.CreatorJobId);
                Assert.Equal(_fixture.OrganizationUnitId, retry.OrganizationUnitId);

                var history = (await items.GetAncestorsAsync(retry.Id)).Select(i => i.Id).OrderBy(i => i).ToList();
                Assert.Equal(new[] { failed.Id, retry.Id }, history);
                uow.Complete();
            }
        }

        [Fact]
        public async Task HeartbeatReadsTheRobotSessionAndJob()
        {
            using (var uow = _fixture.Begin())
            using (_fixture.SignIn(_fixture.OrganizationUnitId))
            {
                var context = _fixture.Context;
                var robot = context.Robots.Add(RepositoryTests.NewRobot("Beating"));
                var release = context.Releases.Add(new UiRelease { Name = "Beat", ProcessKey = "BeatProcess", Environment = new UiEnvironment { Name = "BeatEnv" } });
                context.Sessions.Add(new UiSession { Robot = robot, State = RobotState.Available, ReportingTime = DateTime.UtcNow.AddHours(-1), IsUnresponsive = true });
                var job = context.Jobs.Add(new UiJob { Key = Guid.NewGuid(), Robot = robot, Release = release, State = JobState.Pending });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();

                var heartbeats = _fixture.Resolve<IHeartbeatRepository>();
                var data = await heartbeats.GetHeartbeatDataAsync(robot.Key, job.Key);
                Assert.Equal(robot.Id, data.RobotId);
                Assert.Equal("Beating", data.RobotName);
                Assert.Equal(_fixture.TenantId, data.TenantId);
                Assert.Equal(job.Id, data.JobId);
                Assert.Equal(JobState.Pending, data.JobState);
                Assert.Equal("BeatProcess", data.ProcessKey);

                // No job with the key: the robot's data comes without job columns.
                var withoutJob = await heartbeats.GetHeartbeatDataAsync(robot.Key, Guid.NewGuid());
                Assert.Null(withoutJob.JobId);
                Assert.Null(await heartbeats.GetHeartbeatDataAsync(Guid.NewGuid().ToString("D"), job.Key));
                uow.Complete();
            }
        }
    }
}
