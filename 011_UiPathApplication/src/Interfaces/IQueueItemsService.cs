/*
 * Queue item contract for lookup, querying, ancestors, deletion, processing status and progress,
 * creating and fetching items for robots, bulk status and review updates, and export.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Abp.Dependency;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Reports;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IQueueItemsService
    {
        Task<QueueItemDto> GetInstanceAsync(long key);

        Task<QueryResult<QueueItemDto>> FindAllAsync(IQueryOptions<QueueItemDto, long> queryOptions, CancellationToken cancellationToken);

        Task<IEnumerable<QueueItemDto>> GetAncestorsAsync(long key, IQueryOptions<QueueItemDto, long> queryOptions, CancellationToken cancellationToken);

        Task DeleteAsync(long key);

        /// <summary>
        /// Records a transaction result for one queue item and returns a boolean outcome.
        /// </summary>
        Task<bool> SetProcessingStatusAsync(long queueItemId, TransactionResultDto result);

        Task SetTransactionProgressAsync(long queueItemId, string progress);

        /// <summary>
        /// robotKey defaults to an empty Guid and isMarkedForProcessing to false when the caller
        /// omits them.
        /// </summary>
        Task<QueueItemDto> CreateNextItem(QueueItemDataDto itemData, System.Guid robotKey = default(System.Guid), bool isMarkedForProcessing = false);

        /// <summary>
        /// Fetches the next item from the named queue for the given robot instance.
        /// </summary>
        Task<QueueItemDto> GetNextItemAsync(string queueName, System.Guid robotInstance);

        /// <summary>
        /// Bulk updates take versioned entities, so each item carries a version with its id, and
        /// the result reports outcomes per long id.
        /// </summary>
        Task<BulkOperationResponseDto<long>> UpdateStatusBulkAsync(IEnumerable<LongVersionedEntity> queueItems, Core.Model.ProcessingStatus status);

        Task<BulkOperationResponseDto<long>> UpdateReviewStatusBulkAsync(IEnumerable<LongVersionedEntity> queueItems, Core.Model.ReviewStatus reviewStatus);

        /// <summary>
        /// A null reviewer id is allowed by the nullable parameter.
        /// </summary>
        Task<BulkOperationResponseDto<long>> UpdateReviewerBulkAsync(IEnumerable<LongVersionedEntity> queueItems, long? reviewerUserId);

        Task Export(IExportWriter<QueueItemReportableDto> exportWriter, IQueryOptions<QueueItemReportableDto, long> queryOptions, Stream stream, CancellationToken cancellationToken);
    }
}
