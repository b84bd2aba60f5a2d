/*
 * Exposes queue item events over OData as read-only endpoints; no create, update or delete actions
 * are defined. Both list actions check the query options, wrap them in UIODataQueryOptions, await
 * the events service, preserve expand members on the page data and convert the result to a
 * PageResult. The single-item read looks up an event by key through the same service.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto.Queues;
using UiPath.Core.Enums;
using UiPath.Application.Interfaces;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
	[RequireOrganizationUnit]
	public class QueueItemEventsController : BaseODataController
    {
        private readonly IQueueItemEventsService _queueItemEventsService;

        public QueueItemEventsController(IQueueItemEventsService queueItemEventsService)
        {
            _queueItemEventsService = queueItemEventsService;
        }

        /// <summary>
        /// Every action here lists Queues.View and Transactions.View with RequireAllPermissions
        /// set.
        /// </summary>
        [HttpGet]
        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(PageResult<QueueItemEventDto>))]
        public async Task<PageResult<QueueItemEventDto>> GetQueueItemEvents(ODataQueryOptions<QueueItemEventDto> queryOptions, CancellationToken cancellationToken)
        {
            EnsureValidQuery(queryOptions);

            // The wrapper is keyed by long, which matches the long keys used by Get.
            var result = await _queueItemEventsService.FindAllAsync(new UIODataQueryOptions<QueueItemEventDto, long>(queryOptions), cancellationToken);
            PreserveOdataExpandMembers(queryOptions, result.Data);

            return result.ToPageResult();
        }

        [HttpGet]
        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(PageResult<QueueItemEventDto>))]
        public async Task<PageResult<QueueItemEventDto>> GetQueueItemEventsHistory(long queueItemId, ODataQueryOptions<QueueItemEventDto> queryOptions, CancellationToken cancellationToken)
        {
            EnsureValidQuery(queryOptions);

            // queueItemId is bound next to the query options. FindRecursiveAsync uses it together
            // with the wrapped options to build the page.
            var result = await _queueItemEventsService.FindRecursiveAsync(queueItemId, new UIODataQueryOptions<QueueItemEventDto, long>(queryOptions), cancellationToken);
            PreserveOdataExpandMembers(queryOptions, result.Data);

            return result.ToPageResult();
        }

        [HttpGet]
        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(QueueItemEventDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] long key)
        {
            // If the service returns an object that is not a QueueItemEventDto, the `as` cast
            // yields null and Ok carries null as the body.
            var queueItemEvent = await _queueItemEventsService.GetInstanceAsync(key) as QueueItemEventDto;
            return Ok(queueItemEvent);
        }
    }
}
