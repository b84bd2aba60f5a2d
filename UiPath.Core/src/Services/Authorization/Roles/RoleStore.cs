/*
 * Binds the ABP role store to this server's role and user types. Roles, user-role links and role
 * permission settings are read and written through the three injected repositories.
 */
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Services.Authorization.Roles
{
    /// <summary>
    /// The roles' store (roles and their permissions) over the repositories.
    /// </summary>
    public class RoleStore : AbpRoleStore<UiRole, UiUser>
    {
        /// <summary>
        /// Passes the repositories on unchanged; all store behaviour comes from the base class.
        /// </summary>
        public RoleStore(
            IRepository<UiRole> roleRepository,
            IRepository<UserRole, long> userRoleRepository,
            IRepository<RolePermissionSetting, long> rolePermissionSettingRepository)
            : base(roleRepository, userRoleRepository, rolePermissionSettingRepository)
        {
        }
    }
}
