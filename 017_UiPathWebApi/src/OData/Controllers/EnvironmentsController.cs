/*
 * Manages environments over OData, together with the robots that belong to each one, and forwards
 * every action to the injected environments service. Query actions check the OData options, wrap
 * them in UIODataQueryOptions and return a page. The membership reads demand both environment and
 * robot view rights. Create, edit and delete carry audit attributes. The three membership actions
 * read their robot ids from OData action parameters: one id as a string for add and remove, or two
 * id lists for a bulk change.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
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
using UiPath.Core.Enums;

namespace UiPath.WebApi.OData.Controllers
{
    [RequireOrganizationUnit]
    public class EnvironmentsController : BaseODataController
    {
        private readonly IEnvironmentsService _environmentsService;

        public EnvironmentsController(IEnvironmentsService environmentsService)
        {
            _environmentsService = environmentsService;
        }

        [UiPathApiAuthorize("Environments.View")]
        [ResponseType(typeof(PageResult<EnvironmentDto>))]
        public PageResult<EnvironmentDto> GetEnvironments(ODataQueryOptions<EnvironmentDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            var queryResult = _environmentsService.FindAll(new UIODataQueryOptions<EnvironmentDto, long>(queryOptions));
            PreserveOdataExpandMembers(queryOptions, queryResult.Data);

            return queryResult.ToPageResult();
        }

        [UiPathApiAuthorize("Environments.View")]
        [HttpGet]
        [ResponseType(typeof(EnvironmentDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] long key)
        {
            // If the result is not an EnvironmentDto, the cast gives null and Ok(null) is returned.
            var result = await _environmentsService.GetInstanceAsync(key) as EnvironmentDto;

            return Ok(result);
        }

        /// <summary>
        /// RequireAllPermissions makes the caller hold both Environments.View and Robots.View, not
        /// just one of them.
        /// </summary>
        [HttpGet]
        [UiPathApiAuthorize("Environments.View", "Robots.View", RequireAllPermissions = true)]
        [ResponseType(typeof(PageResult<RobotDto>))]
        public PageResult<RobotDto> GetRobotsForEnvironment([FromODataUri] long key, ODataQueryOptions<RobotDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            var robots = _environmentsService.GetRobotsForEnvironment(key, new UIODataQueryOptions<RobotDto, long>(queryOptions));
            PreserveOdataExpandMembers(queryOptions, robots.Data);

            return robots.ToPageResult();
        }

        [HttpGet]
        [UiPathApiAuthorize("Environments.View", "Robots.View", RequireAllPermissions = true)]
        [ResponseType(typeof(List<long>))]
        public async Task<IHttpActionResult> GetRobotIdsForEnvironment([FromODataUri] long key)
        {
            // No OData query options are accepted here, so this action applies no client filter or
            // paging.
            var robotIds = await _environmentsService.GetRobotIdsForEnvironment(key);

            return Ok(robotIds);
        }

        [HttpPost]
        [UiPathApiAuthorize("Environments.Create")]
        [ValidateModel]
        [ResponseType(typeof(EnvironmentDto))]
        [UiAudit(Component = AuditComponent.Environments, Action = AuditAction.Insert)]
        public async Task<IHttpActionResult> Post(EnvironmentDto environment)
        {
            var result = await _environmentsService.CreateAsync(environment);

            return Created(result);
        }

        [HttpPut]
        [UiPathApiAuthorize("Environments.Edit")]
        [ValidateModel]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Environments, Action = AuditAction.Update)]
        public async Task<IHttpActionResult> Put([FromODataUri] long key, EnvironmentDto environment)
        {
            // As in the other updates, only the DTO reaches the service and the URI key is not
            // passed on.
            await _environmentsService.UpdateAsync(environment);

            return Ok();
        }

        [HttpDelete]
        [UiPathApiAuthorize("Environments.Delete")]
        [ValidateModel]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Environments, Action = AuditAction.Delete)]
        public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            await _environmentsService.DeleteAsync(key);

            return Deleted();
        }

        [HttpPost]
        [UiPathApiAuthorize("Environments.Edit")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Environments, Action = AuditAction.Edit)]
        public async Task<IHttpActionResult> AddRobot([FromODataUri] long key, ODataActionParameters addRobotParameters)
        {
            // robotId arrives as a string and is parsed to long, so "42" becomes 42. If the
            // parameters are null, ?. yields null and long.Parse throws ArgumentNullException. A
            // missing key makes the dictionary indexer throw KeyNotFoundException, and a
            // non-numeric value throws FormatException.
            var robotId = long.Parse((string)addRobotParameters?["robotId"]);

            await _environmentsService.AddRobotToEnvironment(key, robotId);

            // On success the action answers 204 No Content with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        [HttpPost]
        [UiPathApiAuthorize("Environments.Edit")]
        [ValidateModel]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Environments, Action = AuditAction.Edit)]
        public async Task<IHttpActionResult> RemoveRobot([FromODataUri] long key, ODataActionParameters removeRobotParameters)
        {
            // robotId is parsed exactly as in AddRobot, with the same exceptions for null, missing
            // or non-numeric values.
            var robotId = long.Parse((string)removeRobotParameters?["robotId"]);

            await _environmentsService.RemoveRobotFromEnvironment(key, robotId);

            return Deleted();
        }

        [HttpPost]
        [UiPathApiAuthorize("Environments.Edit")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Environments, Action = AuditAction.Edit)]
        public async Task<IHttpActionResult> SetRobots([FromODataUri] long key, ODataActionParameters setRobotsParameters)
        {
            // Each list is optional: when the parameters are null or the key is absent, the
            // service gets null for that list, so a request may only add, only remove, or do both.
            // A value that is present must already be an IEnumerable<long>, or the cast throws
            // InvalidCastException.
            IEnumerable<long> addedRobotIds = (IEnumerable<long>)(setRobotsParameters != null && setRobotsParameters.ContainsKey("addedRobotIds") ? setRobotsParameters["addedRobotIds"] : null);
            IEnumerable<long> removedRobotIds = (IEnumerable<long>)(setRobotsParameters != null && setRobotsParameters.ContainsKey("removedRobotIds") ? setRobotsParameters["removedRobotIds"] : null);

            // Both lists go to the service in one call; for example, environment 12 could get
            // added [3, 7] and removed [5].
            await _environmentsService.SetRobotsToEnvironment(key, addedRobotIds, removedRobotIds);

            return StatusCode(HttpStatusCode.NoContent);
        }
    }
}
