using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Interfaces;
using UiPath.Core.Exceptions;
using Xunit;

namespace UiPath.Application.Tests
{
    [Collection(ApplicationCollection.Name)]
    public class QueueRulesTests
    {
        private readonly ApplicationFixture _fixture;

        public QueueRulesTests(ApplicationFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task UniqueReferencesHoldSavesAreRecordedAndOnlyNewItemsAreDeleted()
        {
            var items = _fixture.Resolve<IQueueItemsService>();
            await _fixture.Call(() => _fixture.Resolve<IQueueDefinitionsService>().CreateAsync(new QueueDefinitionDto { Name = "Orders", EnforceUniqueReference = true }));
            var item = await _fixture.Call(() => items.CreateNextItem(new QueueItemDataDto { Name = "Orders", Reference = "ORD-1" }));
            await Assert.ThrowsAsync<BusinessConflictException>(() => _fixture.Call(() => items.CreateNextItem(new QueueItemDataDto { Name = "Orders", Reference = "ORD-1" })));

            await _fixture.Call(() => items.DeleteAsync(item.Id));
            await Assert.ThrowsAsync<BusinessConflictException>(() => _fixture.Call(() => items.DeleteAsync(item.Id)));

            var events = await _fixture.Call(() => _fixture.Resolve<IQueueItemEventsService>().FindRecursiveAsync(item.Id, new AllQuery<QueueItemEventDto, long>(), CancellationToken.None));
            Assert.Equal("New Deleted", string.Join(" ", events.Data.OrderBy(e => e.Id).Select(e => e.Status)));
            Assert.All(events.Data, e => Assert.Equal(_fixture.AdminUserId, e.UserId));
        }

        [Fact]
        public async Task AnUpdateKeepsTheCreationTime()
        {
            var queues = _fixture.Resolve<IQueueDefinitionsService>();
            var created = await _fixture.Call(() => queues.CreateAsync(new QueueDefinitionDto { Name = "Payments" }));
            var stored = (QueueDefinitionDto)await _fixture.Call(() => queues.GetInstanceAsync(created.Id));
            await _fixture.Call(() => queues.UpdateAsync(new QueueDefinitionDto { Id = created.Id, Name = "Payments", Description = "out" }));

            var updated = (QueueDefinitionDto)await _fixture.Call(() => queues.GetInstanceAsync(created.Id));
            Assert.Equal("out", updated.Description);
            Assert.Equal(stored.CreationTime, updated.CreationTime);
        }
    }
}
