/*
 * Fits the ABP user store to the application's user and role types. Each repository and the unit
 * of work manager go straight to the base, and two shorthands are added for reading users.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Services.Users
{
    /// <summary>
    /// The users' store (users, logins, roles, permissions) over the repositories.
    /// </summary>
    public class UserStore : AbpUserStore<UiRole, UiUser>
    {
        public UserStore(
            IRepository<UiUser, long> userRepository,
            IRepository<UserLogin, long> userLoginRepository,
            IRepository<UserRole, long> userRoleRepository,
            IRepository<UiRole> roleRepository,
            IRepository<UserPermissionSetting, long> userPermissionSettingRepository,
            IUnitOfWorkManager unitOfWorkManager)
            : base(userRepository, userLoginRepository, userRoleRepository, roleRepository, userPermissionSettingRepository, unitOfWorkManager)
        {
        }

        /// <summary>
        /// Returns the base store's Users query as it is, so filtering and running it are left to
        /// the caller.
        /// </summary>
        public IQueryable<UiUser> GetAll() => Users;

        /// <summary>
        /// A shorthand for the base FindByIdAsync, with the same result for an unknown id.
        /// </summary>
        public Task<UiUser> GetAsync(long id) => FindByIdAsync(id);
    }
}
