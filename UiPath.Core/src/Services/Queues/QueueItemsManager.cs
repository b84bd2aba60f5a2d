using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.Runtime.Session;
using Abp.Timing;
using UiPath.Core.Exceptions;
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

        private readonly IUiPathRepository<UiQueueDefinition> _queueDefinitionsRepository;

        private readonly IUiPathRepository<UiQueueItemEvent> _queueItemEventsRepository;

        public QueueItemsManager(IQueueItemsRepository repository, IUiPathRepository<UiQueueDefinition> queueDefinitionsRepository, IUiPathRepository<UiQueueItemEvent> queueItemEventsRepository)
            : base(repository)
        {
            _queueItemsRepository = repository;
            _queueDefinitionsRepository = queueDefinitionsRepository;
            _queueItemEventsRepository = queueItemEventsRepository;
        }

        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        /// <summary>
        /// Every save gives the item a new row version and records an event of its status. A queue
        /// that enforces unique references refuses a reference one of its items has.
        /// </summary>
        public override async Task<UiQueueItem> CreateAsync(UiQueueItem entity)
        {
            var definition = await _queueDefinitionsRepository.GetAsync(entity.QueueDefinitionId, null, true);
            if (definition.EnforceUniqueReference && !string.IsNullOrEmpty(entity.Reference)
                && await FindAll().AnyAsync(i => i.QueueDefinitionId == entity.QueueDefinitionId && i.Reference == entity.Reference))
            {
                throw new BusinessConflictException($"The queue already has an item with the reference {entity.Reference}.");
            }

            entity.RowVersion = Guid.NewGuid().ToByteArray();
            await base.CreateAsync(entity);
            await AddEventAsync(entity, "Created");
            return entity;
        }

        public override async Task UpdateAsync(UiQueueItem entity)
        {
            entity.RowVersion = Guid.NewGuid().ToByteArray();
            await base.UpdateAsync(entity);
            await AddEventAsync(entity, "Updated");
        }

        /// <summary>
        /// As the bulk delete: a new item is marked Deleted; an item in another status is refused.
        /// </summary>
        public override async Task DeleteAsync(long id)
        {
            var item = await Repository.GetAsync(id, null, false);
            if (!CanUpdateItemStatus(item, ProcessingStatus.Deleted))
            {
                throw new BusinessConflictException($"Only a new item can be deleted; this one is {item.Status}.");
            }

            item.Status = ProcessingStatus.Deleted;
            await UpdateAsync(item);
        }

        private Task AddEventAsync(UiQueueItem item, string action)
        {
            return _queueItemEventsRepository.InsertAsync(new UiQueueItemEvent
            {
                QueueItemId = item.Id,
                Timestamp = Clock.Now,
                Action = action,
                Status = item.Status,
                ReviewStatus = item.ReviewStatus,
                ReviewerUserId = item.ReviewerUserId,
                UserId = AbpSession.UserId,
                TenantId = item.TenantId,
                OrganizationUnitId = item.OrganizationUnitId
            });
        }

        public Task<UiQueueItem> GetNextItemAsync(UiQueueDefinition queueDefinition, Guid robotKey, long? jobId)
        {
            return _queueItemsRepository.GetNextItemAsync(queueDefinition, robotKey, jobId);
        }

        /// <summary>
        /// Adds a new item that retries the given one, with its event.
        /// </summary>
        public async Task<UiQueueItem> ResubmitItem(UiQueueItem item, long? jobId)
        {
            var retry = await _queueItemsRepository.ResubmitItem(item, jobId);
            await AddEventAsync(retry, "Created");
            return retry;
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
