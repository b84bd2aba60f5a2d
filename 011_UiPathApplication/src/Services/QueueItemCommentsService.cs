/*
 * Reads, creates, edits and deletes comments on queue items, mapping DTOs through ModelFactory and
 * delegating storage to QueueItemCommentsManager. Both list methods build a projected query,
 * default to descending id order when no ordering is requested, and run the page and the count as
 * separate asynchronous queries. Creating a comment first looks up its parent queue item through
 * QueueItemsManager. Editing or deleting is refused unless the session user is the comment's
 * creator. Edits report the comment id to the auditor provider when one is present.
 */
namespace UiPath.Application.Services
{
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Abp.Application.Services.Dto;

    using AutoMapper.QueryableExtensions;

    using UiPath.Application.Dto;
    using UiPath.Core.Audit.Interfaces;
    using UiPath.Application.Interfaces;
    using UiPath.Application.Dto.Factory;
    using UiPath.Application.Dto.Queues;
    using UiPath.Core.Exceptions;
    using UiPath.Core.Helpers;
    using UiPath.Core.Model.Query;
    using UiPath.Core.Resources;
    using UiPath.Core.Services.Queues;

    /// <summary>
    /// Provides methods for accessing the queue item comments business logic layer.
    /// </summary>
    public class QueueItemCommentsService : UiPathAppServiceBase, IQueueItemCommentsService, IAuditedService<long>
    {
        private readonly QueueItemCommentsManager _queueItemCommentsManager;
        private readonly QueueItemsManager _queueItemsManager;
        /// <summary>
        /// May be null; it is used only through a null-conditional call in UpdateAsync.
        /// </summary>
        private readonly IAuditorProvider _auditorProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueItemCommentsService"/> class.
        /// </summary>
        /// <param name="queueItemCommentsManager">Queue Item Comments manager.</param>
        /// <param name="queueItemsManager">Queue Items manager.</param>
        /// <param name="auditorProvider">Manages and provides the current auditor context.</param>
        public QueueItemCommentsService(QueueItemCommentsManager queueItemCommentsManager, QueueItemsManager queueItemsManager, IAuditorProvider auditorProvider)
        {
            this._queueItemCommentsManager = queueItemCommentsManager;
            this._queueItemsManager = queueItemsManager;
            this._auditorProvider = auditorProvider;
        }

        /// <inheritdoc/>
        public async Task<EntityDto<long>> GetInstanceAsync(long id)
        {
            return ModelFactory.CreateModelFor(await this._queueItemCommentsManager.GetInstanceAsync(id));
        }

        /// <inheritdoc/>
        public async Task<Core.Model.QueryResult<QueueItemCommentDto>> FindAllAsync(IQueryOptions<QueueItemCommentDto, long> queryOptions, CancellationToken cancellationToken)
        {
            // Projection uses the expand properties, so only the navigation data the caller asks
            // for is loaded.
            var dtoQuery = this._queueItemCommentsManager.FindAll().ProjectTo<QueueItemCommentDto>(null, queryOptions.GetExpandProperties());

            if (!queryOptions.HasOrderByQueryOption())
            {
                // Without a requested order, the largest ids come first, which also gives paging a
                // stable order.
                dtoQuery = dtoQuery.OrderByDescending(qic => qic.Id);
            }

            // The page and the count run as two separate queries on the same projected query; both
            // honor the cancellation token.
            var dtos = await this._queueItemCommentsManager.ExecuteQueryAsync(queryOptions.GetListQuery(dtoQuery, false), cancellationToken);

            var count = await this._queueItemCommentsManager.GetCountAsync(queryOptions.GetCountQuery(dtoQuery), cancellationToken);

            return new Core.Model.QueryResult<QueueItemCommentDto>(dtos, count);
        }

        /// <inheritdoc/>
        public async Task<Core.Model.QueryResult<QueueItemCommentDto>> FindRecursiveAsync(long queueItemId,IQueryOptions<QueueItemCommentDto, long> queryOptions, CancellationToken cancellationToken)
        {
            // Starts from the manager's query for the comments of one queue item instead of all
            // comments; ordering, paging and counting then proceed as in FindAllAsync.
            var queryWithRecursionTag =
                await this._queueItemCommentsManager.FindByQueueItemAsync(queueItemId, true);

            var dtoQuery = queryWithRecursionTag.ProjectTo<QueueItemCommentDto>(null, queryOptions.GetExpandProperties());

            if (!queryOptions.HasOrderByQueryOption())
            {
                dtoQuery = dtoQuery.OrderByDescending(qic => qic.Id);
            }

            var dtos = await this._queueItemCommentsManager.ExecuteQueryAsync(queryOptions.GetListQuery(dtoQuery, false), cancellationToken);

            var count = await this._queueItemCommentsManager.GetCountAsync(queryOptions.GetCountQuery(dtoQuery), cancellationToken);

            return new Core.Model.QueryResult<QueueItemCommentDto>(dtos, count);
        }

        /// <inheritdoc/>
        public async Task<QueueItemCommentDto> CreateAsync(QueueItemCommentDto queueItemCommentDto)
        {
             // The returned queue item is discarded; the call exists only to look up the parent
             // item before the comment is parsed and created.
             await this._queueItemsManager.GetInstanceAsync(queueItemCommentDto.QueueItemId);

            var entity = ModelFactory.Parse(queueItemCommentDto);

            // The DTO is built from the entity the manager returns after creation, not from the
            // parsed input.
            return ModelFactory.CreateModelFor(await this._queueItemCommentsManager.CreateAsync(entity));
        }


        /// <inheritdoc/>
        public async Task UpdateAsync(QueueItemCommentDto queueItemCommentDto)
        {
            var entity = await this._queueItemCommentsManager.GetInstanceAsync(queueItemCommentDto.Id);

            // This is to make sure nobody else can modify the user's comment
            if (entity.CreatorUserId != this.AbpSession.UserId)
            {
                throw new AuthorizationException(L(ErrorMessages.ForbiddenResource, "Transaction Comment"));
            }

            var updateEntity = ModelFactory.Parse(queueItemCommentDto, entity);

            await this._queueItemCommentsManager.UpdateAsync(updateEntity);

            // Only the entity id is reported to the auditor, after the update succeeds.
            this._auditorProvider?.SetCurrentEntityId(queueItemCommentDto.Id);
        }

        /// <inheritdoc/>
        public async Task DeleteAsync(long id)
        {
            // The comment is loaded first so its creator can be checked before anything is
            // deleted.
            var entity = await this._queueItemCommentsManager.GetInstanceAsync(id);

            // This is to make sure nobody else can delete the user's comment
            if (entity.CreatorUserId != this.AbpSession.UserId)
            {
                throw new AuthorizationException(L(ErrorMessages.ForbiddenResource, "Transaction Comment"));
            }

            await this._queueItemCommentsManager.DeleteAsync(id);
        }

        /// <inheritdoc/>
        public string GetNamePropertyOfDto()
        {
            // Audit entries label comments by their Text property.
            return ExpressionHelpers.GetPropertyName<QueueItemCommentDto, string>(dto => dto.Text);
        }
    }
}
