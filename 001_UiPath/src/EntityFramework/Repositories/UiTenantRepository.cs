/*
 * Repository for tenants that can also seed a tenant's default roles: AddRoles hands the shared
 * database context and the tenant id to RolesCreator and runs CreateDefaultRoles.
 */
using Abp.EntityFramework;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Migrations.SeedData;

namespace UiPath.EntityFramework.Repositories
{
    public class UiTenantRepository : UiPathRepositoryBase<UiTenant, int>, IUiTenantRepository
    {
        public UiTenantRepository(IDbContextProvider<UiPathDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        public void AddRoles(int tenantId)
        {
            var rolesCreator = new RolesCreator(Context, tenantId);
            rolesCreator.CreateDefaultRoles();
        }
    }
}
