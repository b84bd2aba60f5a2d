using System.Linq;
using Abp.Authorization;
using UiPath.Core.Exceptions;
using Abp.Authorization.Roles;
using Abp.Domain.Uow;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Services.Authorization.Roles
{
    /// <summary>
    /// Roles and the permissions granted to them.
    /// </summary>
    public class RoleManager : AbpRoleManager<UiRole, UiUser>
    {
        public RoleManager(RoleStore store, IPermissionManager permissionManager, IUnitOfWorkManager unitOfWorkManager)
            : base(store, permissionManager, unitOfWorkManager)
        {
        }

        public IQueryable<UiRole> GetRoles() => Roles;

        /// <summary>
        /// Throws when a role of the tenant already has the name.
        /// </summary>
        public void CheckUniqueRoleName(string name)
        {
            if (Roles.Any(r => r.Name == name))
            {
                throw new BadRequestException($"The role name {name} is already taken.");
            }
        }
    }
}
