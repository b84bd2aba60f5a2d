/*
 * Binds the framework's tenant entity to this program's user type and adds no members.
 */
using Abp.MultiTenancy;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Model.MultiTenancy
{
    public class UiTenant : AbpTenant<UiUser>
    {
    }
}
