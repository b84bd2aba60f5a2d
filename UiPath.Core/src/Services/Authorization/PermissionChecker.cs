using Abp.Authorization;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.Users;
using UiPath.Core.Services.Users;

namespace UiPath.Core.Services.Authorization
{
    /// <summary>
    /// Whether the signed-in user of the server's tenants has a permission: the user's own grants,
    /// else those of the user's roles.
    /// </summary>
    public class PermissionChecker : PermissionChecker<UiRole, UiUser>
    {
        public PermissionChecker(UserManager userManager)
            : base(userManager)
        {
        }
    }
}
