/*
 * Serves OData endpoints for queue items: paged listing, single read, transaction progress,
 * processing history, bulk review status, reviewer assignment, and deletion one at a time or in
 * bulk. Reads and edits go through the queue items service. The user service is used only to list
 * candidate reviewers. The bulk actions share a pattern: read the queueItems list from the action
 * parameters, return BadRequest with Resources.NoSelection when it is empty, then make one bulk
 * service call and return its BulkOperationResponseDto through Ok. Put, Post and Patch are
 * declared only to refuse their verbs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Model.Queues;
using UiPath.Core.Model;
using UiPath.Core.Users.Dto;
using UiPath.Users;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;
using UiPath.WebApi.Properties;

namespace UiPath.WebApi.OData.Controllers
{
	[RequireOrganizationUnit]
    public class QueueItemsController : BaseODataController
    {
        private readonly IQueueItemsService _queueItemsService;
        /// <summary>
        /// Only GetReviewers uses this service; every other action goes through _queueItemsService.
        /// </summary>
        private readonly IUserService _userService;

        public QueueItemsController(IQueueItemsService queueItemsService, IUserService userService)
        {
            _queueItemsService = queueItemsService;
            _userService = userService;
        }

        /// <summary>
        /// Reads list Queues.View and Transactions.View, edits list Transactions.Edit, and
        /// deletions list Transactions.Delete, each with RequireAllPermissions set.
        /// </summary>
        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(PageResult<QueueItemDto>))]
        public async Task<PageResult<QueueItemDto>> GetQueueItems(ODataQueryOptions<QueueItemDto> queryOptions, CancellationToken cancellationToken)
		{
		    EnsureValidQuery(queryOptions);

			var result = await _queueItemsService.FindAllAsync(new UIODataQueryOptions<QueueItemDto, long>(queryOptions), cancellationToken);
            PreserveOdataExpandMembers(queryOptions, result.Data);

            return result.ToPageResult();
		}

        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(QueueItemDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] long key)
        {
            var queueItem = await _queueItemsService.GetInstanceAsync(key);
            return Ok(queueItem);
        }

        [UiPathApiAuthorize("Queues.View", "Transactions.Edit", RequireAllPermissions = true)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> SetTransactionProgress([FromODataUri] long key, ODataActionParameters transactionProgressParameters)
        {
            // ODataActionParameters is a dictionary, so a missing "progress" entry throws
            // KeyNotFoundException. A non-string value fails the explicit cast with
            // InvalidCastException.
            var progress = (string)transactionProgressParameters["progress"];
            await _queueItemsService.SetTransactionProgressAsync(key, progress);
            return Ok();
        }

        [HttpGet]
        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(IEnumerable<QueueItemDto>))]
        public async Task<IHttpActionResult> GetItemProcessingHistory([FromODataUri] long key, ODataQueryOptions<QueueItemDto> queryOptions, CancellationToken cancellationToken)
        {
            EnsureValidQuery(queryOptions);

            var result = await _queueItemsService.GetAncestorsAsync(key, new UIODataQueryOptions<QueueItemDto, long>(queryOptions), cancellationToken);
            // The whole result, not a Data member, goes to PreserveOdataExpandMembers. It is
            // returned through Ok instead of ToPageResult, so the body is the sequence itself
            // rather than a PageResult.
            PreserveOdataExpandMembers(queryOptions, result);

            return Ok(result);
        }
        
        [HttpPost]
        [UiPathApiAuthorize("Queues.View", "Transactions.Edit", RequireAllPermissions = true)]
		[ResponseType(typeof(BulkOperationResponseDto<long>))]
		public async Task<IHttpActionResult> SetItemReviewStatus(ODataActionParameters itemReviewStatusParameters)
        {
            // Get Parameters

            if (!itemReviewStatusParameters.ContainsKey("queueItems")) throw new ArgumentNullException("queueItems");
            // Missing keys are rejected before any value is read, with an ArgumentNullException
            // named after the absent key.
            if (!itemReviewStatusParameters.ContainsKey("status")) throw new ArgumentNullException("status");

            // The `as` cast gives null instead of throwing when the bound value is not an
            // IEnumerable of LongVersionedEntity.
            var queueItems = itemReviewStatusParameters["queueItems"] as IEnumerable<LongVersionedEntity>;
            var status = itemReviewStatusParameters["status"].ToString();
            
            // Argument validation

            if (!queueItems.Any()) return BadRequest(Resources.NoSelection);

            // Enum.TryParse with this overload is case-sensitive and accepts either a member name
            // or a numeric string. Any other text throws, and nothing is updated.
            if (!Enum.TryParse(status, out ReviewStatus newStatus)) throw new ArgumentException($"Review status '{status}' is not valid");

            // Actual Operation

			var bulkResult = await _queueItemsService.UpdateReviewStatusBulkAsync(queueItems, newStatus);
			// The bulk response DTO from UpdateReviewStatusBulkAsync is returned as the body with
			// Ok.
			return Ok(bulkResult);
		}

        /// <summary>
        /// Put, Post and Patch bind a QueueDefinitionDto but never read it. They always answer
        /// MethodNotAllowed, so queue items cannot be changed through these verbs.
        /// </summary>
        public IHttpActionResult Put([FromODataUri] long key, Delta<QueueDefinitionDto> delta)
        {
            return MethodNotAllowed();
        }

        public IHttpActionResult Post(QueueDefinitionDto uiQueueDef)
        {
            return MethodNotAllowed();
        }

        /// <summary>
        /// Both PATCH and MERGE requests are routed here, and both get MethodNotAllowed.
        /// </summary>
        [AcceptVerbs("PATCH", "MERGE")]
        public IHttpActionResult Patch([FromODataUri] long key, Delta<QueueDefinitionDto> delta)
        {
            return MethodNotAllowed();
        }

        [UiPathApiAuthorize("Queues.View", "Transactions.Delete", RequireAllPermissions = true)]
        [ResponseType(typeof(void))]
		public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            // The single-item delete calls DeleteAsync, whereas DeleteBulk goes through a status
            // update instead.
            await _queueItemsService.DeleteAsync(key);
            return Deleted();
        }

        [HttpPost]
		[UiPathApiAuthorize("Queues.View", "Transactions.Delete", RequireAllPermissions = true)]
        [ResponseType(typeof(BulkOperationResponseDto<long>))]
        public async Task<IHttpActionResult> DeleteBulk(ODataActionParameters deleteBulkParameters)
        {
            // Get Parameters

            if (!deleteBulkParameters.ContainsKey("queueItems")) throw new ArgumentNullException("queueItems");

            var queueItems = deleteBulkParameters["queueItems"] as IEnumerable<LongVersionedEntity>;
            
            // Argument validation

            if (!queueItems.Any()) return BadRequest(Resources.NoSelection);
            // Every item must carry a RowVersion. For example, with three items of which one has a
            // null RowVersion, the count is 1, so BadRequest with Resources.InvalidData is
            // returned and none of the three is touched.
            if (queueItems.Count(qi => qi.RowVersion == null) > 0) return BadRequest(Resources.InvalidData);

            // Actual Operation

            var bulkResult = await _queueItemsService.UpdateStatusBulkAsync(queueItems, ProcessingStatus.Deleted);
			// This result comes from UpdateStatusBulkAsync setting ProcessingStatus.Deleted on the
			// listed items, not from a DeleteAsync call.
			return Ok(bulkResult);
		}

        [UiPathApiAuthorize("Queues.View", "Transactions.Edit", RequireAllPermissions = true)]
        [ResponseType(typeof(BulkOperationResponseDto<long>))]
        public async Task<IHttpActionResult> SetItemReviewer(ODataActionParameters setReviewerBulkParameters)
        {
            // Get Parameters

            var userId = setReviewerBulkParameters.GetValue<long>("userId");
            // With throwIfNull set, a null or missing queueItems reference stops the request
            // before the empty-list check runs.
            var queueItems = setReviewerBulkParameters.GetReference<IEnumerable<LongVersionedEntity>>("queueItems", throwIfNull: true);

            // Argument validation

            if (!queueItems.Any()) return BadRequest(Resources.NoSelection);

            // Setting and unsetting share UpdateReviewerBulkAsync. Here the parsed userId is
            // passed, while UnsetItemReviewer passes null.
            var bulkResult = await _queueItemsService.UpdateReviewerBulkAsync(queueItems, userId);
            return Ok(bulkResult);
        }

        [UiPathApiAuthorize("Queues.View", "Transactions.Edit", RequireAllPermissions = true)]
        [ResponseType(typeof(BulkOperationResponseDto<long>))]
        public async Task<IHttpActionResult> UnsetItemReviewer(ODataActionParameters unsetReviewerBulkParameters)
        {
            // Get Parameters

            var queueItems = unsetReviewerBulkParameters.GetReference<IEnumerable<LongVersionedEntity>>("queueItems", throwIfNull: true);

            // Argument validation

            if (!queueItems.Any()) return BadRequest(Resources.NoSelection);

            // Passing null for the user id is what separates unassigning from SetItemReviewer's
            // call.
            var bulkResult = await _queueItemsService.UpdateReviewerBulkAsync(queueItems, null);
            return Ok(bulkResult);
        }

        [HttpGet]
        [UiPathApiAuthorize("Queues.View", "Transactions.Edit", RequireAllPermissions = true)]
        [ResponseType(typeof(PageResult<UserDto>))]
        public PageResult<UserDto> GetReviewers(ODataQueryOptions<UserDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            // Runs synchronously and lists users who hold Transactions.Edit, the same permission
            // that the edit actions of this controller demand.
            var result = _userService.GetUsersWithPermission("Transactions.Edit", new UIODataQueryOptions<UserDto, long>(queryOptions));

            PreserveOdataExpandMembers(queryOptions, result.Data);

            return result.ToPageResult();
		}
    }
}
