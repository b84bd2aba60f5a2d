/*
 * Exposes alert operations over OData: listing alerts with query options, reading the current
 * user's unread count, marking alerts read and raising a process alert. Each action hands its work
 * to the injected IAlertsService. The count-returning actions build a UserIdentifier from the
 * session's tenant and user id. MarkAsRead awaits the update before re-reading the count, so its
 * response is the count after marking.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Abp;
using UiPath.Application.Dto.Alerts;
using UiPath.Application.Interfaces;
using UiPath.Core.Model;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Results;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    public class AlertsController : BaseODataController
    {
        private readonly IAlertsService _alertsService;

        public AlertsController(IAlertsService alertsService)
        {
            _alertsService = alertsService;
        }

        /// <summary>
        /// Gets all Alerts as a list of results.
        /// </summary>
        /// <remarks>
        /// GET
        /// /v2/odata/Alerts
        /// </remarks>
        [UiPathApiAuthorize("Alerts.View")]
        [ResponseType(typeof(PageResult<AlertDto>))]
        public PageResult<AlertDto> GetAlerts(ODataQueryOptions<AlertDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            // Wrapping the raw OData options lets the service work through IQueryOptions with Guid
            // keys rather than the OData types directly.
            var result = _alertsService.FindAll(new UIODataQueryOptions<AlertDto, Guid>(queryOptions));

            // Takes the loaded data together with the original options, so it has to run after
            // FindAll and before the page result is built.
            PreserveOdataExpandMembers<AlertDto, Guid>(queryOptions, result.Data);

            return result.ToPageResult();
        }        

        /// <summary>
        /// Gets the number of unread alerts for the logged in user
        /// </summary>
        [HttpGet]
        [UiPathApiAuthorize("Alerts.View")]
        [ResponseType(typeof(long))]
        public async Task<IHttpActionResult> GetUnreadCount()
        {
            // UserId.Value throws when the session has no user id; the tenant id may be null and
            // is passed on as is.
            var result = await _alertsService.GetUnreadCountAsync(
                new UserIdentifier(AbpSession.TenantId, AbpSession.UserId.Value));

            return Ok(result);
        }

        [HttpPost]
        [UiPathApiAuthorize("Alerts.View")]
        [ResponseType(typeof(long))]
        public async Task<IHttpActionResult> MarkAsRead(ODataActionParameters markAsReadParameters)
        {
            // A null parameters object, or an ids entry of another type, gives null ids, which
            // reach the service unchanged.
            var ids = markAsReadParameters?["ids"] as System.Collections.Generic.IEnumerable<System.Guid>;
            await _alertsService.MarkAsReadAsync(ids);

            var result = await _alertsService.GetUnreadCountAsync(
                new UserIdentifier(AbpSession.TenantId, AbpSession.UserId.Value));
            
            return Ok(result);
        }

        [HttpPost]
        [UiPathApiAuthorize("Alerts.Create")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> RaiseProcessAlert(ODataActionParameters parameters)
        {
            // Here parameters is indexed without a null check, and an entry that is not a
            // ProcessAlertDto becomes null through the as cast.
            var processAlert = parameters["processAlert"] as ProcessAlertDto;

            await _alertsService.CreateProcessAlertAsync(processAlert);

            return Ok();
        }
    }
}
