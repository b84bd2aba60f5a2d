/*
 * Queue item comment contract: CRUD plus cancellable queries, either over all comments or
 * recursively for one queue item.
 */
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services;
using UiPath.Application.Dto.Queues;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IQueueItemCommentsService : IAuditedService<long>
    {
        Task<QueryResult<QueueItemCommentDto>> FindAllAsync(IQueryOptions<QueueItemCommentDto, long> queryOptions, CancellationToken cancellationToken);

        /// <summary>
        /// Takes a queue item id together with query options, scoping the results to that item.
        /// </summary>
        Task<QueryResult<QueueItemCommentDto>> FindRecursiveAsync(long queueItemId, IQueryOptions<QueueItemCommentDto, long> queryOptions, CancellationToken cancellationToken);

        Task<QueueItemCommentDto> CreateAsync(QueueItemCommentDto comment);

        Task UpdateAsync(QueueItemCommentDto comment);

        Task DeleteAsync(long id);
    }
}
