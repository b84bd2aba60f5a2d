/*
 * Exercises queue rules through application services resolved from the shared fixture, with each
 * service call wrapped in the fixture's Call. One test checks that a queue with unique references
 * refuses a second item with the same reference, that a second delete of one item conflicts, and
 * that the item's history holds a New and then a Deleted event by the admin. Another seeds one
 * hourly processing record for each of two queues and checks that the last-hour statistics add
 * them up. The third checks that updating a comment keeps its stored creation time.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Interfaces;
using UiPath.Core.Exceptions;
using UiPath.Core.Model.Queues;
using UiPath.Core.Services.Queues;
using Xunit;

namespace UiPath.Application.Tests
{
    /// <summary>
    /// Joins the collection that shares one ApplicationFixture and its database; xUnit does not run
    /// tests of one collection in parallel, and each test here uses its own queue names.
    /// </summary>
    [Collection(ApplicationCollection.Name)]
    public class QueueRulesTests
    {
        private readonly ApplicationFixture _fixture;

        public QueueRulesTests(ApplicationFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task UniqueReferencesHoldSavesAreRecordedAndOnlyNewItemsAreDeleted()
        {
            var items = _fixture.Resolve<IQueueItemsService>();
            // EnforceUniqueReference is what makes the second item with reference "ORD-1" throw
            // BusinessConflictException below.
            await _fixture.Call(() => _fixture.Resolve<IQueueDefinitionsService>().CreateAsync(new QueueDefinitionDto { Name = "Orders", EnforceUniqueReference = true }));
            var item = await _fixture.Call(() => items.CreateNextItem(new QueueItemDataDto { Name = "Orders", Reference = "ORD-1" }));
            await Assert.ThrowsAsync<BusinessConflictException>(() => _fixture.Call(() => items.CreateNextItem(new QueueItemDataDto { Name = "Orders", Reference = "ORD-1" })));

            // The first delete succeeds on a new item, while a repeat on the same id, no longer
            // new, is refused with BusinessConflictException.
            await _fixture.Call(() => items.DeleteAsync(item.Id));
            await Assert.ThrowsAsync<BusinessConflictException>(() => _fixture.Call(() => items.DeleteAsync(item.Id)));

            // AllQuery fetches every event of the item, and ordering by Id puts them in creation
            // order, so "New Deleted" means exactly two events: creation, then deletion.
            var events = await _fixture.Call(() => _fixture.Resolve<IQueueItemEventsService>().FindRecursiveAsync(item.Id, new AllQuery<QueueItemEventDto, long>(), CancellationToken.None));
            Assert.Equal("New Deleted", string.Join(" ", events.Data.OrderBy(e => e.Id).Select(e => e.Status)));
            // Every event carries the admin, the user the fixture's Call runs as.
            Assert.All(events.Data, e => Assert.Equal(_fixture.AdminUserId, e.UserId));
        }

        [Fact]
        public async Task AllQueuesStatisticsAddUpEachQueuesRemainingAndInProgressItems()
        {
            // Ten minutes back keeps the shared timestamp inside the last hour that
            // GetLastHourStats reads, and both records use it so they land in one aggregate row.
            var time = Abp.Timing.Clock.Now.AddMinutes(-10);
            foreach (var (name, remaining) in new[] { ("StatsA", 3), ("StatsB", 4) })
            {
                var queue = await _fixture.Call(() => _fixture.Resolve<IQueueDefinitionsService>().CreateAsync(new QueueDefinitionDto { Name = name }));
                await _fixture.Call(() => _fixture.Resolve<QueueProcessingRecordsManager>().CreateAsync(new UiQueueProcessingRecord
                {
                    QueueDefinitionId = queue.Id, ProcessingTime = time, ReportType = ReportingUnit.Hour, NumberOfRemainingTransactions = remaining,
                    NumberOfInProgressTransactions = 1, NumberOfSuccessfulTransactions = 1, TenantId = _fixture.TenantId, OrganizationUnitId = _fixture.OrganizationUnitId
                }));
            }

            // GetLastHourStats is synchronous, so its result is listed inside Call and wrapped in
            // a finished task.
            var stats = await _fixture.Call(() => Task.FromResult(_fixture.Resolve<IQueueProcessingDataService>().GetLastHourStats().ToList()));
            // Single requires exactly one aggregate row for that time, covering both queues.
            var all = stats.Single(s => s.ProcessingTime == time);
            // Remaining is 3 + 4 = 7; in progress and successful are 1 + 1 = 2 each.
            Assert.Equal(7, all.NumberOfRemainingTransactions);
            Assert.Equal(2, all.NumberOfInProgressTransactions);
            Assert.Equal(2, all.NumberOfSuccessfulTransactions);
        }

        [Fact]
        public async Task AnEditedCommentKeepsItsCreationTime()
        {
            var comments = _fixture.Resolve<IQueueItemCommentsService>();
            await _fixture.Call(() => _fixture.Resolve<IQueueDefinitionsService>().CreateAsync(new QueueDefinitionDto { Name = "Claims" }));
            var item = await _fixture.Call(() => _fixture.Resolve<IQueueItemsService>().CreateNextItem(new QueueItemDataDto { Name = "Claims" }));
            var created = await _fixture.Call(() => comments.CreateAsync(new QueueItemCommentDto { QueueItemId = item.Id, Text = "check" }));
            var all = new AllQuery<QueueItemCommentDto, long>();
            // The comment is read back from storage so its saved CreationTime is compared, not the
            // value returned by the create call.
            var stored = (await _fixture.Call(() => comments.FindRecursiveAsync(item.Id, all, CancellationToken.None))).Data.Single();

            // The update DTO sets no CreationTime, so an equal time afterwards shows the update
            // does not overwrite it.
            await _fixture.Call(() => comments.UpdateAsync(new QueueItemCommentDto { Id = created.Id, QueueItemId = item.Id, Text = "checked" }));
            var edited = (await _fixture.Call(() => comments.FindRecursiveAsync(item.Id, all, CancellationToken.None))).Data.Single();
            Assert.Equal("checked", edited.Text);
            Assert.Equal(stored.CreationTime, edited.CreationTime);
        }
    }
}
