/*
 * Serves processing statistics for queues over OData. Standard entity access is refused: the list,
 * single-read, create and delete actions all answer MethodNotAllowed. Two OData functions provide
 * the data. One returns records for a queue definition over the last hour or the last given number
 * of days. The other returns a searchable, sorted, paged processing status across queues, with its
 * total count set on the request. All data comes from the injected processing data service.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Interfaces;
using UiPath.Core.Model.Queues;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;

namespace UiPath.WebApi.OData.Controllers
{
	[RequireOrganizationUnit]
    public class QueueProcessingRecordsController : BaseODataController
    {
        private readonly IQueueProcessingDataService _queueProcessingDataService;

        [SuppressMessage("ReSharper", "UnusedParameter.Global")]
        public IHttpActionResult GetQueueProcessingRecords(ODataQueryOptions<QueueProcessingRecordDto> queryOptions)
        {
            // The query options are still checked before the refusal, so an invalid query is
            // handled by that check rather than by MethodNotAllowed.
            EnsureValidQuery(queryOptions);
            return MethodNotAllowed();
        }
        public IHttpActionResult Get([FromODataUri] long key)
        {
            return MethodNotAllowed();
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Global")]
        public IHttpActionResult Post(QueueProcessingRecordDto record)
        {
            return MethodNotAllowed();
        }

        public IHttpActionResult Delete([FromODataUri] long key)
        {
            return MethodNotAllowed();
        }

        public QueueProcessingRecordsController(IQueueProcessingDataService queueProcessingDataService)
        {
            _queueProcessingDataService = queueProcessingDataService;
        }

        /// <summary>
        /// Private helper, reached only from RetrieveLastDaysProcessingRecords when daysNo is 0.
        /// </summary>
        private IHttpActionResult RetrieveLastHourProcessingRecords([FromODataUri] long queueDefinitionId)
        {
            var processingStats = _queueProcessingDataService.GetLastHourStats(queueDefinitionId);
            // A null or empty result from the service becomes an empty list, so callers always get
            // a collection rather than null.
            if (processingStats == null || !processingStats.Any()) return Ok(new List<QueueProcessingRecordDto>(0));

            return Ok(processingStats);
        }

        #region OData Functions
        [HttpGet]
        [UiPathApiAuthorize("Queues.View", "Transactions.View", RequireAllPermissions = true)]
        [ResponseType(typeof(IEnumerable<QueueProcessingRecordDto>))]
        public IHttpActionResult RetrieveLastDaysProcessingRecords([FromODataUri] int daysNo, [FromODataUri] long queueDefinitionId)
        {
            // Zero days selects the last-hour path. For example, daysNo 0 returns
            // GetLastHourStats(queueDefinitionId), while daysNo 7 calls GetLastDaysStats(7,
            // queueDefinitionId) and returns its result as is, even if null.
            if (daysNo == 0) return RetrieveLastHourProcessingRecords(queueDefinitionId);

            var processingStats = _queueProcessingDataService.GetLastDaysStats(daysNo, queueDefinitionId);
            return Ok(processingStats);
		}

		/// <summary>
		/// Unlike the other function, this one lists only Queues.View, since it reads status across
		/// queues rather than transactions of one queue.
		/// </summary>
		[HttpGet]
		[UiPathApiAuthorize("Queues.View")]
		[ResponseType(typeof(PageResult<QueueProcessingStatus>))]
		public IHttpActionResult RetrieveQueuesProcessingStatus(ODataQueryOptions<QueueProcessingStatus> queryOptions)
		{
			EnsureValidQuery(queryOptions);

		    // Extract turns the OData options into the search text, sort column and direction, and
		    // skip and take values that GetProcessingStatus expects as separate arguments.
		    var query = queryOptions.Extract<QueueProcessingStatus>();
		    var queryResult = _queueProcessingDataService.GetProcessingStatus(query.ContainsSearchString,
		                                                                      query.SortExpression,
		                                                                      query.SortAscending,
		                                                                      query.Skip,
		                                                                      query.Take);
		    // The total goes on the request's OData properties and into the PageResult. The
		    // PageResult gets a null next-page link, so paging relies on skip, take and the total.
		    Request.ODataProperties().TotalCount = queryResult.TotalEntitiesNumber;
		    return Ok(new PageResult <QueueProcessingStatus>(queryResult.Data, null, queryResult.TotalEntitiesNumber));
		}
		#endregion
	}
}
