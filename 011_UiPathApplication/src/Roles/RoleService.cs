/*
 * Administers roles: it creates, updates, deletes and lists them in pages, and offers instance and
 * name lookups for auditing. Permissions to grant are picked by matching the DTO entries marked as
 * granted against every permission the permission manager knows, so unknown names are dropped.
 * Updates and deletions collect the affected user ids and raise PermissionsUpdatedEventData only
 * when the current unit of work completes.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Auditing;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Domain.Entities;
using Abp.Events.Bus;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Dto.Roles;
using UiPath.Application.Extensions;
using UiPath.Application.Interfaces;
using Abp.UI;
using UiPath.Core;
using UiPath.Core.Exceptions;
using UiPath.Core.Helpers;
using UiPath.Core.Model;
using UiPath.Core.Model.Authorization.Roles;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Services.Authorization.Roles;
using UiPath.Core.Services.Users;
using UiPath.Application.Resources;

namespace UiPath.Application.Roles
{
    public class RoleService : UiPathAppServiceBase, IRoleService, IAuditedService<int>
    {
        private readonly RoleManager _roleManager;
        private readonly IPermissionManager _permissionManager;
        private readonly UserManager _userManager;
        private readonly IAuditorProvider _auditorProvider;

        public IEventBus EventBus { get; set; }

        public RoleService(
            RoleManager roleManager,
            IPermissionManager permissionManager,
            UserManager userManager,
            IAuditorProvider auditorProvider)
        {
            _roleManager = roleManager;
            _permissionManager = permissionManager;
            _userManager = userManager;
            _auditorProvider = auditorProvider;

            // Starting with NullEventBus lets Trigger run even if nothing assigns the public
            // EventBus property.
            EventBus = NullEventBus.Instance;
        }

        /// <summary>
        /// Groups are always replaced. Permissions, the event and the audit info change only when
        /// the caller's DTO has IsEditable set.
        /// </summary>
        public async Task UpdateAsync(RoleDto input)
        {
            var role = await _roleManager.GetRoleByIdAsync(input.Id);

            role.Groups = input.Groups;

            if (input.IsEditable)
            {
                // For input entries A granted, B not granted and Z granted but unknown to the
                // permission manager, only A is kept.
                var grantedPermissions = _permissionManager
                    .GetAllPermissions(true)
                    .Where(p => input.Permissions.Any(grantedPermission => grantedPermission.IsGranted && p.Name == grantedPermission.Name))
                    .ToList();

                await _roleManager.SetGrantedPermissionsAsync(role, grantedPermissions);

                var idsOfAffectedUsers = _userManager.GetUserIdsByRoleId(role.Id);

                // Hooking Completed holds back the event until the unit of work succeeds, so
                // listeners never hear of changes that were rolled back.
                UnitOfWorkManager.Current.Completed += (sender, args) => 
                    EventBus.Trigger(new PermissionsUpdatedEventData(idsOfAffectedUsers));

                _auditorProvider?.SetCurrentAuditInfo(input.Name, input.Id);
            }
        }

        public async Task<RoleDto> CreateAsync(RoleDto role)
        {
            _roleManager.CheckUniqueRoleName(role.Name);

            var roleEntry = new UiRole(null, role.Name, role.Name)
            {
                Groups = role.Groups
            };
            CheckErrors(await _roleManager.CreateAsync(roleEntry));

            var grantedPermissions = _permissionManager
                .GetAllPermissions(true)
                .Where(p => role.Permissions.Any(grantedPermission => grantedPermission.IsGranted && p.Name == grantedPermission.Name))
                .ToList();

            await _roleManager.SetGrantedPermissionsAsync(roleEntry, grantedPermissions);

            var mappedRole = ModelFactory.CreateModelFor(roleEntry);

            _auditorProvider?.SetCurrentAuditInfo(role.Name, mappedRole.Id);

            return mappedRole;
        }

        /// <summary>
        /// Static roles are refused with a BadRequestException. User ids are read before deletion,
        /// while the role still exists to be looked up.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            var role = await _roleManager.GetRoleByIdAsync(id);

            if (role.IsStatic) throw new BadRequestException(L(Messages.CannotDeleteAStaticRole));

            var idsOfAffectedUsersBeforeDelete = _userManager.GetUserIdsByRoleId(role.Id);

            await _roleManager.DeleteAsync(role);
            
            UnitOfWorkManager.Current.Completed += (sender, args) =>
                EventBus.Trigger(new PermissionsUpdatedEventData(idsOfAffectedUsersBeforeDelete));
        }

        /// <summary>
        /// The filter is a case-insensitive substring match on Name. The total is counted before
        /// sorting and paging, so totalCount is the full match count, not the size of the page.
        /// </summary>
        public QueryResult<RoleDto> FindAll(string filter, string sortExpression, bool ascending, int skipCount, int takeCount)
        {
            var query  = _roleManager.Roles;
            
            if (!string.IsNullOrEmpty(filter))
            {
                query = query.Where(r => r.Name.ToLower().Contains(filter.ToLower()));
            }

            var totalCount = query.Count();

            query = ApplySorting(query, sortExpression, ascending);
            
            query = query.ApplyPaging(skipCount, takeCount);

            var roles = query.ToList();
            // Enumerating each role's Permissions loads them before ModelFactory maps the roles;
            // the resulting lists are thrown away.
            roles.ForEach(role => role.Permissions.ToList());

            return new QueryResult<RoleDto>(roles.Select(ModelFactory.CreateModelFor), totalCount);
        }

        /// <summary>
        /// A blank sortExpression falls back to Name ascending and ignores the ascending flag.
        /// </summary>
        private static IQueryable<UiRole> ApplySorting(IQueryable<UiRole> query, string sortExpression, bool ascending)
        {
            query = string.IsNullOrWhiteSpace(sortExpression)
                ? query.OrderBy(p => p.Name)
                : query.SortBy(sortExpression, ascending);
            
            return query;
        }

        /// <summary>
        /// Lets auditing fetch a role as a DTO by its id.
        /// </summary>
        public async Task<EntityDto<int>> GetInstanceAsync(int id)
        {
            return ModelFactory.CreateModelFor(await _roleManager.GetRoleByIdAsync(id));
        }

        /// <summary>
        /// Returns "Name", the RoleDto property that holds the display name, taken from an
        /// expression rather than a string literal.
        /// </summary>
        public string GetNamePropertyOfDto()
        {
            return ExpressionHelpers.GetPropertyName<RoleDto, string>(dto => dto.Name);
        }
    }
}
