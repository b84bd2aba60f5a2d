/*
 * Tenant contract: paged listing, lookup by int id, registration, update, deletion, login tenancy
 * name resolution, and bulk activation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Application.MultiTenancy.Dto;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.MultiTenancy
{
    public interface ITenantService : IApplicationService, ITransientDependency
    {
        QueryResult<TenantDto> GetTenants(IQueryOptions<TenantDto, int> queryOptions);

        Task<TenantDto> GetByIdAsync(int tenantId);

        /// <summary>
        /// setNullUserForAudit is passed with the tenant data during registration.
        /// </summary>
        Task<TenantDto> RegisterTenantAsync(TenantDto input, bool setNullUserForAudit);

        Task UpdateAsync(TenantDto input);

        Task DeleteAsync(int tenantId);

        string ResolveLoginTenancyName(string loginTenancyName);

        /// <summary>
        /// Sets one active flag on every listed tenant id.
        /// </summary>
        Task SetActiveAsync(IEnumerable<int> tenantIds, bool active);
    }
}
