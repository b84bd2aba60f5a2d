/*
 * Finds the comments of a queue item, loading each comment's creator user with it. With history
 * the match widens from the one item to the ids that GetAncestorsAsync returns for it, so comments
 * left on earlier attempts show up too.
 */
using System.Linq;
using System.Threading.Tasks;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.Queues;

namespace UiPath.Core.Services.Queues
{
    /// <summary>
    /// Comments on queue items.
    /// </summary>
    public class QueueItemCommentsManager : EntityManager<UiQueueItemComment>
    {
        private readonly IQueueItemsRepository _queueItemsRepository;

        public QueueItemCommentsManager(IUiPathRepository<UiQueueItemComment> repository, IQueueItemsRepository queueItemsRepository)
            : base(repository)
        {
            _queueItemsRepository = queueItemsRepository;
        }

        /// <summary>
        /// The comments of the item, and with history those of the items it retries.
        /// </summary>
        public async Task<IQueryable<UiQueueItemComment>> FindByQueueItemAsync(long queueItemId, bool includeHistory)
        {
            if (!includeHistory)
            {
                // Without history, only comments on this item match.
                return FindAll(new[] { nameof(UiQueueItemComment.CreatorUser) }).Where(c => c.QueueItemId == queueItemId);
            }

            var itemIds = (await _queueItemsRepository.GetAncestorsAsync(queueItemId)).Select(i => i.Id).ToList();
            // Adds the item itself, so its own comments match alongside its ancestors'; ancestors
            // 3 and 5 of item 7 give the ids 3, 5 and 7.
            itemIds.Add(queueItemId);
            // The ids are already a list, so Contains can run as one IN test in the query.
            return FindAll(new[] { nameof(UiQueueItemComment.CreatorUser) }).Where(c => itemIds.Contains(c.QueueItemId));
        }
    }
}
