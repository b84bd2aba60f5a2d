/*
 * Application service for user accounts. It creates, updates and deletes users, sets their roles
 * and organization units, runs queries and lookups, imports users from Active Directory groups,
 * links external logins, and runs the password and email confirmation flows. Most storage work
 * goes to the inherited UserManager or the injected UserStore, and tenant data filters are
 * switched off or pinned around lookups that must reach across tenants. Changes that affect
 * permissions attach a handler to the current unit of work's Completed event, so
 * PermissionsUpdatedEventData is raised only after the unit completes.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.OData.Query;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Uow;
using Abp.Events.Bus;
using Abp.Extensions;
using Abp.Logging;
using Abp.UI;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Dto.OrganizationUnits;
using UiPath.Application.Dto.Permissions;
using UiPath.Application.Interfaces;
using UiPath.Application.MultiTenancy.Dto;
using UiPath.Application.Resources;
using UiPath.Authorization;
using UiPath.Core;
using UiPath.Core.Enums;
using UiPath.Core.Exceptions;
using UiPath.Core.Extensions;
using UiPath.Core.Helpers;
using UiPath.Core.Interfaces;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;
using UiPath.Core.Model.Users;
using UiPath.Core.Resources;
using UiPath.Core.Services.Authorization.Roles;
using UiPath.Core.Services.OrganizationUnits;
using UiPath.Core.Services.Users;
using UiPath.Core.Users.Dto;
using UiPath.Users.Dto;

namespace UiPath.Users
{
    /// <summary>
    /// Besides the injected collaborators below, the class uses members it does not declare, such
    /// as UserManager, TenantManager, UnitOfWorkManager, CurrentUnitOfWork, SettingManager, Logger,
    /// L and CheckErrors, so these come from UiPathAppServiceBase.
    /// </summary>
    public class UserService : UiPathAppServiceBase, IUserService, IAuditedService<long>
    {
        private readonly IPermissionManager _permissionManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly RoleManager _roleManager;
        private readonly UserStore _userStore;
        private readonly OrganizationUnitsManager _organizationUnitsManager;
        private readonly IPermissionChecker _permissionChecker;
        private readonly IUrlResolver _urlResolver;
        /// <summary>
        /// Settable so a real bus can be assigned after construction. Until then the constructor's
        /// NullEventBus default makes every Trigger call a no-op instead of a null dereference.
        /// </summary>
        public IEventBus EventBus { get; set; }

        public UserService(
            IPermissionManager permissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            RoleManager roleManager,
            UserStore userStore,
            OrganizationUnitsManager organizationUnitsManager,
            IPermissionChecker permissionChecker,
            IUrlResolver urlResolver)
        {
            _permissionManager = permissionManager;
            _unitOfWorkManager = unitOfWorkManager;
            _roleManager = roleManager;
            _userStore = userStore;
            _permissionChecker = permissionChecker;
            _organizationUnitsManager = organizationUnitsManager;
            _urlResolver = urlResolver;
            EventBus = NullEventBus.Instance;
        }

        /// <summary>
        /// Loads the user and the permission definition by name, then marks that permission as
        /// prohibited for this one user. Unlike the role methods, it registers no
        /// permissions-updated event.
        /// </summary>
        public async Task ProhibitPermission(ProhibitPermissionInput input)
        {
            var user = await UserManager.GetUserByIdAsync(input.UserId);
            var permission = _permissionManager.GetPermission(input.PermissionName);

            await UserManager.ProhibitPermissionAsync(user, permission);
        }

        /// <summary>
        /// Adds the user to the named role or removes them from it, and runs the IdentityResult
        /// through CheckErrors before the event handler is attached.
        /// </summary>
        public async Task ToggleRole(long userId, bool addToRole, string roleName)
        {
            if (addToRole)
            {
                CheckErrors(await UserManager.AddToRoleAsync(userId, roleName));
            }
            else
            {
                CheckErrors(await UserManager.RemoveFromRoleAsync(userId, roleName));
            }

            // detect permissions changed for current session and trigger the PermissionsUpdatedEvent
            UnitOfWorkManager.Current.Completed += (sender, args) =>
            {
                // Raised only when the surrounding unit of work completes, so listeners see the
                // committed role change. The list holds just this user's id.
                EventBus.Trigger(new PermissionsUpdatedEventData(new List<long> { userId }));
            };
        }

        /// <summary>
        /// Robot accounts cannot change organization units, so the user is loaded first only to
        /// check its type. Human users are then added to or removed from the given unit.
        /// </summary>
        public async Task ToggleOrganizationUnit(long userId, bool addToOrganizationUnit, long organizationId)
        {
            if ((await UserManager.GetUserByIdAsync(userId)).Type == UserType.Robot)
            {
                throw new BadRequestException(L(ErrorMessages.OrganizationNotEditableForRobotUsers));
            }

            if (addToOrganizationUnit)
            {
                await UserManager.AddToOrganizationUnitAsync(userId, organizationId);
            }
            else
            {
                await UserManager.RemoveFromOrganizationUnitAsync(userId, organizationId);
            }
        }

        /// <summary>
        /// Creates a user in a fixed order: persist the entity, optionally link a Windows domain
        /// account, set roles, set organization units, send a confirmation email, then reload the
        /// result. Each later step needs user.Id, which exists only after CreateAsync succeeds.
        /// </summary>
        public async Task<UserDto> CreateAsync(UserDto input)
        {
            // A null role list is rejected, but an empty list is accepted and passed to SetRoles
            // as an empty array.
            if (input.RolesList == null)
            {
                throw new BadRequestException(ErrorMessages.UserRolesAreRequired);
            }

            var user = input.Parse();

            // The password is optional. When it is empty, no complexity check or hashing takes
            // place and the entity keeps whatever Parse put there.
            if (!string.IsNullOrEmpty(input.Password))
            {
                // validate the password against the complexity requirements
                await UserManager.ValidatePasswordAsync(user.Password);

                // get the plain text password and replace it with hashed one
                user.Password = new PasswordHasher().HashPassword(input.Password);
            }

            // Must run before any step below, because the login, role and unit assignments all
            // refer to the new user's Id.
            CheckErrors(await UserManager.CreateAsync(user));

            // When a domain is given, the Active Directory account with the same user name is
            // looked up. Its SID becomes the provider key of a Windows login, and the profile is
            // then refreshed from the principal. If no account is found, UserFriendlyException is
            // thrown after the user row was already created.
            if (!string.IsNullOrWhiteSpace(input.Domain))
            {
                var context = CreatePrincipalContext(input.Domain);
                using (var userPrincipal = UserPrincipal.FindByIdentity(context, input.UserName))
                {
                    if (userPrincipal == null)
                    {
                        throw new UserFriendlyException(ErrorMessages.Auth_InvalidUser);
                    }

                    CheckErrors(
                        await UserManager.AddLoginAsync(user.Id,
                            new UserLoginInfo(UiPathAuthorizationProvider.WindowsProvider, userPrincipal.Sid.ToString())));

                    CheckErrors(await UserManager.UpdateUserFromPrincialAsync(user, userPrincipal));
                }
            }

            CheckErrors(await UserManager.SetRoles(user, input.RolesList.ToArray()));
            // Explicit units are required only when the feature is switched on in configuration
            // and the caller holds "Units.View". Otherwise the user falls back to a default unit.
            var enableOrganizationUnits = ConfigurationReader.IsOrganizationUnitEnabled && await _permissionChecker.IsGrantedAsync("Units.View");

            if (enableOrganizationUnits)
            {
                if (input.OrganizationUnits == null)
                {
                    throw new BadRequestException(ErrorMessages.UserOUsAreRequired);
                }

                await UserManager.SetOrganizationUnitsAsync(user,
                    input.OrganizationUnits.Select(ou => ou.Id).ToArray());
            }
            else
            {
                // Uses whichever unit FindAll returns first. If no unit exists, the user is left
                // with none.
                var firstOrganizationUnit = _organizationUnitsManager.FindAll().FirstOrDefault();

                if (firstOrganizationUnit != null)
                {
                    await UserManager.SetOrganizationUnitsAsync(user, firstOrganizationUnit.Id);
                }
            }

            // Sending mail is best effort here: a failure is logged and creation still succeeds.
            try
            {
                await SendEmailConfirmationInternalAsync(user);
            }
            catch (Exception e)
            {
                Logger.Error(ErrorMessages.SendMailFailure, e);
            }

            // The entity is reloaded by id, but roles and units are copied from the input, so the
            // output echoes exactly what was requested.
            var output = GetById(user.Id);
            output.RolesList = input.RolesList;
            output.OrganizationUnits = input.OrganizationUnits;

            return output;
        }

        /// <summary>
        /// Human users get a full profile update through UpdateAsync and, when enabled, new
        /// organization units. Robot users skip both and are only loaded so their roles can be
        /// replaced. For example, a robot with RolesList ["A"] keeps its profile and ends up with
        /// only role A.
        /// </summary>
        public async Task UpdateWithRolesAndOuAsync(UserDto input)
        {
            if (input.RolesList == null)
            {
                throw new BadRequestException(ErrorMessages.UserRolesAreRequired);
            }

            UiUser dbEntity = null;

            if (input.Type == UserType.Human)
            {
                dbEntity = await UpdateAsync(input);
                var enableOrganizationUnits = ConfigurationReader.IsOrganizationUnitEnabled && await _permissionChecker.IsGrantedAsync("Units.View");

                // Same gate as in CreateAsync: configuration flag plus the caller's "Units.View"
                // permission. When the gate is closed, existing units are left untouched.
                if (enableOrganizationUnits)
                {
                    if (input.OrganizationUnits == null)
                    {
                        throw new BadRequestException(ErrorMessages.UserOUsAreRequired);
                    }

                    await UserManager.SetOrganizationUnitsAsync(dbEntity,
                        input.OrganizationUnits.Select(ou => ou.Id).ToArray());
                }
            }
            else
            {
                dbEntity = await UserManager.GetUserByIdAsync(input.Id);
            }

            // Roles are replaced for both user types, after any profile and unit changes.
            CheckErrors(await UserManager.SetRoles(dbEntity, input.RolesList.ToArray()));

            // detect permissions changed for current session and trigger the PermissionsUpdatedEvent
            UnitOfWorkManager.Current.Completed += (sender, args) =>
            {
                // Captures dbEntity, which is always assigned in one of the two branches above by
                // the time this handler can run.
                EventBus.Trigger(new PermissionsUpdatedEventData(new List<long> { dbEntity.Id }));
            };
        }

        /// <summary>
        /// Updates a human user's profile from the DTO and rejects robot users outright. It returns
        /// the updated entity for callers such as UpdateWithRolesAndOuAsync, which go on to set
        /// units and roles on it.
        /// </summary>
        public async Task<UiUser> UpdateAsync(UserDto input)
        {
            if (input.Type == UserType.Robot)
            {
                throw new BadRequestException(Messages.EditRobotUserNotAllowed);
            }

            var userPoco = await UserManager.GetUserByIdAsync(input.Id);

            bool hasEmailChanged = !string.Equals(userPoco.EmailAddress, input.EmailAddress, StringComparison.OrdinalIgnoreCase);
            var updatedEntity = input.Parse(userPoco);

            // For users with an AuthenticationSource, an input email of "-" means the stored
            // address is kept rather than overwritten.
            if (!string.IsNullOrEmpty(userPoco.AuthenticationSource) && input.EmailAddress == "-")
            {
                updatedEntity.EmailAddress = userPoco.EmailAddress;
            }

            string hashedPassword;
            // A new password is validated, hashed onto the loaded entity and stamped with the
            // current clock time. The security stamp is then regenerated, which in ASP.NET
            // Identity invalidates stamp-based tokens and sessions issued before.
            if (!string.IsNullOrEmpty(input.Password))
            {
                await UserManager.ValidatePasswordAsync(input.Password);

                // get the plain text password and replace it with hashed one
                userPoco.Password = new PasswordHasher().HashPassword(input.Password);

                userPoco.LastPasswordChangeDate = Abp.Timing.Clock.Now;

                await UserManager.UpdateSecurityStampAsync(input.Id);
            }
            else
            {
                // do not change the password if the input password is empty and retrieve the hashed one
                hashedPassword = UserManager.GetHashedPassword(updatedEntity.Id);
                updatedEntity.Password = hashedPassword;
            }

            // Any real address change makes the user confirm the new address again.
            if (hasEmailChanged)
            {
                updatedEntity.IsEmailConfirmed = false;
            }

            var result = await UserManager.UpdateAsync(updatedEntity);
            CheckErrors(result);

            // The confirmation mail goes out only for a changed, non-blank address. A mail failure
            // is logged and does not undo the saved update.
            if (hasEmailChanged && !userPoco.EmailAddress.IsNullOrWhiteSpace())
            {
                try
                {
                    await SendEmailConfirmationInternalAsync(userPoco);
                }
                catch (Exception e)
                {
                    Logger.Error(ErrorMessages.SendMailFailure, e);
                }
            }

            return updatedEntity;
        }

        public Task SetActiveAsync(long id, bool isActive)
        {
            return UserManager.SetActiveAsync(id, isActive);
        }

        /// <summary>
        /// A null or blank domain falls back to the configured Windows auth domain. Construction
        /// errors become BadRequestException: an ArgumentException is reported as a name containing
        /// spaces, and an unreachable server passes on its inner message.
        /// </summary>
        public PrincipalContext CreatePrincipalContext(string domain = null)
        {
            string domainName = String.IsNullOrWhiteSpace(domain) ? ConfigurationReader.WindowsAuthSettings.Domain : domain;

            try
            {
                return new PrincipalContext(ContextType.Domain, domainName);
            }
            catch (ArgumentException ex)
            {
                throw new BadRequestException(Messages.DomainNameCannotContainSpaces, ex.Message);
            }
            catch (PrincipalServerDownException ex)
            {
                throw new BadRequestException(Messages.DomainCannotBeReached, ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Loads the user first because UserManager.DeleteAsync takes the entity, not the id.
        /// </summary>
        public async Task DeleteAsync(long id)
        {
            var user = await UserManager.GetUserByIdAsync(id);

            await UserManager.DeleteAsync(user);
        }

        /// <summary>
        /// Projects users with the requested expansions, then reads the page and the total count
        /// from the same query. Role names and organization units are filled in from three batch
        /// lookups joined in memory rather than from one query per user. For example, users with
        /// role ids {1,2} and {2} lead to a single role query for {1,2}.
        /// </summary>
        public async Task<QueryResult<UserDto>> FindAllAsync(IQueryOptions<UserDto, long> queryOptions)
        {
            var rawDataQuery = UserManager.GetAll().ProjectTo<UserDto>((IDictionary<string, object>)null, queryOptions.GetExpandProperties());

            var users = queryOptions.GetList(rawDataQuery);
            var count = queryOptions.GetCount(rawDataQuery);

            // Collects the distinct role ids across the whole page so that roles are fetched once.
            var userRoleIds = users.SelectMany(u => u.UserRoles).Select(s => s.RoleId).Distinct();
            var userRoles = _roleManager.GetRoles().Where(r => userRoleIds.Contains(r.Id)).ToList();
            var userIdToOrganizationIdsMap =
                await UserManager.GetOrganizationUnitsForUsersAsync(users.Select(u => u.Id));

            var organizationUnitsIds = userIdToOrganizationIdsMap.Values.SelectMany(id => id).Distinct().ToList();
            var organizationUnits = _organizationUnitsManager.FindAll().ProjectTo<OrganizationUnitDto>()
                .Where(ou => organizationUnitsIds.Contains(ou.Id)).ToList();

            users.Select(u => new { roles = u.UserRoles, user = u }).ToList().ForEach(i =>
            {
                // RolesList stays a deferred query over the already loaded userRoles list, so it
                // runs no database query when enumerated.
                i.user.RolesList = userRoles.Where(r => i.roles.Select(ur => ur.RoleId).Contains(r.Id))
                    .Select(r => r.Name);

                // Users with no entry in the map get an empty sequence instead of a missing-key
                // exception.
                i.user.OrganizationUnits = !userIdToOrganizationIdsMap.ContainsKey(i.user.Id)
                    ? Enumerable.Empty<OrganizationUnitDto>()
                    : organizationUnits
                        .Where(ou => userIdToOrganizationIdsMap[i.user.Id].Contains(ou.Id)).ToList();
            });

            return new QueryResult<UserDto>(users, count);
        }

        /// <summary>
        /// Filters users by the given permission name, then applies the caller's query options for
        /// the page and takes the count from the unpaged projection.
        /// </summary>
        public QueryResult<UserDto> GetUsersWithPermission(string permission, IQueryOptions<UserDto, long> queryOptions)
        {
            var rawDataQuery = UserManager.GetUsersWithPermission(permission).ProjectTo<UserDto>();

            var users = queryOptions.ApplyTo(rawDataQuery).ToList();
            int count = queryOptions.GetCount(rawDataQuery);

            return new QueryResult<UserDto>(users, count);
        }

        /// <summary>
        /// Host users, whose TenantId is null, get neither a tenancy name nor organization units.
        /// Tenant users get both, with units sorted by DisplayName.
        /// </summary>
        public async Task<UserDto> GetCurrentUser()
        {
            var user = await GetCurrentUserAsync();
            var dto = user.CreateModelFor();

            if (user.TenantId.HasValue)
            {
                var tenant = await TenantManager.GetByIdAsync(user.TenantId.Value);
                dto.TenancyName = tenant.TenancyName;

                dto.OrganizationUnits = (await UserManager.GetOrganizationUnitsAsync(user)).OrderBy(ou => ou.DisplayName).Select(ModelFactory.CreateModelFor);
            }

            return dto;
        }

        public async Task<IEnumerable<PermissionDto>> GetCurrentPermissions()
        {
            // Only the Id is needed to read granted permissions, so a bare entity is built instead
            // of loading the user. Anonymous sessions get an empty list.
            var user = AbpSession.UserId.HasValue ? new UiUser { Id = AbpSession.UserId.Value } : null;

            if (user == null)
            {
                return new List<PermissionDto>();
            }

            return (await UserManager.GetGrantedPermissionsAsync(user))
                .Select(ModelFactory.CreateModelFor);
        }

        /// <summary>
        /// Takes the first user with this id and maps it through CreateModelFor.
        /// </summary>
        public UserDto GetById(long id)
        {
            return _userStore.GetAll()
                .Where(u => u.Id == id)
                .FirstOrDefault()
                .CreateModelFor();
        }

        /// <summary>
        /// Returns the mapped user typed as EntityDto&lt;long&gt;, as the audited service contract
        /// needs.
        /// </summary>
        public async Task<EntityDto<long>> GetInstanceAsync(long id)
        {
            return (await _userStore.GetAsync(id)).CreateModelFor();
        }

        public UserDto GetByUsername(string username)
        {
            return _userStore.GetAll()
                .Where(u => u.UserName == username)
                .FirstOrDefault()
                .CreateModelFor();
        }

        /// <summary>
        /// Switches off the tenant filter so a user name can be found in any tenant. Only active
        /// users match, and null is returned when none does. The claims carry the user id, the
        /// tenant id and the given authentication type as the identity provider.
        /// </summary>
        public ClaimsIdentity CreateIdentityByUsername(string username, string authenticationType)
        {
            using (var uow = _unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant, AbpDataFilters.MayHaveTenant))
            {
                var identifier =
                _userStore.GetAll().Where(u => u.IsActive && u.UserName == username).FirstOrDefault()?.ToUserIdentifier();

                if (identifier == null)
                    return null;
                var identity = new ClaimsIdentity(authenticationType);
                identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, identifier.UserId.ToString()));
                identity.AddClaim(new Claim(UiPathAuthorizationProvider.TenantIdentifier,
                    identifier.TenantId.ToString()));
                identity.AddClaim(new Claim(UiPathAuthorizationProvider.IdentityProvider, authenticationType));
                return identity;
            }
        }

        /// <summary>
        /// Exact-match lookup on the stored address; the first match is mapped.
        /// </summary>
        public UserDto GetByEmail(string emailAddress)
        {
            return _userStore.GetAll()
                .Where(u => u.EmailAddress == emailAddress)
                .FirstOrDefault()
                .CreateModelFor();
        }

        /// <summary>
        /// Resolves the domain context and throws NotFoundException when the group does not exist.
        /// When organization units are disabled in configuration, the caller's unit ids are
        /// replaced by the first unit's id, which is 0 if there are no units.
        /// </summary>
        public async Task ImportUsersFromAdGroupAsync(
            string group,
            IEnumerable<string> roles,
            IEnumerable<long> organizationUnitIds,
            string domain)
        {
            var context = CreatePrincipalContext(domain);

            if (!ConfigurationReader.IsOrganizationUnitEnabled)
            {
                var defaultOu = _organizationUnitsManager.FindAll().Select(ou => ou.Id).FirstOrDefault();

                organizationUnitIds = new List<long> { defaultOu };
            }


            using (var groupPrincipal = GroupPrincipal.FindByIdentity(context, group))
            {
                if (groupPrincipal == null)
                {
                    throw new NotFoundException(L(Messages.EntityDoesNotExist, group));
                }

                await ImportUsersFromAdGroupAsync(groupPrincipal, roles, organizationUnitIds);
            }
        }

        /// <summary>
        /// Walks the group depth first, creating a user for each user member and recursing into
        /// nested groups. visitedGroups is keyed by name and seeded with the root, so cycles end.
        /// For example, if A contains B and B contains A, B is walked once and A is not entered
        /// again.
        /// </summary>
        private async Task ImportUsersFromAdGroupAsync(
            GroupPrincipal group,
            IEnumerable<string> roles,
            IEnumerable<long> organizationUnitsIds,
            ICollection<string> visitedGroups = null)
        {
            if (visitedGroups == null)
            {
                visitedGroups = new List<string> { group.Name };
            }

            var members = group.GetMembers();

            foreach (var member in members)
            {
                // Members that are neither users nor groups fail both casts and are skipped.
                var userPrincipal = member as UserPrincipal;
                var groupPrincipal = member as GroupPrincipal;

                if (userPrincipal != null)
                {
                    try
                    {
                        // A single failing account is logged by SamAccountName and skipped, so one
                        // bad entry does not stop the import.
                        await UserManager.CreateUserFromPrincipalAsync(userPrincipal, roles, organizationUnitsIds);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error importing AD user: {userPrincipal.SamAccountName}.", ex);
                    }
                }
                else if (groupPrincipal != null && !visitedGroups.Contains(groupPrincipal.Name))
                {
                    visitedGroups.Add(groupPrincipal.Name);
                    await ImportUsersFromAdGroupAsync(groupPrincipal, roles, organizationUnitsIds, visitedGroups);
                }
            }
        }

        /// <summary>
        /// Runs in its own unit of work, scoped to the given tenant when there is one. If a user
        /// with the login's email exists, the external login is linked and saved at once. Otherwise
        /// nothing happens.
        /// </summary>
        [UnitOfWork]
        public async Task CreateExternalUserByEmail(ExternalLoginInfo loginInfo, int? tenantId = null)
        {
            if (tenantId.HasValue)
            {
                UnitOfWorkManager.Current.SetTenantId(tenantId.Value);
            }
            var user = GetByEmail(loginInfo.Email);

            if (user != null)
            {
                await UserManager.AddLoginAsync(user.Id, new UserLoginInfo(loginInfo.Login.LoginProvider, loginInfo.Login.ProviderKey));
                await _unitOfWorkManager.Current.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Gives the DTO property used as a display name, taken from the UserName expression so it
        /// follows renames.
        /// </summary>
        public string GetNamePropertyOfDto()
        {
            return ExpressionHelpers.GetPropertyName<UserDto, string>(dto => dto.UserName);
        }

        /// <summary>
        /// Reads the user with the MayHaveTenant filter off so any tenant's user is found. Returns
        /// null for unknown ids and for host users.
        /// </summary>
        private async Task<TenantDto> GetTenantByUserId(long userId)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                var user = UserManager.GetUserById(userId);

                if (user == null || !user.TenantId.HasValue)
                {
                    return null;
                }

                var tenant = await TenantManager.GetByIdAsync(user.TenantId.Value);
                return new TenantDto { Id = tenant.Id, Name = tenant.Name };
            }
        }

        /// <summary>
        /// Same cross-tenant pattern as GetTenantByUserId, keyed by external login provider and key
        /// instead of user id.
        /// </summary>
        public async Task<TenantDto> GetTenantByExternalLogin(string loginProvider, string providerKey)
        {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                var user = UserManager.GetByExternalLogin(loginProvider, providerKey);

                if (user == null || !user.TenantId.HasValue)
                {
                    return null;
                }

                var tenant = await TenantManager.GetByIdAsync(user.TenantId.Value);
                if (tenant != null)
                {
                    return new TenantDto { Id = tenant.Id, Name = tenant.Name };
                }
            }

            return null;
        }


        /// <summary>
        /// Complexity is checked before the filters are lifted. The change itself runs with both
        /// tenant filters off so the user is found whatever its tenant.
        /// </summary>
        public async Task ChangePasswordAsync(long userId, ChangePasswordDto changePasswordParameters)
        {
            // validate the password against the complexity requirements
            await UserManager.ValidatePasswordAsync(changePasswordParameters.NewPassword);
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.MustHaveTenant, AbpDataFilters.MayHaveTenant))
            {
                CheckErrors(
                    await UserManager.ChangePasswordAsync(userId, changePasswordParameters.CurrentPassword, changePasswordParameters.NewPassword));
            }
        }

        /// <summary>
        /// Scopes the lookup to the named tenant when it resolves, otherwise lifts the
        /// MustHaveTenant filter. An unknown user or a user without an email fails before any token
        /// is made. The reset link carries the user id and the generated token.
        /// </summary>
        public async Task SendForgotPasswordEmailAsync(string usernameOrEmailAddress, string tenancyName)
        {
            var tenantId = TenantManager.ResolveTenantId(tenancyName);

            using (tenantId.HasValue ? CurrentUnitOfWork.SetTenantId(tenantId) : CurrentUnitOfWork.DisableFilter(AbpDataFilters.MustHaveTenant))
            {
                var user = await UserManager.FindByNameOrEmailAsync(usernameOrEmailAddress);

                if (user == null)
                {
                    throw new UserFriendlyException(L(ErrorMessages.Auth_UserNotFound));
                }

                // throw an error if user doesn't have an email address
                if (string.IsNullOrWhiteSpace(user.EmailAddress))
                {
                    throw new UserFriendlyException(L(ErrorMessages.Auth_UserHasNoEmailAddress));
                }

                // generate password reset token
                var token = await UserManager.GeneratePasswordResetTokenAsync(user.Id);

                var resetPasswordUrl = _urlResolver.GetResetPasswordUrl(user.Id, token);

                // send the reset password URL by email
                try
                {
                    await UserManager.SendResetPasswordEmail(user, resetPasswordUrl);
                }
                catch (Exception e)
                {
                    // Unlike create and update, a mail failure here is logged and then rethrown,
                    // because the email is the whole purpose of the call.
                    Logger.Log(LogSeverity.Error, ErrorMessages.SendMailFailure, e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Validates the new password first, then runs the reset inside the user's own tenant
        /// scope, or with MustHaveTenant off for host users. A failed result becomes a
        /// UserFriendlyException instead of being returned.
        /// </summary>
        public async Task<IdentityResult> ResetPasswordAsync(long userId, string code, string password)
        {
            await UserManager.ValidatePasswordAsync(password);

            var tenant = await GetTenantByUserId(userId);
            using (tenant == null ? CurrentUnitOfWork.DisableFilter(AbpDataFilters.MustHaveTenant) : CurrentUnitOfWork.SetTenantId(tenant.Id))
            {
                var result = await UserManager.ResetPasswordAsync(userId, code, password);

                if (!result.Succeeded)
                {
                    throw new UserFriendlyException(L(ErrorMessages.Auth_ResetPasswordFailed));
                }

                return result;
            }
        }


        /// <summary>
        /// Generates a confirmation token, builds the URL that carries the user id and the token,
        /// and mails it to the user.
        /// </summary>
        private async Task SendEmailConfirmationInternalAsync(UiUser user)
        {
            var code = await UserManager.GenerateEmailConfirmationTokenAsync(user.Id);
            var url = _urlResolver.GetEmailConfirmationUrl(user.Id, code);

            await UserManager.SendConfirmationEmail(user, url);
        }

        /// <summary>
        /// Uses the same tenant scoping as ResetPasswordAsync. On failure the identity errors are
        /// joined into the log entry, while the caller gets only the generic message.
        /// </summary>
        public async Task<IdentityResult> ConfirmEmailAsync(long userId, string code)
        {
            var tenant = await GetTenantByUserId(userId);
            using (tenant == null ? CurrentUnitOfWork.DisableFilter(AbpDataFilters.MustHaveTenant) : CurrentUnitOfWork.SetTenantId(tenant.Id))
            {
                var result = await UserManager.ConfirmEmailAsync(userId, code);

                if (!result.Succeeded)
                {
                    Logger.Error($"{ErrorMessages.Auth_ConfirmEmailFailed}: {string.Join(", ", result.Errors)}");
                    throw new UserFriendlyException(L(ErrorMessages.Auth_ConfirmEmailFailed));
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the UserManager task without awaiting it, and attaches the completion handler
        /// right away. The event covers the union of added and removed ids; for example, added
        /// {1,2} and removed {2,3} give {1,2,3}.
        /// </summary>
        public Task SetUsersToRole(int roleId, IEnumerable<long> addedUserIds, IEnumerable<long> removedUserIds)
        {
            var task = UserManager.SetUsersToRole(roleId, addedUserIds, removedUserIds);

            // detect permissions changed for current session and trigger the PermissionsUpdatedEvent
            UnitOfWorkManager.Current.Completed += (sender, args) =>
            {
                EventBus.Trigger(new PermissionsUpdatedEventData(addedUserIds.Union(removedUserIds)));
            };

            return task;
        }

        /// <summary>
        /// Unit membership changes raise no permissions-updated event, unlike role changes.
        /// </summary>
        public Task SetUsersToOrganizationUnit(long organizationUnitId, IEnumerable<long> addedUserIds, IEnumerable<long> removedUserIds)
        {
            return UserManager.SetUsersToOrganizationUnit(organizationUnitId, addedUserIds, removedUserIds);
        }

        /// <summary>
        /// Lists all users, with members of the role first and then by user name, so the query
        /// options can page through the whole list.
        /// </summary>
        public QueryResult<UserDto> GetUsersForRole(int roleId, IQueryOptions<UserDto, long> queryOptions)
        {
            var rawDataQuery = UserManager.GetAll()
                .OrderByDescending(u => u.Roles.Any(r => r.RoleId == roleId))
                .ThenBy(u => u.UserName)
                .ProjectTo<UserDto>();

            var users = queryOptions.ApplyTo(rawDataQuery, AllowedQueryOptions.None).ToList();
            int count = queryOptions.GetCount(rawDataQuery);

            return new QueryResult<UserDto>(users, count);
        }

        public QueryResult<UserDto> GetUsersForOrganizationUnit(long organizationUnitId, IQueryOptions<UserDto, long> queryOptions)
        {
            // Same pattern for an organization unit: robot users are left out and the ordering
            // comes from UserManager.
            var rawDataQuery = UserManager.GetNonRobotUsersOrderedByOrganizationUnitAndUserName(organizationUnitId).ProjectTo<UserDto>();

            var users = queryOptions.ApplyTo(rawDataQuery, AllowedQueryOptions.None).ToList();
            int count = queryOptions.GetCount(rawDataQuery);

            return new QueryResult<UserDto>(users, count);
        }

        public IEnumerable<long> GetUserIdsByRoleId(int roleId)
        {
            return UserManager.GetUserIdsByRoleId(roleId);
        }

        public IEnumerable<long> GetUserIdsByOrganizationUnitId(long organizationUnitId)
        {
            return UserManager.GetUserIdsByOrganizationUnitId(organizationUnitId);
        }

        /// <summary>
        /// The expiry period is a per-tenant setting; zero or a negative value means passwords
        /// never expire, and a user with no recorded change date never expires. For example, a
        /// 90-day period and a change 100 days ago gives expired.
        /// </summary>
        public bool IsPasswordExpired(long userId, int? tenantId)
        {
            var expirationPeriodDays = SettingManager.GetSettingValue<int>("Auth.Password.DefaultExpirationDays", tenantId);

            if (expirationPeriodDays > 0)
            {
                using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.MustHaveTenant, AbpDataFilters.MayHaveTenant))
                {
                    var lastPasswordChangeDate = UserManager.GetLastPasswordChangeDate(userId);
                    if (lastPasswordChangeDate != null)
                    {
                        if (lastPasswordChangeDate.Value.AddDays(expirationPeriodDays) < Abp.Timing.Clock.Now)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
