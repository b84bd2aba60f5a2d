/*
 * Read-only queue item event contract with cancellable queries over all events or recursively for
 * one queue item.
 */
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services;
using UiPath.Application.Dto.Queues;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IQueueItemEventsService : IAuditedService<long>
    {
        Task<QueryResult<QueueItemEventDto>> FindAllAsync(IQueryOptions<QueueItemEventDto, long> queryOptions, CancellationToken cancellationToken);

        /// <summary>
        /// Takes a queue item id together with query options, scoping the results to that item.
        /// </summary>
        Task<QueryResult<QueueItemEventDto>> FindRecursiveAsync(long queueItemId, IQueryOptions<QueueItemEventDto, long> queryOptions, CancellationToken cancellationToken);
    }
}
