using Abp.Authorization.Roles;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Model.Authorization.Roles
{
    public class UiRole : AbpRole<UiUser>
    {
        public UiRole()
        {
        }

        public UiRole(int? tenantId, string name, string displayName)
            : base(tenantId, name, displayName)
        {
        }
    }
}
