using Abp.Authorization.Roles;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Model.Authorization.Roles
{
    public class UiRole : AbpRole<UiUser>
    {
        /// <summary>
        /// The directory groups whose members get the role.
        /// </summary>
        public string Groups { get; set; }

        public UiRole()
        {
        }

        public UiRole(int? tenantId, string name, string displayName)
            : base(tenantId, name, displayName)
        {
        }
    }
}
