/*
 * Health endpoint that awaits the status service and answers 200 with no body once it completes;
 * organization-unit validation is disabled for it. An exception from the service propagates
 * instead of producing 200.
 */
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using UiPath.Application.Interfaces;
using UiPath.WebApi.Attributes;

namespace UiPath.WebApi.Api.Controllers
{
    [DisableOrganizationUnitValidation]
    public class StatusController : UiApiController
    {
        private readonly IStatusService _statusService;

        public StatusController(IStatusService statusService)
        {
            _statusService = statusService;
        }

        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> Get()
        {
            await _statusService.GetStatus();

            return Ok();
        }
    }
}
