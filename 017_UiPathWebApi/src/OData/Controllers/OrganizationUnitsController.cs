/*
 * Exposes organization units over OData: listing and reading units, creating, updating and
 * deleting them, and managing which users belong to a unit. Each action carries a permission
 * attribute and hands its work to one of two injected services: the units service handles the
 * units themselves and the user service handles membership. Query actions first run
 * EnsureValidQuery on the incoming options. They then wrap the options in UIODataQueryOptions for
 * the service, call PreserveOdataExpandMembers on the returned page data, and convert the result
 * with ToPageResult. Each write action is tagged by UiAudit with the tenant audit component.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto.OrganizationUnits;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Users.Dto;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;
using UiPath.Users;

namespace UiPath.WebApi.OData.Controllers
{
    public class OrganizationUnitsController : BaseODataController
    {
        /// <summary>
        /// Handles reads and writes of the units themselves; membership changes and user lookups go
        /// through _userService instead.
        /// </summary>
        private readonly IOrganizationUnitsService _organizationUnitsService;
        private readonly IUserService _userService;

        public OrganizationUnitsController(IOrganizationUnitsService organizationUnitsService, IUserService userService)
        {
            _organizationUnitsService = organizationUnitsService;
            _userService = userService;
        }

        [UiPathApiAuthorize(new[] { "Units.View" })]
        [ResponseType(typeof(PageResult<OrganizationUnitDto>))]
        public PageResult<OrganizationUnitDto> GetOrganizationUnits(ODataQueryOptions<OrganizationUnitDto> queryOptions)
        {
            // Runs before the service call, so a query it rejects never reaches the service.
            EnsureValidQuery(queryOptions);

            var result = _organizationUnitsService.FindAll(new UIODataQueryOptions<OrganizationUnitDto, long>(queryOptions));
            // Applied to the page data after the service returns and before conversion, using the
            // same options the request carried.
            PreserveOdataExpandMembers(queryOptions, result.Data);

            return result.ToPageResult();
        }

        [UiPathApiAuthorize(new[] { "Units.View" })]
        [ResponseType(typeof(OrganizationUnitDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] long key)
        {
            // The as cast yields null rather than throwing when the service returns some other
            // type, and Ok is then called with null.
            var entity = await _organizationUnitsService.GetInstanceAsync(key) as OrganizationUnitDto;
            return Ok(entity);
        }

        [HttpPost]
        [UiPathApiAuthorize(new[] { "Units.Create" })]
        [ValidateModel]
        [ResponseType(typeof(OrganizationUnitDto))]
        [UiAudit(Component = AuditComponent.Tenant, Action = AuditAction.Create)]
        public async Task<IHttpActionResult> Post(OrganizationUnitDto organizationUnit)
        {
            organizationUnit = await _organizationUnitsService.CreateAsync(organizationUnit);
            // Created receives the DTO returned by CreateAsync, not the one posted, so any values
            // the service fills in appear in the response.
            return Created(organizationUnit);
        }

        [HttpPut]
        [UiPathApiAuthorize(new[] { "Units.Edit" })]
        [ValidateModel]
        [ResponseType(typeof(OrganizationUnitDto))]
        [UiAudit(Component = AuditComponent.Tenant, Action = AuditAction.Update)]
        public async Task<IHttpActionResult> Put([FromODataUri] int key, OrganizationUnitDto organizationUnit)
        {
            await _organizationUnitsService.UpdateAsync(organizationUnit);
            return Ok();
        }

        [HttpDelete]
        [UiPathApiAuthorize(new[] { "Units.Delete" })]
        [ValidateModel]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Tenant, Action = AuditAction.Delete)]
        public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            await _organizationUnitsService.DeleteAsync(key);
            return Deleted();
        }

        [HttpPost]
        [UiPathApiAuthorize(new[] { "Users.Edit" })]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Tenant, Action = AuditAction.RemoveUsersFromRole)]
        public async Task<IHttpActionResult> SetUsers([FromODataUri] int key, ODataActionParameters setUsersParameters)
        {
            // With no parameters or a missing name, a list is null.
            var addedUserIds = (IEnumerable<long>)(setUsersParameters != null && setUsersParameters.ContainsKey("addedUserIds") ? setUsersParameters["addedUserIds"] : null);
            // Like the line above, this cast passes a null through but throws InvalidCastException
            // if a value is present and is not an IEnumerable<long>.
            var removedUserIds = (IEnumerable<long>)(setUsersParameters != null && setUsersParameters.ContainsKey("removedUserIds") ? setUsersParameters["removedUserIds"] : null);
            // Both lists, either possibly null, go to the user service in a single call together
            // with the unit key.
            await _userService.SetUsersToOrganizationUnit(key, addedUserIds, removedUserIds);

            // Success is reported as 204 No Content with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        [HttpGet]
        [UiPathApiAuthorize(new[] { "Units.View", "Users.View" }, RequireAllPermissions = true)]
        [ResponseType(typeof(PageResult<UserDto>))]
        public PageResult<UserDto> GetUsersForUnit([FromODataUri] long key, ODataQueryOptions<UserDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            var result = _userService.GetUsersForOrganizationUnit(key, new UIODataQueryOptions<UserDto, long>(queryOptions));
            PreserveOdataExpandMembers(queryOptions, result.Data);

            return result.ToPageResult();
        }

        [HttpGet]
        [UiPathApiAuthorize(new[] { "Units.View", "Users.View" }, RequireAllPermissions = true)]
        [ResponseType(typeof(List<long>))]
        public IHttpActionResult GetUserIdsForUnit([FromODataUri] long key)
        {
            // Returns the bare id list, with no OData query options or paging applied in this
            // action.
            var result = _userService.GetUserIdsByOrganizationUnitId(key);

            return Ok(result);
        }
    }
}
