/*
 * Exposes role management over OData: paged role listing, creating, updating and deleting roles,
 * and managing which users hold a role. Each action is gated by a named permission through its
 * attribute, and the mutating actions are also tagged for auditing. The work itself is delegated
 * to the role or user service given to the constructor. Query actions pass the incoming OData
 * options to EnsureValidQuery first, then hand search, sort and paging values to a service. The
 * returned rows go through PreserveOdataExpandMembers before being wrapped as a page result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto.Roles;
using UiPath.Application.Roles;
using UiPath.Core.Enums;
using UiPath.Core.Model;
using UiPath.Core.Users.Dto;
using UiPath.Users;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    /// <summary>
    /// System roles related operations
    /// </summary>
    public class RolesController : BaseODataController
    {
        /// <summary>
        /// Roles related operations
        /// </summary>
        private readonly IRoleService _roleService;

        /// <summary>
        /// Users related operations
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="roleService">Roles related operations</param>
        /// <param name="userService">User related operations</param>
        public RolesController(IRoleService roleService, IUserService userService)
        {
            _roleService = roleService;
            _userService = userService;
        }

        /// <summary>
        /// Get all roles
        /// </summary>
        /// <param name="queryOptions">OData query</param>
        [UiPathApiAuthorize("Roles.View")]
        [ResponseType(typeof(PageResult<RoleDto>))]
        public PageResult<RoleDto> GetRoles(ODataQueryOptions<RoleDto> queryOptions)
        {
            // The options go through EnsureValidQuery before anything reads them, so extraction
            // and the service call below only run once that check has returned.
            EnsureValidQuery(queryOptions);

            // Extract reduces the OData options to the only inputs FindAll takes: a contains
            // search string, one sort expression with its direction, and skip and take paging
            // values.
            var containsQueryOptions = queryOptions.Extract<RoleDto>();
            var queryResult = _roleService.FindAll(
                containsQueryOptions.ContainsSearchString,
                containsQueryOptions.SortExpression,
                containsQueryOptions.SortAscending,
                containsQueryOptions.Skip,
                containsQueryOptions.Take);

            // The original query options and the page of rows the service returned are passed here
            // before wrapping, with int given as the role key type.
            PreserveOdataExpandMembers<RoleDto, int>(queryOptions, queryResult.Data);
            return queryResult.ToPageResult();
        }

        /// <summary>
        /// Creates a new role
        /// </summary>
        /// <param name="roleDto">Role properties</param>
        [HttpPost, UiPathApiAuthorize("Roles.Create"), ValidateModel]
        [ResponseType(typeof(RoleDto))]
        [UiAudit(Component = AuditComponent.Roles, Action = AuditAction.Added, PersistWithoutChanges = true)]
        public async Task<IHttpActionResult> Post(RoleDto roleDto)
        {
            // The posted DTO is replaced by the one the service returns, so the Created response
            // carries what the service produced rather than the raw input.
            roleDto = await _roleService.CreateAsync(roleDto);
            return Created(roleDto);
        }

        /// <summary>
        /// Updates an existing role
        /// </summary>
        /// <param name="key">Role id</param>
        /// <param name="roleDto">Role properties</param>
        [HttpPut, UiPathApiAuthorize("Roles.Edit"), ValidateModel]
        [ResponseType(typeof(RoleDto))]
        [UiAudit(Component = AuditComponent.Roles, Action = AuditAction.Updated)]
        public async Task<IHttpActionResult> Put([FromODataUri] int key, RoleDto roleDto)
        {
            await _roleService.UpdateAsync(roleDto);
            // Unlike Post, the reply carries no entity body.
            return Ok();
        }

        /// <summary>
        /// Deletes a specified role
        /// </summary>
        /// <param name="key">Role id</param>
        [HttpDelete, UiPathApiAuthorize("Roles.Delete")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Roles, Action = AuditAction.Deleted)]
        public async Task<IHttpActionResult> Delete([FromODataUri] int key)
        {
            // Any exception from DeleteAsync propagates before a response is built, so Deleted is
            // only reached after the service call completes.
            await _roleService.DeleteAsync(key);
            return Deleted();
        }

        /// <summary>
        /// Assign users to role and remove users from roles
        /// </summary>
        /// <param name="key">Role id</param>
        /// <param name="setUsersParameters">Parameters which has addedUserIds and removedUserIds array.</param>
        [HttpPost, UiPathApiAuthorize("Users.Edit")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Roles, Action = AuditAction.UsersUpdated)]
        public async Task<IHttpActionResult> SetUsers([FromODataUri] int key, ODataActionParameters setUsersParameters)
        {
            // Each list is read only when the parameters object exists and holds that name,
            // otherwise null is passed. For example, a body with only addedUserIds yields null for
            // removedUserIds. A stored value that is not an IEnumerable<long> makes the explicit
            // cast throw InvalidCastException.
            var addedUserIds = (IEnumerable<long>)(setUsersParameters != null && setUsersParameters.ContainsKey("addedUserIds") ? setUsersParameters["addedUserIds"] : null);
            var removedUserIds = (IEnumerable<long>)(setUsersParameters != null && setUsersParameters.ContainsKey("removedUserIds") ? setUsersParameters["removedUserIds"] : null);

            //Update role for each user
            await _userService.SetUsersToRole(key, addedUserIds, removedUserIds);

            // Returns 204 with no body once the service has applied both lists.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Get all users for role
        /// </summary>
        /// <param name="key">Role id</param>
        /// <param name="queryOptions">OData query</param>
        [HttpGet, UiPathApiAuthorize("Roles.View", "Users.View", RequireAllPermissions = true)]
        [ResponseType(typeof(PageResult<UserDto>))]
        public PageResult<UserDto> GetUsersForRole([FromODataUri] int key, ODataQueryOptions<UserDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            // Unlike GetRoles, the full options are wrapped in UIODataQueryOptions with long as
            // the user key type and handed to the service together with the role id.
            var queryResult = _userService.GetUsersForRole(key, new UIODataQueryOptions<UserDto, long>(queryOptions));

            // The generic arguments are inferred here from the UserDto options and the service's
            // result data.
            PreserveOdataExpandMembers(queryOptions, queryResult.Data);
            return queryResult.ToPageResult();
        }

        /// <summary>
        /// Gets a list with user ids assigned to a given role
        /// </summary>
        /// <param name="key">Role id</param>
        [HttpGet, UiPathApiAuthorize("Roles.View", "Users.View")]
        [ResponseType(typeof(List<long>))]
        public IHttpActionResult GetUserIdsForRole([FromODataUri] int key)
        {
            // Returns only the ids, with no OData options or paging. Its permission attribute also
            // omits RequireAllPermissions, which GetUsersForRole sets to true.
            var userIds = _userService.GetUserIdsByRoleId(key);
            return Ok(userIds);
        }
    }
}
