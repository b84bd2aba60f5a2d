/*
 * Serves audit log entries over OData in three forms: a paged query, a CSV download and the entity
 * details of one log. The query and the export both wrap the raw OData options in
 * UIODataQueryOptions, so the audit store gets the client's query in the same shape for each. The
 * export reads the caller's time zone setting before building the writer, so the CSV shows
 * execution times in that zone. Rows are written into the response body as it is sent.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Abp.Configuration;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.Application.Reports;
using UiPath.Core.Extensions;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;
using UiPath.Application.Audit;

namespace UiPath.WebApi.OData.Controllers
{
    public class AuditLogsController : BaseODataController
    {
        private readonly IAuditStore _auditStore;
        private readonly ISettingManager _settingManager;
        public AuditLogsController(IAuditStore auditStore, ISettingManager settingManager)
        {
            _auditStore = auditStore;
            _settingManager = settingManager;
        }

        [UiPathApiAuthorize("Audit.View")]
        [ResponseType(typeof(PageResult<AuditLogDto>))]
        public PageResult<AuditLogDto> GetAuditLogs(ODataQueryOptions<AuditLogDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            var queryResult = _auditStore.FindAll(new UIODataQueryOptions<AuditLogDto, long>(queryOptions));

            PreserveOdataExpandMembers(queryOptions, queryResult.Data);

            return queryResult.ToPageResult();
        }

        [HttpGet]
        [UiPathApiAuthorize("Audit.View")]
        [ResponseType(typeof(HttpResponseMessage))]
        public HttpResponseMessage Reports(ODataQueryOptions<AuditLogDto> queryOptions, CancellationToken cancellationToken)
        {
            EnsureValidQuery(queryOptions);

            // UserId.Value throws when the session has no user, so this action needs a signed-in
            // user and not only a tenant.
            var usersTimezone = _settingManager.GetSettingValueForUser("Abp.Timing.TimeZone", AbpSession.TenantId,
                AbpSession.UserId.Value);

            // Two columns get custom values: ExecutionTime is shifted into the user's zone, and
            // OperationText is produced by AuditDatabaseStore.GetOperationText.
            var exportWriter = new CsvExportWriter<AuditLogDto>()
                .For(x => x.ExecutionTime, x => x.ExecutionTime.ToUserTimezone(usersTimezone))
                .For(x => x.OperationText, AuditDatabaseStore.GetOperationText);
                        
            var fileName = "audit_logs.csv";
            var response = new HttpResponseMessage
            {
                Content = new PushStreamContent(async (stream, content, context) =>
                {
                    // This lambda runs only when the response body is written, after Reports has
                    // returned, so rows go to the client as they are produced rather than being
                    // built in memory first. The request's cancellation token is handed to the
                    // export.
                    await _auditStore.Export(exportWriter, new UIODataQueryOptions<AuditLogDto, long>(queryOptions), stream, cancellationToken);
                })
            };

            // The attachment disposition tells browsers to save the body as audit_logs.csv rather
            // than show it.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = fileName
            };

            return response;
        }

        [HttpGet]
        [UiPathApiAuthorize("Audit.View")]
        [ResponseType(typeof(PageResult<AuditLogEntityDto>))]
        public async Task<PageResult<AuditLogEntityDto>> GetAuditLogDetails([FromODataUri] long auditLogId)
        {
            return (await _auditStore.FindEntriesAsync(auditLogId)).ToPageResult();
        }
    }
}
