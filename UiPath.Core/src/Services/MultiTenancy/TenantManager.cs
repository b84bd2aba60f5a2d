using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Services.MultiTenancy
{
    /// <summary>
    /// Tenants.
    /// </summary>
    public class TenantManager : AbpTenantManager<UiTenant, UiUser>
    {
        public TenantManager(IRepository<UiTenant> tenantRepository)
            : base(tenantRepository)
        {
        }
    }
}
