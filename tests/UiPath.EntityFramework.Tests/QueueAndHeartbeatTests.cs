/*
 * Runs queue-item, queue-definition and heartbeat repository checks against the shared data-layer
 * fixture. Each step runs in its own fixture unit through InUnitAsync, and the entities one unit
 * returns are reused in the next. The first test builds a failed item, resubmits it and follows
 * its lineage. The second shows that a queue update keeps name and retry count. The third seeds a
 * robot, session, release and job and reads them back as heartbeat data.
 */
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
    /// <summary>
    /// Shares one DataLayerFixture with the other classes in this xUnit collection, so they use one
    /// database and never run in parallel with each other.
    /// </summary>
    [Collection(DataLayerCollection.Name)]
    public class QueueAndHeartbeatTests
    {
        private readonly DataLayerFixture _fixture;

        public QueueAndHeartbeatTests(DataLayerFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task ResubmittedItemIsTheNextAttemptOfTheSameTransaction()
        {
            var failed = await _fixture.InUnitAsync(async () =>
            {
                // The queue is added straight to the context and saved so that queue.Id is
                // assigned before the item below refers to it.
                var queue = _fixture.Context.QueueDefinitions.Add(new UiQueueDefinition { Name = "Orders", MaxNumberOfRetries = 2 });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();
                // The item is stored already Failed, with a due date, priority and exception type,
                // so the resubmit below has a finished attempt to copy from.
                return await _fixture.Resolve<IQueueItemsRepository>().InsertAsync(new UiQueueItem
                {
                    QueueDefinitionId = queue.Id, Key = Guid.NewGuid(), Reference = "order-1", SpecificData = "{\"a\":1}",
                    Status = ProcessingStatus.Failed, Priority = QueueItemPriority.High, DueDate = DateTime.UtcNow.AddDays(1),
                    SecondsInPreviousAttempts = 12, ProcessingExceptionType = ProcessingExceptionType.ApplicationException
                });
            });

            // Resubmitting in a separate unit yields a new row rather than changing the failed
            // one; the job id given here is expected back as CreatorJobId.
            var retry = await _fixture.InUnitAsync(() => _fixture.Resolve<IQueueItemsRepository>().ResubmitItem(failed, jobId: 7));
            Assert.NotEqual(failed.Id, retry.Id);
            Assert.Equal(failed.Id, retry.AncestorId);
            // The new attempt counts as retry 1 and starts over as New.
            Assert.Equal(1, retry.RetryNumber);
            Assert.Equal(ProcessingStatus.New, retry.Status);
            Assert.True(retry.HasDueDate);
            Assert.Equal(7, retry.CreatorJobId);
            // The organization unit is taken from the fixture's current unit, not from the failed
            // item.
            Assert.Equal(_fixture.OrganizationUnitId, retry.OrganizationUnitId);

            // GetAncestorsAsync on the retry returns the whole chain, itself included. Ids are
            // sorted so the check doesn't rely on the order the query returns; the expected order
            // assumes the later insert got the larger id.
            var history = await _fixture.InUnitAsync(async () =>
                (await _fixture.Resolve<IQueueItemsRepository>().GetAncestorsAsync(retry.Id)).Select(i => i.Id).OrderBy(i => i).ToList());
            Assert.Equal(new[] { failed.Id, retry.Id }, history);
        }

        [Fact]
        public async Task QueueUpdateChangesOnlyTheDescription()
        {
            var queue = await _fixture.InUnitAsync(() => _fixture.Resolve<IQueueDefinitionsRepository>()
                .InsertAsync(new UiQueueDefinition { Name = "Invoices", Description = "old", MaxNumberOfRetries = 1 }));

            // The update sends a new name, description and retry count, and carries over the
            // tenant and unit ids from the stored row.
            await _fixture.InUnitAsync(() => _fixture.Resolve<IQueueDefinitionsRepository>().UpdateAsync(new UiQueueDefinition
            {
                Id = queue.Id, Name = "Renamed", Description = "new", MaxNumberOfRetries = 5,
                TenantId = queue.TenantId, OrganizationUnitId = queue.OrganizationUnitId
            }));

            var stored = await _fixture.InUnitAsync(() => _fixture.Resolve<IQueueDefinitionsRepository>().GetAsync(queue.Id));
            // Only the description changes; name and MaxNumberOfRetries keep their inserted
            // values.
            Assert.Equal(("Invoices", "new", 1), (stored.Name, stored.Description, stored.MaxNumberOfRetries));
        }

        [Fact]
        public async Task HeartbeatReadsTheRobotSessionAndJob()
        {
            var (robot, job) = await _fixture.InUnitAsync(async () =>
            {
                var context = _fixture.Context;
                var newRobot = context.Robots.Add(RepositoryTests.NewRobot("Beating"));
                var release = context.Releases.Add(new UiRelease { Name = "Beat", ProcessKey = "BeatProcess", Environment = new UiEnvironment { Name = "BeatEnv" } });
                // The session reported an hour ago and is flagged unresponsive; the heartbeat
                // lookup below is still expected to find the robot.
                context.Sessions.Add(new UiSession { Robot = newRobot, State = RobotState.Available, ReportingTime = DateTime.UtcNow.AddHours(-1), IsUnresponsive = true });
                var newJob = context.Jobs.Add(new UiJob { Key = Guid.NewGuid(), Robot = newRobot, Release = release, State = JobState.Pending });
                await _fixture.CurrentUnitOfWork.SaveChangesAsync();
                return (newRobot, newJob);
            });

            await _fixture.InUnitAsync(async () =>
            {
                var heartbeats = _fixture.Resolve<IHeartbeatRepository>();
                // The robot is looked up by its string key and the job by its Guid key.
                var data = await heartbeats.GetHeartbeatDataAsync(robot.Key, job.Key);
                Assert.Equal(robot.Id, data.RobotId);
                Assert.Equal("Beating", data.RobotName);
                Assert.Equal(_fixture.TenantId, data.TenantId);
                Assert.Equal(job.Id, data.JobId);
                Assert.Equal(JobState.Pending, data.JobState);
                Assert.Equal("BeatProcess", data.ProcessKey);

                // No job with the key: the robot's data comes without job columns; no robot: null.
                Assert.Null((await heartbeats.GetHeartbeatDataAsync(robot.Key, Guid.NewGuid())).JobId);
                // The robot key is a string, so a fresh Guid in "D" form stands for a robot that
                // doesn't exist.
                Assert.Null(await heartbeats.GetHeartbeatDataAsync(Guid.NewGuid().ToString("D"), job.Key));
                // InUnitAsync needs a result, so the block returns a dummy 0.
                return 0;
            });
        }
    }
}
