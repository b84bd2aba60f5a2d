/*
 * Serves the endpoints a robot calls: heartbeats and job states, the processes and mappings
 * assigned to it, connection data for a Windows-authenticated machine, and license acquire and
 * release. The heartbeat and license actions run in a non-transactional ABP unit of work. The two
 * lookup actions first resolve the robot's login context, by robot key or by license key. They
 * copy its tenant, and for processes its organization unit, into the log context and the current
 * unit of work before querying. Each action delegates its work to one of the four injected
 * services and maps the outcome to an HTTP status.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Abp.Domain.Uow;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Robots;
using UiPath.Application.Dto.RobotService;
using UiPath.Application.Interfaces;
using UiPath.Core.Exceptions;
using UiPath.Core.Extensions;
using UiPath.Core.Logging;
using UiPath.Core.Model;
using UiPath.Core.Model.Commands;
using UiPath.Core.Resources;
using UiPath.Web.Dto;
using UiPath.WebApi.Results;
using Resources = UiPath.WebApi.Properties.Resources;

namespace UiPath.WebApi.Api.Controllers
{
    public class RobotsServiceController : UiApiController
    {
        private readonly IReleasesService _releasesService;
        private readonly IRobotsService _robotsService;
        private readonly IHeartbeatService _heartbeatService;
        private readonly ILicenseService _licenseService;

        /// <summary>
        /// Name of the request header that SubmitHeartbeat reads; when the header is absent the
        /// version stays an empty string.
        /// </summary>
        private readonly string _versionHeader = "api-supported-versions";

        public RobotsServiceController(IReleasesService releasesService,  IRobotsService robotsService, IHeartbeatService heartbeatService, ILicenseService licenseService)
        {
            // Assigns the same localization source as the base constructor; L() in
            // GetAssociatedProcesses resolves its error text through it.
            LocalizationSourceName = @"UiPath";

            _releasesService = releasesService;
            _robotsService = robotsService;
            _heartbeatService = heartbeatService;
            _licenseService = licenseService;
        }

        /// <summary>
        /// UnitOfWork(false) makes ABP run this action in a non-transactional unit of work.
        /// </summary>
        [HttpPost]
        [UnitOfWork(false)]
        [ResponseType(typeof(IEnumerable<RobotCommand>))]
        public async Task<IHttpActionResult> SubmitHeartbeat([FromBody] IEnumerable<HeartbeatDto> hbts)
        {
            var currentVersion = string.Empty;

            if (Request.Headers.Contains(_versionHeader))
            {
                var header = Request.Headers.GetValues(_versionHeader);
                currentVersion = header.FirstOrDefault();
            }

            // States are written first and commands are read afterwards, both from the same
            // heartbeat batch.
            await _heartbeatService.UpdateStatesAsync(hbts);

            var commands = await _heartbeatService.GetCommandsAsync(hbts);

            // A null command list yields 200 with an empty body rather than a serialized null.
            if (commands == null)
                return Ok();

            return Ok(commands);
        }

        [HttpPost]
        [UnitOfWork(false)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> SubmitJobState([FromBody] IEnumerable<HeartbeatDto> heartbeats)
        {
            await _heartbeatService.UpdateStatesAsync(heartbeats);

            return Ok();
        }

        [HttpGet]
        [ResponseType(typeof(IEnumerable<PublishedProcess>))]
        public async Task<IHttpActionResult> GetAssociatedProcesses(string robotKey)
        {
            // With no context, or one without a tenant, the log context keeps whatever values it
            // already had.
            var loginContext = await _robotsService.GetRobotLoginContextAsync(robotKey);

            if (loginContext != null)
            {
                if (loginContext.TenantId.HasValue)
                {
                    LogContext.SetTenantId(loginContext.TenantId);
                    LogContext.SetOrganizationUnitId(loginContext.OrganizationUnitId);
                }
            }

            if (string.IsNullOrWhiteSpace(robotKey))
                return BadRequest(L(Resources.InvalidData));

            // The null-conditional turns the using into a no-op when there is no current unit of
            // work. Otherwise the organization unit filter stays in force until the result is
            // produced and the scope is disposed.
            using (CurrentUnitOfWork?.SetOrganizationUnitId(loginContext?.OrganizationUnitId))
            {
                return Ok(_releasesService.GetAssociatedProcesses(robotKey));
            }
        }

        [HttpGet]
        [ResponseType(typeof(IEnumerable<RobotDetailsDto>))]
        public async Task<IHttpActionResult> GetRobotMappings([FromODataUri] string licenseKey, [FromODataUri] string machineName)
        {
            var contexts = await _robotsService.GetRobotLoginContextByLicenseKeyAsync(licenseKey);
            // Only the first context's tenant is used. A null or empty list leaves tenantId null.
            var tenantId = contexts?.FirstOrDefault()?.TenantId;
            if (tenantId.HasValue)
            {
                LogContext.SetTenantId(tenantId);
            }

            // The unit of work receives the tenant even when it is null, whereas the log context
            // is only set when a value exists.
            CurrentUnitOfWork.SetTenantId(tenantId);

            var result = await _robotsService.GetMappingsForAsync(licenseKey, machineName);

            return Ok(result);
        }

        [HttpGet]
        [ResponseType(typeof(ConnectionData))]
        public IHttpActionResult GetConnectionData(int tenantId)
        {
            // Proper way to access current windows identity on .Net Framework
            // https://docs.microsoft.com/en-us/dotnet/framework/wcf/accessing-the-current-windows-identity-of-the-callers
            var winIdentity = HttpContext.Current.User.Identity as WindowsIdentity;
            // The cast yields null when the caller's identity is not a WindowsIdentity. A null
            // device name from the service becomes 401; otherwise the connection data for the
            // requested tenant and that machine is returned.
            var deviceName = _robotsService.GetRobotMachineName(winIdentity);
            if (deviceName == null)
            {
                return StatusCode(HttpStatusCode.Unauthorized);
            }

            var connection = _robotsService.GetConnectionData(tenantId, deviceName);
            return Ok(connection);
        }

        [HttpPost]
        [UnitOfWork(false)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> AcquireLicense([FromBody] RobotIdentifier identifier)
        {
            var licenseAcquired = await _licenseService.AcquireAsync(identifier.RobotKey);

            // A failed acquisition answers 409 with a typed error body carrying the no-license
            // code; success answers 204 with no body.
            if (!licenseAcquired)
                return Content(HttpStatusCode.Conflict, new ErrorResult(ErrorMessages.NoAvailableLicense, ErrorCode.NoAvailableLicense));

            return StatusCode(HttpStatusCode.NoContent);
        }
        
        [HttpPost]
        [UnitOfWork(false)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> ReleaseLicense([FromBody] RobotIdentifier identifier)
        {
            // The release outcome is not inspected; the action answers 204 unless the service
            // throws.
            await _licenseService.ReleaseAsync(identifier.RobotKey);

            return StatusCode(HttpStatusCode.NoContent);
        }        
    }
}
