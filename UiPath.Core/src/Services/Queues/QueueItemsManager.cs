using System;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;

namespace UiPath.Core.Services.Queues
{
    /// <summary>
    /// Queue items: handing the next one to a robot, retries and their history.
    /// </summary>
    public class QueueItemsManager : EntityManager<UiQueueItem>
    {
        private readonly IQueueItemsRepository _queueItemsRepository;

        public QueueItemsManager(IQueueItemsRepository repository)
            : base(repository)
        {
            _queueItemsRepository = repository;
        }

        /// <summary>
        /// Every save gives the item a new row version.
        /// </summary>
        public override Task<UiQueueItem> CreateAsync(UiQueueItem entity)
        {
            entity.RowVersion = Guid.NewGuid().ToByteArray();
            return base.CreateAsync(entity);
        }

        public override Task UpdateAsync(UiQueueItem entity)
        {
            entity.RowVersion = Guid.NewGuid().ToByteArray();
            return base.UpdateAsync(entity);
        }

        public Task<UiQueueItem> GetNextItemAsync(UiQueueDefinition queueDefinition, Guid robotKey, long? jobId)
        {
            return _queueItemsRepository.GetNextItemAsync(queueDefinition, robotKey, jobId);
        }

        /// <summary>
        /// Adds a new item that retries the given one.
        /// </summary>
        public Task<UiQueueItem> ResubmitItem(UiQueueItem item, long? jobId)
        {
            return _queueItemsRepository.ResubmitItem(item, jobId);
        }

        public Task<IQueryable<UiQueueItem>> GetAncestorsAsync(long queueItemId)
        {
            return _queueItemsRepository.GetAncestorsAsync(queueItemId);
        }

        /// <summary>
        /// Only a new item may be deleted; no item may be put back to a status it has.
        /// </summary>
        public bool CanUpdateItemStatus(UiQueueItem item, ProcessingStatus status)
        {
            if (status == ProcessingStatus.Deleted)
            {
                return item.Status == ProcessingStatus.New;
            }

            return item.Status != status;
        }
    }
}
