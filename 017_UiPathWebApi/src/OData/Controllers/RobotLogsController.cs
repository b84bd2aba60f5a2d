/*
 * Lists robot logs as a paged OData result and exports the same kind of query as a downloadable
 * CSV file. Both paths wrap the validated query options in UIODataQueryOptions for ILogsService.
 * The export reads the caller's time zone setting so the file's timestamps are converted to that
 * zone, and it writes rows into the response stream as it goes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Abp.Configuration;
using Abp.Runtime.Session;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.Application.Reports;
using UiPath.Core.Extensions;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    [RequireOrganizationUnit]
    public class RobotLogsController : BaseODataController
    {
        private readonly ILogsService _logsService;
        private readonly ISettingManager _settingManager;

        public RobotLogsController(ILogsService logsService, ISettingManager settingManager)
        {
            _logsService = logsService;
            _settingManager = settingManager;
        }

        [UiPathApiAuthorize("Logs.View")]
        [ResponseType(typeof(PageResult<LogDto>))]
        public IHttpActionResult GetRobotLogs(ODataQueryOptions<LogDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);
            var logsCollection = _logsService.FindAll(new UIODataQueryOptions<LogDto, long>(queryOptions));
            PreserveOdataExpandMembers(queryOptions, logsCollection.Data);
            // No next-page link is built; the result holds only the page's data and the total
            // count.
            return Ok(new PageResult<LogDto>(logsCollection.Data, null, logsCollection.TotalEntitiesNumber));
        }

        [HttpGet]
        [UiPathApiAuthorize("Logs.View")]
        [ResponseType(typeof(HttpResponseMessage))]
        public HttpResponseMessage Reports(ODataQueryOptions<LogDto> queryOptions, CancellationToken cancellationToken, string fileNameSubject = null)
        {
            EnsureValidQuery(queryOptions);
            // UserId.Value throws when the session has no user id, so this export needs a
            // signed-in caller.
            var usersTimezone = _settingManager.GetSettingValueForUser("Abp.Timing.TimeZone", AbpSession.TenantId, AbpSession.UserId.Value);
            var exportWriter = new CsvExportWriter<LogDto>()
                .For(x => x.TimeStamp, x => x.TimeStamp.ToUserTimezone(usersTimezone));
            // For example, fileNameSubject "job" gives "job_logs.csv", and null gives
            // "robot_logs.csv".
            string reportFileName = string.Format("{0}_logs.csv", fileNameSubject ?? "robot");
            var response = new HttpResponseMessage {
                Content = new PushStreamContent(async (stream, content, context) =>
                {
                    await _logsService.Export(exportWriter, new UIODataQueryOptions<LogDto, long>(queryOptions), stream, cancellationToken);
                })
            };
            // The attachment disposition asks the client to save the body as a file named
            // reportFileName.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = reportFileName
            };
            return response;
        }
    }
}
