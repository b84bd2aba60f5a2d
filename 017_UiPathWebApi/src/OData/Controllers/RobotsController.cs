/*
 * Serves robots over OData: listing, single read, create, update, delete, and a lookup from
 * machine name to license key, each handing off to IRobotsService. Both read paths ask
 * IPermissionChecker whether the caller holds Robots.Edit and pass a flag based on the answer to
 * the service. So two callers with Robots.View can get different data. Create, update and delete
 * carry UiAudit attributes and need their own Create, Edit or Delete permission.
 */
using System.Collections.Generic;
using System.Runtime.Remoting.Contexts;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Abp.Authorization;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    
    [RequireOrganizationUnit]
    public class RobotsController : BaseODataController
    {
        private readonly IRobotsService _robotsService;
        private readonly IPermissionChecker _permissionChecker;

        public RobotsController(IRobotsService robotsService, IPermissionChecker permissionChecker)
        {
            _robotsService = robotsService;
            _permissionChecker = permissionChecker;
        }

        [UiPathApiAuthorize("Robots.View")]
        [ResponseType(typeof(PageResult<RobotDto>))]
        public PageResult<RobotDto> GetRobots(ODataQueryOptions<RobotDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);
            // The listing passes true to FindAll exactly when the caller holds Robots.Edit.
            var hasEditRobotsPermission = _permissionChecker.IsGranted("Robots.Edit");
            var robotsCollection = _robotsService.FindAll(new UIODataQueryOptions<RobotDto, long>(queryOptions), hasEditRobotsPermission);
            PreserveOdataExpandMembers(queryOptions, robotsCollection.Data);
            return robotsCollection.ToPageResult();
        }

        [HttpGet]
        [UiPathApiAuthorize("Robots.View")]
        [ResponseType(typeof(RobotDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] long key)
        {
            // Here the flag is inverted: maskKey is true exactly when Robots.Edit is not granted.
            // For example, a caller with only Robots.View gets maskKey true.
            var maskKey = !_permissionChecker.IsGranted("Robots.Edit");
            var robot = await _robotsService.GetInstanceAsync(key, maskKey);
            return Ok(robot);
        }

        [UiPathApiAuthorize("Robots.Create")]
        [ResponseType(typeof(RobotDto))]
        [UiAudit(Component = AuditComponent.Robots, Action = AuditAction.Add)]
        [HttpPost]
        [ValidateModel]
        public async Task<IHttpActionResult> Post(RobotDto robotDto)
        {
            // robotDto is replaced by what CreateAsync returns, and that object becomes the body
            // of the 201 response.
            robotDto = await _robotsService.CreateAsync(robotDto);

            return Created(robotDto);
        }

        [UiPathApiAuthorize("Robots.Edit")]
        [ResponseType(typeof(RobotDto))]
        [UiAudit(Component = AuditComponent.Robots, Action = AuditAction.Update)]
        [HttpPut]
        public async Task<IHttpActionResult> Put([FromODataUri] long key, RobotDto robotDto)
        {
            // The update answers 200 with no body once UpdateAsync completes.
            await _robotsService.UpdateAsync(robotDto);
            return Ok();
        }

        [UiPathApiAuthorize("Robots.Delete")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Robots, Action = AuditAction.Delete)]
        [HttpDelete]
        public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            // The response is built with the base controller's Deleted helper once DeleteAsync
            // completes.
            await _robotsService.DeleteAsync(key);

            return Deleted();
        }

        [HttpGet]
        [UiPathApiAuthorize("Robots.Create")]
        [ResponseType(typeof(Dictionary<string, string>))]
        public IHttpActionResult GetMachineNameToLicenseKeyMappings()
        {
            // This route needs Robots.Create rather than Robots.View. The service result is
            // returned as it is, with its response type declared as a string-to-string dictionary.
            var list = _robotsService.GetMachineNameToLicenseKeyMappings();
            return Ok(list);
        }
    }
}
