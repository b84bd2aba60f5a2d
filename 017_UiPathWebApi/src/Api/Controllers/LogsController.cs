/*
 * Accepts log writes over HTTP from callers holding the Logs.Create permission and hands them to
 * the injected logs service. Post takes one JSON object and SubmitLogs takes a batch of strings.
 * Both answer 400 when the body is null and 200 with no content otherwise. The read and update
 * actions are hidden from API descriptions and always answer 405.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json.Linq;
using UiPath.Application.Interfaces;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;

namespace UiPath.WebApi.Api.Controllers
{
    [RequireOrganizationUnit]
    public class LogsController : UiApiController
    {
        private readonly ILogsService _logsService;

        public LogsController(ILogsService logsService)
        {
            _logsService = logsService;
        }

        [HttpPost]
        [UiPathApiAuthorize(@"Logs.Create")]
        [ResponseType(typeof(void))]
        public IHttpActionResult Post([FromBody] JObject jMessage)
        {
            // A missing body binds as null and is rejected before the service is touched, so
            // WriteLog never receives null from this action.
            if (jMessage == null)
                return BadRequest(@"Message is null");

            _logsService.WriteLog(jMessage);

            return Ok();
        }

        [HttpPost]
        [UiPathApiAuthorize(@"Logs.Create")]
        public IHttpActionResult SubmitLogs([FromBody] IEnumerable<string> logEntries, CancellationToken cancellationToken)
        {
            if (logEntries == null)
                return BadRequest(@"Log collection is null");

            // The request's cancellation token is passed through, so the service can observe a
            // client that abandons the request while the batch is written.
            _logsService.WriteLogs(logEntries, cancellationToken);

            return Ok();
        }

        /// <summary>
        /// Not used.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        public IHttpActionResult GetAllLogs()
        {
            return StatusCode(HttpStatusCode.MethodNotAllowed);
        }

        /// <summary>
        /// Not used.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        public IHttpActionResult GetLog(int id)
        {
            return StatusCode(HttpStatusCode.MethodNotAllowed);
        }

        /// <summary>
        /// Not used.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        public IHttpActionResult Put(int id)
        {
            return StatusCode(HttpStatusCode.MethodNotAllowed);
        }
    }
}
