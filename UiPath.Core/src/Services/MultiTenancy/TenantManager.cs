using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using UiPath.Core.Exceptions;
using UiPath.Core.Interfaces.Repositories;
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
        private readonly IUiTenantRepository _uiTenantRepository;

        public TenantManager(IRepository<UiTenant> tenantRepository, IUiTenantRepository uiTenantRepository)
            : base(tenantRepository)
        {
            _uiTenantRepository = uiTenantRepository;
        }

        public IQueryable<UiTenant> GetAll() => Tenants;

        /// <summary>
        /// An unknown id is a NotFoundException.
        /// </summary>
        public override async Task<UiTenant> GetByIdAsync(int id) => await FindByIdAsync(id) ?? throw new NotFoundException(typeof(UiTenant));

        /// <summary>
        /// Gives a new tenant the static roles with their permissions.
        /// </summary>
        public void AddRoles(int tenantId) => _uiTenantRepository.AddRoles(tenantId);

        /// <summary>
        /// The active tenant's own spelling of the name, or null for an unknown one.
        /// </summary>
        public string ResolveLoginTenancyName(string loginTenancyName)
        {
            return Tenants.Where(t => t.IsActive && t.TenancyName == loginTenancyName).Select(t => t.TenancyName).FirstOrDefault();
        }

        public int? ResolveTenantId(string tenancyName)
        {
            if (string.IsNullOrEmpty(tenancyName))
            {
                return null;
            }

            return Tenants.Where(t => t.TenancyName == tenancyName).Select(t => (int?)t.Id).FirstOrDefault();
        }
    }
}
