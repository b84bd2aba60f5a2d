/*
 * Exposes queue operations as OData actions that pass a posted parameter to IQueueItemsService and
 * turn its result into an HTTP status. The two Get routes answer 405, so this controller serves no
 * reads. Each action takes one named entry out of ODataActionParameters, casts it to its DTO and
 * awaits one service call. AddQueueItem and StartTransaction both call CreateNextItem;
 * StartTransaction also passes a robot key.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Transactions;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Model.Queues;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;

namespace UiPath.WebApi.OData.Controllers
{
    [RequireOrganizationUnit]
    public class QueuesController : BaseODataController
    {
        private readonly IQueueItemsService _queueItemsService;

        public QueuesController(IQueueItemsService queueItemsService)
        {
            _queueItemsService = queueItemsService;
        }

        /// <summary>
        /// Both Get overloads refuse the request with 405 Method Not Allowed for any key.
        /// </summary>
        [EnableQuery(PageSize=20, MaxExpansionDepth=5)]
        public IHttpActionResult Get()
        {
            return StatusCode(HttpStatusCode.MethodNotAllowed);
        }
        
        [HttpGet]
        public IHttpActionResult Get(int key)
        {
            return StatusCode(HttpStatusCode.MethodNotAllowed);
        }

        [UiPathApiAuthorize("Queues.View", "Transactions.Edit", RequireAllPermissions = true)]
        [HttpPost]
        [ValidateModel]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> SetTransactionResult(long key, ODataActionParameters setTransactionParameters)
        {
            var queueItemId = key;
            // The dictionary indexer throws if the posted body has no "transactionResult" entry,
            // and the cast throws if the value is not a TransactionResultDto.
            var transactionResult = (TransactionResultDto)setTransactionParameters["transactionResult"];

            await _queueItemsService.SetProcessingStatusAsync(queueItemId, transactionResult);
            return Ok();
        }

        [UiPathApiAuthorize("Queues.View", "Transactions.Create", RequireAllPermissions = true)]
        [HttpPost]
        [ValidateModel]
        [ResponseType(typeof(QueueItemDto))]
        public async Task<IHttpActionResult> AddQueueItem(ODataActionParameters queueItemParameters)
        {
            var queueItemData = (QueueItemDataDto)queueItemParameters["itemData"];
            var queueItem = await _queueItemsService.CreateNextItem(queueItemData);
            // When the service returns null the caller gets 200 with no body instead of 201
            // Created with the item.
            return queueItem != null ? (IHttpActionResult) Created(queueItem) : Ok();
        }

        [UiPathApiAuthorize("Queues.View", "Transactions.View", "Transactions.Create", "Transactions.Edit", RequireAllPermissions = true)]
        [HttpPost]
        [ValidateModel]
        [ResponseType(typeof(QueueItemDto))]
        public async Task<IHttpActionResult> StartTransaction(ODataActionParameters startTransactionParameters)
        {
            var transactionInfo = (TransactionDataDto)startTransactionParameters["transactionData"];
            var transactionData = transactionInfo.ItemData;
            // This is the same service call as AddQueueItem, with the robot key from the posted
            // data as a second argument.
            var transaction = await _queueItemsService.CreateNextItem(transactionData, transactionInfo.RobotKey);

            // A null transaction gives 200 with no body; otherwise 201 Created carries the item.
            return transaction != null ? (IHttpActionResult) Created(transaction) : Ok();
        }

    }
}
