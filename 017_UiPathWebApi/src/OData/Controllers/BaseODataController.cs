using System.Collections.Generic;
using System.Net;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Abp.Application.Services.Dto;
using Abp.Runtime.Session;
using Castle.Core.Logging;
using Microsoft.OData;
using UiPath.Core.Exceptions;
using System.Linq;
using System.Web.Http;
using UiPath.Core.Extensions;

namespace UiPath.WebApi.OData.Controllers
{
    public class BaseODataController : ODataController
    {
        /// <summary>
        /// Shared by every derived controller. $top and $skip are unbounded and all query options,
        /// operators and functions are allowed, so validation rejects only malformed queries.
        /// </summary>
        protected static ODataValidationSettings validationSettings = new ODataValidationSettings
        {
            AllowedQueryOptions = AllowedQueryOptions.All,
            MaxTop = null,
            AllowedLogicalOperators = AllowedLogicalOperators.All,
            AllowedFunctions = AllowedFunctions.AllFunctions,
            MaxSkip = null /* this is needed due to paging select limit*/
        };

        public IAbpSession AbpSession { get; set; }

        public ILogger Logger { get; set; }

        protected static void PreserveOdataExpandMembers<TDto, TPrimaryKey>(ODataQueryOptions queryOptions,
                                                                            IEnumerable<TDto> items)
                                    where TDto : EntityDto<TPrimaryKey>
        {
            //this will serialize the dto based on OData names if exists it will keep OData members
            if (queryOptions.SelectExpand != null)
            {
                // The returned query is discarded. The call runs only when $select or $expand is
                // present, and it is kept for its effect on how the request's results are shaped.
                queryOptions.ApplyTo(items.AsQueryable(), AllowedQueryOptions.None);
            }
        }

        /// <summary>
        /// Overload for DTOs with long keys, so callers need not name the key type.
        /// </summary>
        protected static void PreserveOdataExpandMembers<TDto>(ODataQueryOptions queryOptions, IEnumerable<TDto> items)
            where TDto : EntityDto<long>
        {
            //this will serialize the dto based on OData names if exists it will keep OData members
            if (queryOptions.SelectExpand != null)
            {
                queryOptions.ApplyTo(items.AsQueryable(), AllowedQueryOptions.None);
            }
        }

        /// <summary>
        /// Ensures that OData query is valid.
        /// Example:
        /// [$expand=Permissions]
        /// </summary>
        /// <param name="query"></param>
        protected void EnsureValidQuery<T>(ODataQueryOptions<T> query)
        {
            try
            {
                // A null query is skipped, so actions called without query options pass.
                query?.Validate(validationSettings);
            }
            catch (ODataException ex)
            {
                Logger.Error(ex);
                // Only ODataException becomes a bad request carrying the parser message. Other
                // exceptions propagate unchanged.
                throw new BadRequestException("Invalid OData query options", ex.Message);
            }
        }

        /// <summary>
        /// Response for DELETE method
        /// </summary>
        /// <returns></returns>
        protected IHttpActionResult Deleted()
        {
            // 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        protected IHttpActionResult MethodNotAllowed()
        {
            return StatusCode(HttpStatusCode.MethodNotAllowed);
        }
    }
}
