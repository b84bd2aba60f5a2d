using Abp.Authorization;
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
    }
}
