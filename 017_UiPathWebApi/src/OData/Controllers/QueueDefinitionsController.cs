/*
 * Exposes queue definitions over OData: listing, reading, creating, updating and deleting them,
 * plus a CSV export of one queue's items. The class-level RequireOrganizationUnit attribute
 * applies to every action. Definition work goes to the queue definitions service. The export
 * streams items from the queue items service through a CSV writer whose date columns are shifted
 * to the calling user's time zone setting. The export response is fully built before any item is
 * written, and the export itself runs later, when the response content is pushed to the client.
 */
using Abp.Configuration;
using Abp.Domain.Uow;
using Microsoft.OData;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Extensions;
using UiPath.Application.Reports;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    [RequireOrganizationUnit]
    public class QueueDefinitionsController : BaseODataController
    {
        private readonly IQueueDefinitionsService _queueDefinitionsService;
        private readonly IQueueItemsService _queueItemsService;
        /// <summary>
        /// Used only to read the calling user's time zone setting for the report.
        /// </summary>
        private readonly ISettingManager _settingManager;

        public QueueDefinitionsController(IQueueDefinitionsService queueDefinitionsService, IQueueItemsService queueItemsService, ISettingManager settingManager)
        {
            _queueDefinitionsService = queueDefinitionsService;
            _queueItemsService = queueItemsService;
            _settingManager = settingManager;
        }

        [UiPathApiAuthorize(new[] { "Queues.View" })]
        [ResponseType(typeof(PageResult<QueueDefinitionDto>))]
        public PageResult<QueueDefinitionDto> GetQueueDefinitions(ODataQueryOptions<QueueDefinitionDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            var result = _queueDefinitionsService.FindAll(new UIODataQueryOptions<QueueDefinitionDto, long>(queryOptions));
            PreserveOdataExpandMembers(queryOptions, result.Data);

            return result.ToPageResult();
        }

        [UiPathApiAuthorize(new[] { "Queues.View" })]
        [ExceptionHandling(typeof(ODataException), HttpStatusCode.BadRequest)]
        public async Task<QueueDefinitionDto> Get([FromODataUri] long key)
        {
            var entity = await _queueDefinitionsService.GetInstanceAsync(key);
            // The direct cast throws InvalidCastException if the service returns an object of
            // another type, unlike the as cast used for organization units.
            return (QueueDefinitionDto)entity;
        }

        [HttpGet]
        [UiPathApiAuthorize(new[] { "Queues.View" })]
        [UnitOfWork(TransactionScopeOption.Suppress)]
        [ResponseType(typeof(HttpResponseMessage))]
        public async Task<HttpResponseMessage> Reports([FromODataUri] long key, ODataQueryOptions<QueueItemReportableDto> queryOptions, CancellationToken cancellationToken)
        {
            EnsureValidQuery(queryOptions);
            // AbpSession.UserId is nullable, so the explicit cast throws InvalidOperationException
            // when the session has no user.
            var usersTimezone = _settingManager.GetSettingValueForUser("Abp.Timing.TimeZone", AbpSession.TenantId, (long)AbpSession.UserId);

            // Only these four date columns pass through ToUserTimezone; every other column is
            // written as the writer produces it.
            var csvWriter = new CsvExportWriter<QueueItemReportableDto>()
                .For(x => x.DeferDate, x => x.DeferDate.ToUserTimezone(usersTimezone))
                .For(x => x.DueDate, x => x.DueDate.ToUserTimezone(usersTimezone))
                .For(x => x.StartProcessing, x => x.StartProcessing.ToUserTimezone(usersTimezone))
                .For(x => x.EndProcessing, x => x.EndProcessing.ToUserTimezone(usersTimezone));

            // Loaded only to build the download file name, before the response object exists.
            var queueDefinition = (QueueDefinitionDto)await _queueDefinitionsService.GetInstanceAsync(key);
            // For a queue named Invoices the name is Invoices-items.csv before SanitizeFileName
            // runs.
            var fileName = string.Format("{0}-items.csv", queueDefinition.Name).SanitizeFileName();

            // The lambda ignores the content and transport context arguments and captures the
            // request's cancellation token, so cancelling the request can stop the export partway
            // through. The query options are wrapped only when the stream is pushed, after this
            // method has returned.
            var response = new System.Net.Http.HttpResponseMessage
            {
                Content = new PushStreamContent((stream, c, t) => _queueItemsService.Export(csvWriter, new UIODataQueryOptions<QueueItemReportableDto, long>(queryOptions), stream, cancellationToken))
            };
            // The attachment disposition makes the client treat the body as a file to save under
            // fileName.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = fileName,
            };

            return response;
        }

        [UiPathApiAuthorize(new[] { "Queues.Edit" })]
        [ValidateModel]
        [ResponseType(typeof(QueueDefinitionDto))]
        [UiAudit(Component = AuditComponent.Queue, Action = AuditAction.Update)]
        public async Task<IHttpActionResult> Put([FromODataUri] long key, QueueDefinitionDto queueDefinitionDto)
        {
            await _queueDefinitionsService.UpdateAsync(queueDefinitionDto);
            return Ok();
        }

        [UiPathApiAuthorize(new[] { "Queues.Create" })]
        [ValidateModel]
        [ResponseType(typeof(QueueDefinitionDto))]
        [UiAudit(Component = AuditComponent.Queue, Action = AuditAction.Create)]
        public async Task<IHttpActionResult> Post(QueueDefinitionDto queueDef)
        {
            queueDef = await _queueDefinitionsService.CreateAsync(queueDef);
            return Created(queueDef);
        }

        [UiPathApiAuthorize(new[] { "Queues.Delete" })]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Queue, Action = AuditAction.Delete)]
        public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            await _queueDefinitionsService.DeleteAsync(key);
            return Deleted();
        }
    }
}
