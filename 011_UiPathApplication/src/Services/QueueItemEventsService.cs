/*
 * Serves read-only queries over queue item events as DTOs. A single event is loaded through the
 * events manager and turned into a model by ModelFactory. List queries project event entities to
 * QueueItemEventDto, including the properties the caller asked to expand. They then run a list
 * query and a count query, both built from that projection, and return the two results together in
 * a QueryResult. The recursive variant starts from the events of one queue item instead of all
 * events.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Linq.Expressions;
using System.Threading.Tasks;
using UiPath.Application.Extensions;
using UiPath.Application.Interfaces;
using UiPath.Application.Dto.Queues;
using Abp.Application.Services.Dto;
using UiPath.Application.Dto.Factory;
using UiPath.Core.Helpers;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;
using UiPath.Core.Model.Query;
using UiPath.Core.Services.Queues;
using AutoMapper.QueryableExtensions;
using System;

namespace UiPath.Application.Services
{
    public class QueueItemEventsService : UiPathAppServiceBase, IQueueItemEventsService, IAuditedService<long>
    {
        private readonly QueueItemEventsManager _queueItemEventsManager;
        private readonly QueueItemsManager _queueItemsManager;

        public QueueItemEventsService(QueueItemEventsManager queueItemEventsManager,
                                      QueueItemsManager queueItemsManager)
        {
            _queueItemEventsManager = queueItemEventsManager;
            _queueItemsManager = queueItemsManager;
        }

        public async Task<EntityDto<long>> GetInstanceAsync(long id)
        {
            UiQueueItemEvent instance = await _queueItemEventsManager.GetInstanceAsync(id, null, true);

            return ModelFactory.CreateModelFor(instance);
        }

        public async Task<QueryResult<QueueItemEventDto>> FindAllAsync(IQueryOptions<QueueItemEventDto, long> queryOptions,
                                                                        CancellationToken cancellationToken)
        {
            IQueryable<QueueItemEventDto> dtoQuery =
                _queueItemEventsManager.FindAll().ProjectTo<QueueItemEventDto>(null, queryOptions.GetExpandProperties());

            // With no caller-supplied order-by, results are ordered by descending Id, so events 3,
            // 9 and 7 come back as 9, 7, 3 and the order is fixed.
            if (!queryOptions.HasOrderByQueryOption())
                dtoQuery = dtoQuery.OrderByDescending(qie => qie.Id);

            // The list and the count are two separate database round trips, both derived from the
            // same ordered projection by the query options.
            List<QueueItemEventDto> dtos = await _queueItemEventsManager.ExecuteQueryAsync(
                queryOptions.GetListQuery(dtoQuery, false), cancellationToken);
            int dtosCount = await _queueItemEventsManager.GetCountAsync(queryOptions.GetCountQuery(dtoQuery),
                cancellationToken);

            return new QueryResult<QueueItemEventDto>(dtos, dtosCount);
        }

        public async Task<QueryResult<QueueItemEventDto>> FindRecursiveAsync(long queueItemId,
            IQueryOptions<QueueItemEventDto, long> queryOptions,
            CancellationToken cancellationToken)
        {
            // Unlike FindAllAsync, no default ordering is applied here, so the order depends on
            // the query options or the manager's query.
            IQueryable<UiQueueItemEvent> query = await _queueItemEventsManager.FindByQueueItemAsync(queueItemId, true);

            IQueryable<QueueItemEventDto> dtoQuery =
                query.ProjectTo<QueueItemEventDto>(null, queryOptions.GetExpandProperties());

            List<QueueItemEventDto> dtos = await _queueItemEventsManager.ExecuteQueryAsync(
                queryOptions.GetListQuery(dtoQuery, false), cancellationToken);
            int dtosCount = await _queueItemEventsManager.GetCountAsync(queryOptions.GetCountQuery(dtoQuery),
                cancellationToken);

            return new QueryResult<QueueItemEventDto>(dtos, dtosCount);
        }

        public string GetNamePropertyOfDto()
        {
            // The property name is taken from a lambda, so it follows a rename of Timestamp
            // instead of relying on a hard-coded string.
            return ExpressionHelpers.GetPropertyName<QueueItemEventDto, DateTime>(dto => dto.Timestamp);
        }
    }
}
