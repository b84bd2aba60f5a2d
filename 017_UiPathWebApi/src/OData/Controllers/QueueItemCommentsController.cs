/*
 * Serves OData endpoints for comments on queue items, and hands each request straight to the
 * injected comments service. Both list actions run in the same order: check the query options,
 * wrap them in UIODataQueryOptions keyed by long, await a page from the service, call
 * PreserveOdataExpandMembers on its Data, and convert it with ToPageResult. The single-item read,
 * create, update and delete actions each make one service call and map its outcome to an HTTP
 * result. The controller keeps no state beyond the service reference.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;
using UiPath.WebApi.Properties;

namespace UiPath.WebApi.OData.Controllers
{
	[RequireOrganizationUnit]
    public class QueueItemCommentsController: BaseODataController
    {
        private readonly IQueueItemCommentsService _queueItemCommentsService;

        public QueueItemCommentsController(IQueueItemCommentsService queueItemCommentsService)
        {
            _queueItemCommentsService = queueItemCommentsService;
		}

        /// <summary>
        /// Queues.View and Transactions.View are both listed with RequireAllPermissions set. Every
        /// read action in this controller uses the same pair.
        /// </summary>
        [HttpGet]
        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(PageResult<QueueItemCommentDto>))]
        public async Task<PageResult<QueueItemCommentDto>> GetQueueItemComments(ODataQueryOptions<QueueItemCommentDto> queryOptions, CancellationToken cancellationToken)
		{
		    // The options are checked here before they are wrapped, so the service only receives
		    // options that have passed this check.
		    EnsureValidQuery(queryOptions);

			var result = await _queueItemCommentsService.FindAllAsync(new UIODataQueryOptions<QueueItemCommentDto, long>(queryOptions), cancellationToken);
            // Only the page's Data goes to PreserveOdataExpandMembers. The full result object is
            // still what ToPageResult converts afterwards.
            PreserveOdataExpandMembers(queryOptions, result.Data);
            
            return result.ToPageResult();
        }

        [HttpGet]
        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(PageResult<QueueItemCommentDto>))]
        public async Task<PageResult<QueueItemCommentDto>> GetQueueItemCommentsHistory(long queueItemId, ODataQueryOptions<QueueItemCommentDto> queryOptions, CancellationToken cancellationToken)
        {
            EnsureValidQuery(queryOptions);

            // FindRecursiveAsync differs from FindAllAsync only in taking queueItemId as well, so
            // the page is computed for that item while the same query options filter and page it.
            var result = await _queueItemCommentsService.FindRecursiveAsync(queueItemId, new UIODataQueryOptions<QueueItemCommentDto, long>(queryOptions), cancellationToken);
            PreserveOdataExpandMembers(queryOptions, result.Data);

            return result.ToPageResult();
        }
        
        [HttpGet]
        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(QueueItemCommentDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] long key)
        {
            // The `as` cast gives null instead of throwing when the service returns some other
            // type, and Ok is then handed that null.
            var queueItemComment = await _queueItemCommentsService.GetInstanceAsync(key) as QueueItemCommentDto;
            return Ok(queueItemComment);
        }

        /// <summary>
        /// Writes list Transactions.Edit in place of Transactions.View, next to Queues.View. Each
        /// write is recorded under the QueueTransaction audit component with its matching action.
        /// </summary>
        [HttpPost]
        [ValidateModel]
        [UiPathApiAuthorize("Queues.View", "Transactions.Edit", RequireAllPermissions = true)]
        [ResponseType(typeof(QueueItemCommentDto))]
        [UiAudit(Component = AuditComponent.QueueTransaction, Action = AuditAction.Create)]
        public async Task<IHttpActionResult> Post(QueueItemCommentDto queueItemCommentDto)
        {
            var newQueueItemCommentDto = await _queueItemCommentsService.CreateAsync(queueItemCommentDto);
            // Created returns the DTO that comes back from the service, not the posted one, so any
            // values the service set on it reach the client.
            return Created(newQueueItemCommentDto);
        }

        [HttpPut]
        [ValidateModel]
        [UiPathApiAuthorize("Queues.View", "Transactions.Edit", RequireAllPermissions = true)]
        [UiAudit(Component = AuditComponent.QueueTransaction, Action = AuditAction.Update)]
        public async Task<IHttpActionResult> Put([FromODataUri] long key, QueueItemCommentDto queueItemCommentDto)
        {
            await _queueItemCommentsService.UpdateAsync(queueItemCommentDto);
            return Ok();
        }

        [HttpDelete]
        [ValidateModel]
        [UiPathApiAuthorize("Queues.View", "Transactions.Edit", RequireAllPermissions = true)]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.QueueTransaction, Action = AuditAction.Delete)]
        public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            // The delete is awaited first, so Deleted is returned only after the service call
            // completes without throwing.
            await _queueItemCommentsService.DeleteAsync(key);
            return Deleted();
        }
    }
}
