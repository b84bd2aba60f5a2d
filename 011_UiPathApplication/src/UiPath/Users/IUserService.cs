/*
 * Declares the user operations a service must provide: role and organization-unit membership, user
 * CRUD and queries, current-user data, external and Active Directory logins, and password and
 * email flows. Users are keyed by long ids, roles by int ids or names, and organization units by
 * long ids. The query methods share IQueryOptions<UserDto, long> and QueryResult<UserDto>.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Security.Claims;
using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Permissions;
using UiPath.Application.Interfaces;
using UiPath.Application.MultiTenancy.Dto;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;
using UiPath.Core.Model.Users;
using UiPath.Core.Users.Dto;
using UiPath.Users.Dto;

namespace UiPath.Users
{
    /// <summary>
    /// Inherits the audited-service contract with long as its type argument, the same type used for
    /// user ids here.
    /// </summary>
    public interface IUserService : IAuditedService<long>
    {
        Task ProhibitPermission(ProhibitPermissionInput input);
        /// <summary>
        /// This method names a role by string, while SetUsersToRole and the role queries use an int
        /// role id.
        /// </summary>
        Task ToggleRole(long userId, bool addToRole, string roleName);
        Task ToggleOrganizationUnit(long userId, bool addToOrganizationUnit, long organizationId);
        Task<UserDto> CreateAsync(UserDto input);
        Task UpdateWithRolesAndOuAsync(UserDto input);
        Task<UiUser> UpdateAsync(UserDto input);
        Task SetActiveAsync(long id, bool isActive);
        Task DeleteAsync(long id);
        /// <summary>
        /// The only asynchronous query; the synchronous queries below use the same options and
        /// result types.
        /// </summary>
        Task<QueryResult<UserDto>> FindAllAsync(IQueryOptions<UserDto, long> queryOptions);
        QueryResult<UserDto> GetUsersWithPermission(string permission, IQueryOptions<UserDto, long> queryOptions);
        Task<IEnumerable<PermissionDto>> GetCurrentPermissions();
        Task<UserDto> GetCurrentUser();
        UserDto GetById(long id);
        UserDto GetByUsername(string username);
        ClaimsIdentity CreateIdentityByUsername(string username, string authenticationType);
        UserDto GetByEmail(string emailAddress);
        /// <summary>
        /// PrincipalContext is IDisposable, so the caller that receives it has to dispose it.
        /// </summary>
        PrincipalContext CreatePrincipalContext(string domain = null);
        /// <summary>
        /// tenantId is optional and defaults to null.
        /// </summary>
        Task CreateExternalUserByEmail(ExternalLoginInfo loginInfo, int? tenantId = null);
        Task ImportUsersFromAdGroupAsync(string group, IEnumerable<string> roles, IEnumerable<long> organizationUnitIds, string domain);
        Task<TenantDto> GetTenantByExternalLogin(string loginProvider, string providerKey);
        Task ChangePasswordAsync(long userId, ChangePasswordDto changePasswordParameters);
        Task SendForgotPasswordEmailAsync(string usernameOrEmailAddress, string tenancyName);
        /// <summary>
        /// The outcome comes back as an IdentityResult, so callers read Succeeded and Errors to
        /// learn whether it worked.
        /// </summary>
        Task<IdentityResult> ResetPasswordAsync(long userId, string code, string password);
        Task<IdentityResult> ConfirmEmailAsync(long userId, string code);
        /// <summary>
        /// Takes the ids to add and the ids to remove in one call, so a caller can apply a whole
        /// membership change at once.
        /// </summary>
        Task SetUsersToRole(int roleId, IEnumerable<long> addedUserIds, IEnumerable<long> removedUserIds);
        Task SetUsersToOrganizationUnit(long organizationUnitId, IEnumerable<long> addedUserIds, IEnumerable<long> removedUserIds);
        QueryResult<UserDto> GetUsersForRole(int roleId, IQueryOptions<UserDto, long> queryOptions);
        QueryResult<UserDto> GetUsersForOrganizationUnit(long organizationUnitId, IQueryOptions<UserDto, long> queryOptions);
        IEnumerable<long> GetUserIdsByRoleId(int roleId);
        IEnumerable<long> GetUserIdsByOrganizationUnitId(long organizationUnitId);
        bool IsPasswordExpired(long userId, int? tenantId);
    }
}
