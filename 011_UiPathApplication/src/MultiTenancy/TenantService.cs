/*
 * Administers tenants: it lists, reads, updates, registers, activates and deletes them. Reads and
 * deletions lift the tenant data filters, so lookups are not narrowed to the caller's tenant.
 * Registration runs in its own new unit of work and saves after each step, so the generated ids
 * exist before later steps use them. Deactivation and deletion both end in
 * LogoutTenantUsersAndRobots, which resets user security stamps and the robot authentication cache
 * for the affected tenant.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Transactions;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Organizations;
using UiPath.Application.Dto.Factory;
using UiPath.Application.MultiTenancy.Dto;
using Abp.UI;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Exceptions;
using UiPath.Core.Helpers;
using UiPath.Core.Model;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Users;
using UiPath.Core.Services;
using UiPath.Core.Services.Authorization.Roles;
using UiPath.Core.Services.OrganizationUnits;
using UiPath.Core.Services.Users;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Abp.Application.Services;
using Abp.Domain.Uow;
using Abp.Dependency;
using Abp.Linq.Extensions;
using UiPath.Application.Resources;
using UiPath.Core;

namespace UiPath.Application.MultiTenancy
{
    public class TenantService : UiPathAppServiceBase, ITenantService
    {
        private readonly RoleManager _roleManager;
        private readonly UserManager _userManager;
        private readonly OrganizationUnitsManager _organizationUnitsManager;
        private readonly RobotsManager _robotsManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IAuditorProvider _auditorProvider;

        public TenantService(
            RoleManager roleManager, 
            UserManager userManager,
            IUnitOfWorkManager unitOfWorkManager,
            OrganizationUnitsManager organizationUnitsManager,
            RobotsManager robotsManager,
            IAuditorProvider auditorProvider
            )
        {
            _roleManager = roleManager;
            _userManager = userManager;
            _unitOfWorkManager = unitOfWorkManager;
            _organizationUnitsManager = organizationUnitsManager;
            _robotsManager = robotsManager;
            _auditorProvider = auditorProvider;
        }

        /// <summary>
        /// One projected query, built with the expand properties from queryOptions, feeds both
        /// GetList and GetCount, so the page and the total come from the same source.
        /// </summary>
        public QueryResult<TenantDto> GetTenants(Core.Model.Query.IQueryOptions<TenantDto, int> queryOptions)
        {
            // Lifts the MayHaveTenant filter for this block only, so results are not restricted to
            // the current session's tenant.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                var queryExpand = TenantManager
                    .GetAll()
                    .ProjectTo<TenantDto>(null, queryOptions.GetExpandProperties());

                var entityList = queryOptions.GetList(queryExpand);
                var entityCount = queryOptions.GetCount(queryExpand);

                return new QueryResult<TenantDto>(entityList, entityCount);
            }
        }

        public async Task<TenantDto> GetByIdAsync(int tenantId)
        {
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                var tenant = await TenantManager.GetByIdAsync(tenantId);
                return ModelFactory.CreateModelFor(tenant);
            }
        }

        /// <summary>
        /// Order matters here: the tenant is first saved as inactive, then its users and robots are
        /// logged out, and only then is it deleted. Both tenant filters are off, so the lookup
        /// crosses tenant scopes.
        /// </summary>
        public async Task DeleteAsync(int tenantId)
        {
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            {
                var tenant = await TenantManager.GetByIdAsync(tenantId);

                tenant.IsActive = false;
                await TenantManager.UpdateAsync(tenant);

                await LogoutTenantUsersAndRobots(tenant);
                await TenantManager.DeleteAsync(tenant);
            }
        }

        public async Task<TenantDto> RegisterTenantAsync(TenantDto input, bool setNullUserForAudit)
        {
            var tenant = new UiTenant
            {
                TenancyName = input.Name,
                Name = input.Name
            };

            // The password is validated before the unit of work starts, so a rejected password
            // fails before anything is written.
            await UserManager.ValidatePasswordAsync(input.AdminPassword);
            
            // RequiresNew opens a transaction separate from any caller's. If CheckErrors or any
            // other step throws, CompleteAsync is never reached and nothing is committed.
            using (var uow = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
            {
                CheckErrors(await TenantManager.CreateAsync(tenant));
                // Saving here assigns tenant.Id, which every following step needs.
                await _unitOfWorkManager.Current.SaveChangesAsync();

                // Points the MayHaveTenant filter at the new tenant, so the role query below sees
                // that tenant's roles rather than the caller's.
                _unitOfWorkManager.Current.SetFilterParameter("MayHaveTenant", "tenantId", tenant.Id);
                TenantManager.AddRoles(tenant.Id);
                await _unitOfWorkManager.Current.SaveChangesAsync();

                // Single throws unless exactly one visible role is named Administrator.
                var adminRole = _roleManager.Roles.Single(r => r.Name == "Administrator");
                var adminUser = UiUser.CreateTenantAdminUser(
                    tenant.Id,
                    input.AdminEmailAddress,
                    input.AdminPassword,
                    input.AdminName,
                    input.AdminSurname);
                CheckErrors(await _userManager.CreateAsync(adminUser));
                // The user must be saved to receive an Id before AddToRoleAsync can reference it.
                await _unitOfWorkManager.Current.SaveChangesAsync();

                CheckErrors(await _userManager.AddToRoleAsync(adminUser.Id, adminRole.Name));
                await _unitOfWorkManager.Current.SaveChangesAsync();

                // From here to the end of the scope the unit of work runs as the new tenant, since
                // no using block restores the earlier value.
                _unitOfWorkManager.Current.SetTenantId(tenant.Id);

                var organizationUnit = new OrganizationUnit()
                {
                    DisplayName = "Default",
                    TenantId = tenant.Id
                };
                await _organizationUnitsManager.CreateAsync(organizationUnit);

                // Saving gives the organization unit an Id before the admin user is linked to it.
                await _unitOfWorkManager.Current.SaveChangesAsync();
                await _userManager.AddToOrganizationUnitAsync(adminUser, organizationUnit);

                // The logging index is the tenancy name in lower case; for example, "Acme" becomes
                // "acme".
                await SettingManager.ChangeSettingForTenantAsync(tenant.Id, "LoggingIndex", tenant.TenancyName.ToLower());

                _auditorProvider.SetTenantIdToNull();
                
                // When setNullUserForAudit is true, the audit entry records no user as well as no
                // tenant.
                if (setNullUserForAudit) _auditorProvider.SetUserIdToNull();

                await uow.CompleteAsync();
                return ModelFactory.CreateModelFor(tenant);
            }
        }

        /// <summary>
        /// Unlike the other lookups, the tenant filters stay on here. A null from FindByIdAsync
        /// becomes a NotFoundException; otherwise AutoMapper copies the DTO onto the loaded entity
        /// before it is saved.
        /// </summary>
        public async Task UpdateAsync(TenantDto input)
        {
            var tenant = await TenantManager.FindByIdAsync(input.Id);

            if (tenant == null)
            {
                throw new NotFoundException(L(Messages.EntityDoesNotExist, "Tenant"));
            }

            Mapper.Map(input, tenant);

            await TenantManager.UpdateAsync(tenant);
        }


        public string ResolveLoginTenancyName(string loginTenancyName)
        {
            return TenantManager.ResolveLoginTenancyName(loginTenancyName);
        }

        /// <summary>
        /// Each id is loaded and saved with the new state, and its users and robots are logged out
        /// only when deactivating. An empty list does nothing, and a repeated id is processed
        /// again.
        /// </summary>
        public async Task SetActiveAsync(System.Collections.Generic.IEnumerable<int> tenantIds, bool active)
        {
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            {
                foreach (var tenantId in tenantIds)
                {
                    var tenant = await TenantManager.GetByIdAsync(tenantId);

                    tenant.IsActive = active;
                    await TenantManager.UpdateAsync(tenant);

                    if (!tenant.IsActive)
                    {
                        await LogoutTenantUsersAndRobots(tenant);
                    }
                }
            }
        }

        /// <summary>
        /// SetTenantId in a using block limits the tenant id to the two reset calls, and the
        /// caller's tenant setting comes back when the block is disposed.
        /// </summary>
        private async Task LogoutTenantUsersAndRobots(UiTenant tenant)
        {
            using (CurrentUnitOfWork.SetTenantId(tenant.Id))
            {
                await _userManager.ResetSecurityStampForTenant(tenant.Id);
                await _robotsManager.ResetAuthenticationCacheForTenant(tenant.Id);
            }
        }
    }
}
