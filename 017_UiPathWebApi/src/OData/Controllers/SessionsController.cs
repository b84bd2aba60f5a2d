using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    /// <summary>
    /// Provides the API surface for performing operations on <see cref="SessionDto"/>s
    /// </summary>
    [RequireOrganizationUnit]
    public class SessionsController : BaseODataController
    {
        /// <summary>
        /// Client sessions related operations
        /// </summary>
        private readonly ISessionsService _sessionsService;

        /// <summary> Constructor </summary>
        /// <param name="sessionsService">Client sessions related operations</param>
        public SessionsController(ISessionsService sessionsService)
        {
            _sessionsService = sessionsService;
        }

        /// <summary>
        /// Get all Sessions
        /// </summary>
        /// <param name="queryOptions">OData query</param>
        [HttpGet, UiPathApiAuthorize("Robots.View")]
        [ResponseType(typeof(PageResult<SessionDto>))]
        public PageResult<SessionDto> GetSessions(ODataQueryOptions<SessionDto> queryOptions)
        {
            // Sessions are read under the Robots.View permission. There is no separate sessions
            // permission on this action.
            EnsureValidQuery(queryOptions);

            // The wrapper uses a long key type, and paging is done by the service.
            var queryResult = _sessionsService.FindAll(new UIODataQueryOptions<SessionDto, long>(queryOptions));

            // This runs before the page is built, so the items in the result are the ones it
            // handled.
            PreserveOdataExpandMembers(queryOptions, queryResult.Data);
            return queryResult.ToPageResult();
        }
    }
}
