/*
 * Finds the events of a queue item, loading each event's user and reviewer user with it. With
 * history the match widens from the one item to the ids that GetAncestorsAsync returns for it, so
 * the events of earlier attempts show up in the same result.
 */
using System.Linq;
using System.Threading.Tasks;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.Queues;

namespace UiPath.Core.Services.Queues
{
    /// <summary>
    /// The history of queue items.
    /// </summary>
    public class QueueItemEventsManager : EntityManager<UiQueueItemEvent>
    {
        private readonly IQueueItemsRepository _queueItemsRepository;

        public QueueItemEventsManager(IUiPathRepository<UiQueueItemEvent> repository, IQueueItemsRepository queueItemsRepository)
            : base(repository)
        {
            _queueItemsRepository = queueItemsRepository;
        }

        /// <summary>
        /// The events of the item, and with history those of the items it retries.
        /// </summary>
        public async Task<IQueryable<UiQueueItemEvent>> FindByQueueItemAsync(long queueItemId, bool includeHistory)
        {
            if (!includeHistory)
            {
                // Without history, only events of this item match.
                return FindAll(new[] { nameof(UiQueueItemEvent.User), nameof(UiQueueItemEvent.ReviewerUser) }).Where(c => c.QueueItemId == queueItemId);
            }

            var itemIds = (await _queueItemsRepository.GetAncestorsAsync(queueItemId)).Select(i => i.Id).ToList();
            // Adds the item itself, so its own events match alongside its ancestors'; ancestors 3
            // and 5 of item 7 give the ids 3, 5 and 7.
            itemIds.Add(queueItemId);
            // The ids are already a list, so Contains can run as one IN test in the query.
            return FindAll(new[] { nameof(UiQueueItemEvent.User), nameof(UiQueueItemEvent.ReviewerUser) }).Where(c => itemIds.Contains(c.QueueItemId));
        }
    }
}
