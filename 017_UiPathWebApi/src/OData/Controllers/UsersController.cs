/*
 * Serves OData endpoints for user records, handing storage and business rules to IUserService and
 * using IPermissionChecker for checks that depend on the request. Most actions are guarded by a
 * UiPathApiAuthorize permission. Get and Patch instead let callers reach their own record and
 * check a permission only for other users. Query endpoints first validate OData options through
 * the base EnsureValidQuery and then call the service. Custom actions read untyped values from
 * ODataActionParameters and cast them, and both password-changing paths end the caller's OWIN
 * sign-in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using System.Net.Http;
using Abp.Authorization;
using Abp.Runtime.Validation;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Permissions;
using UiPath.Core;
using UiPath.Core.Enums;
using UiPath.Core.Users.Dto;
using UiPath.Users;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    public class UsersController : BaseODataController
    {
        private readonly IUserService _userService;
        private readonly IPermissionChecker _permissionChecker;

        public UsersController(IUserService userService, IPermissionChecker permissionChecker)
        {
            _permissionChecker = permissionChecker;
            _userService = userService;
        }

        [UiPathApiAuthorize("Users.View")]
        [ResponseType(typeof(PageResult<UserDto>))]
        public async Task<PageResult<UserDto>> GetUsers(ODataQueryOptions<UserDto> queryOptions)
        {
            // An invalid $filter, $expand or similar option throws BadRequestException here,
            // before any service call is made.
            EnsureValidQuery(queryOptions);
            // Wraps the raw options with the long primary key type so the service can apply
            // filtering and paging and return a page of data.
            var queryResult = await _userService.FindAllAsync(new UIODataQueryOptions<UserDto, long>(queryOptions));
            // Has an effect only when $select or $expand was sent; otherwise the returned items
            // are left untouched.
            PreserveOdataExpandMembers(queryOptions, queryResult.Data);
            return queryResult.ToPageResult();
        }

        [HttpGet]
        [UiPathApiAuthorize]
        [ResponseType(typeof(UserDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] long key)
        {
            //user can access it's own user
            if (key != AbpSession.UserId)
            {
                // The permission is checked only for another user's record: with session user 5,
                // key 5 skips it and key 7 needs Users.View. With no user in the session, key !=
                // null is true, so the check always runs.
                await _permissionChecker.AuthorizeAsync("Users.View");
            }
            var userDto = await _userService.GetInstanceAsync(key) as UserDto;
            return Ok(userDto);
        }

        [HttpPost]
        [UiPathApiAuthorize("Users.Create")]
        [DisableValidation]
        [ValidateModel]
        [ResponseType(typeof(UserDto))]
        [UiAudit(Component = AuditComponent.Users, Action = AuditAction.Created)]
        public async Task<IHttpActionResult> Post(UserDto userDto)
        {
            userDto = await _userService.CreateAsync(userDto);
            return Created(userDto);
        }

        [HttpPut]
        [UiPathApiAuthorize("Users.Edit")]
        [DisableValidation]
        [ValidateModel]
        [ResponseType(typeof(UserDto))]
        [UiAudit(Component = AuditComponent.Users, Action = AuditAction.Updated)]
        public async Task<IHttpActionResult> Put([FromODataUri] long key, UserDto userDto)
        {
            // The user to update is identified by userDto.Id from the body. The key parameter is
            // not read, and the sign-out test below also uses the body's Id.
            await _userService.UpdateWithRolesAndOuAsync(userDto);
            // Ends the caller's sign-in only when a new password was supplied and the edited user
            // is the caller. Another user's password change leaves the caller's session alone.
            if (!string.IsNullOrEmpty(userDto.Password) && AbpSession.UserId == userDto.Id)
            {
                Request.GetOwinContext().Authentication.SignOut();
            }
            return Ok();
        }

        [HttpPatch]
        [UiPathApiAuthorize]
        [DisableValidation]
        [ValidateModel]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Users, Action = AuditAction.Updated)]
        public async Task<IHttpActionResult> Patch([FromODataUri] long key, Delta<UserDto> userDto)
        {
            //user can access it's own user
            if (key != AbpSession.UserId)
            {
                // Same self-access rule as Get, but the permission needed for other users is
                // Users.Edit.
                await _permissionChecker.AuthorizeAsync("Users.Edit");
            }
            var userEntity = await _userService.GetInstanceAsync(key) as UserDto;
            // Delta.Patch copies only the properties present in the request body onto the loaded
            // dto. Omitted fields keep their stored values before the whole dto is saved.
            userDto.Patch(userEntity);
            await _userService.UpdateAsync(userEntity);
            return Ok();
        }

        [HttpDelete]
        [UiPathApiAuthorize("Users.Delete")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Users, Action = AuditAction.Deleted)]
        public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            await _userService.DeleteAsync(key);
            return Deleted();
        }

        [HttpGet]
        [UiPathApiAuthorize]
        [ResponseType(typeof(UserPermissionsCollection))]
        public async Task<IHttpActionResult> GetCurrentPermissions()
        {
            // Depends on the session and not only on the attribute, because the response needs a
            // concrete user id.
            if (!AbpSession.UserId.HasValue)
                return Unauthorized();
            var permissions = await _userService.GetCurrentPermissions();
            // Only permission names are returned, paired with the caller's id.
            return Ok(new UserPermissionsCollection()
            {
                Permissions = permissions.Select(x => x.Name).ToList(),
                UserId = AbpSession.UserId.Value
            });
        }

        [HttpPost]
        [UiPathApiAuthorize("Users.Edit")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.UserRole, Action = AuditAction.AddedRemoved)]
        public async Task<IHttpActionResult> ToggleRole([FromODataUri] long key, ODataActionParameters toggleRoleParameters)
        {
            // ODataActionParameters is a dictionary, so a missing "toggle" or "role" key throws
            // KeyNotFoundException, and a value of another type throws InvalidCastException.
            var isToggle = (bool)toggleRoleParameters["toggle"];
            var role = (string)toggleRoleParameters["role"];
            await _userService.ToggleRole(key, isToggle, role);
            return Ok();
        }

        [HttpPost]
        [UiPathApiAuthorize("Users.Edit")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.UserOu, Action = AuditAction.AddedRemoved)]
        public async Task<IHttpActionResult> ToggleOrganizationUnit([FromODataUri] long key, ODataActionParameters toggleOuParameters)
        {
            // Both values are cast without checks, as in ToggleRole, so each key must be present
            // with the exact type.
            var isToggle = (bool)toggleOuParameters["toggle"];
            var organizationUnitId = (long)toggleOuParameters["organizationUnitId"];
            await _userService.ToggleOrganizationUnit(key, isToggle, organizationUnitId);
            return Ok();
        }

        [HttpPost]
        [UiPathApiAuthorize("Users.Create")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Users, Action = AuditAction.Imported)]
        public async Task<IHttpActionResult> ImportUsers(ODataActionParameters importUsersParameters)
        {
            // With a null parameter set, group and rolesList become null. With a non-null set, a
            // missing "group" or "rolesList" key throws from the indexer.
            var group = (string)importUsersParameters?["group"];
            string domain = null;
            // Unlike group, domain is optional: it stays null when absent and also when its value
            // is not a string.
            if (importUsersParameters != null && importUsersParameters.ContainsKey("domain"))
                domain = importUsersParameters["domain"] as string;
            IEnumerable<string> rolesList = (IEnumerable<string>)importUsersParameters?["rolesList"];
            var organizationUnitIds = Enumerable.Empty<long>();
            // Organization unit ids are read only when the feature is enabled; otherwise an empty
            // sequence is passed. Enabled with a null parameter set yields null.
            if (ConfigurationReader.IsOrganizationUnitEnabled)
                organizationUnitIds = (IEnumerable<long>)importUsersParameters?["organizationUnitIds"];

            await _userService.ImportUsersFromAdGroupAsync(group, rolesList, organizationUnitIds, domain);
            return Ok();
        }

        [HttpGet]
        [DisableOrganizationUnitValidation]
        [ResponseType(typeof(UserDto))]
        public async Task<IHttpActionResult> GetCurrentUser(ODataQueryOptions<UserDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);
            // No authorize attribute guards this action, so an anonymous caller gets an empty
            // UserDto rather than an error.
            if (AbpSession.UserId.HasValue)
            {
                var userDto = await _userService.GetCurrentUser();
                queryOptions.ApplyTo(userDto, new ODataQuerySettings());
                return Ok(userDto);
            }
            else
            {
                return Ok(new UserDto());
            }
        }

        [HttpPost]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Users, Action = AuditAction.PasswordChanged)]
        public async Task<IHttpActionResult> ChangePassword([FromODataUri] long key, ChangePasswordDto changePasswordParameters)
        {
            await _userService.ChangePasswordAsync(key, changePasswordParameters);
            // Signs out whoever made the request, whichever key was changed.
            Request.GetOwinContext().Authentication.SignOut();
            return Ok();
        }


        [HttpPost]
        [UiPathApiAuthorize("Users.Edit")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Users, Action = AuditAction.StatusChanged)]
        public async Task<IHttpActionResult> SetActive([FromODataUri] long key, ODataActionParameters setUserActiveParameters)
        {
            // A missing or non-boolean "active" value throws before the service is called.
            var active = (bool)setUserActiveParameters["active"];
            await _userService.SetActiveAsync(key, active);
            return Ok();
        }
    }
}
