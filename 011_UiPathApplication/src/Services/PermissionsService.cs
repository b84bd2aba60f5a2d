/*
 * Lists permissions from the authorization provider that apply to the host side. When organization
 * units are disabled in configuration, it hides those whose names contain the units root name.
 */
namespace UiPath.Application.Services
{
    using System.Linq;

    using Abp.Authorization;
    using Abp.MultiTenancy;

    using AutoMapper.QueryableExtensions;

    using UiPath.Application.Dto;
    using UiPath.Application.Interfaces;
    using UiPath.Application.Dto.Permissions;
    using UiPath.Authorization;
    using UiPath.Core;
    using UiPath.Core.Model.Query;

    using IQueryResult = Core.Model.QueryResult<Dto.Permissions.PermissionDto>;

    /// <summary>
    /// Provides methods for accessing business logic layer regarding permissions.
    /// </summary>
    public class PermissionsService : UiPathAppServiceBase, IPermissionsService
    {
        /// <summary>
        /// Matched as a substring, so any permission name containing this text anywhere is hidden
        /// while organization units are disabled.
        /// </summary>
        private const string OrganizationUnitPermissionsRootName = "Units";

        /// <inheritdoc/>
        public IQueryResult FindAll(IQueryOptions<PermissionDto, long> queryOptions)
        {
            var query = PermissionFinder.GetAllPermissions(new UiPathAuthorizationProvider())
                .Where(p => p.MultiTenancySides.HasFlag(MultiTenancySides.Host)
                            && (ConfigurationReader.IsOrganizationUnitEnabled || !p.Name.Contains(OrganizationUnitPermissionsRootName))).AsQueryable().ProjectTo<PermissionDto>();

            // Counted before ApplyTo, so the count covers every matching permission, not one page.
            var count = queryOptions.GetCount(query);

            return new IQueryResult(queryOptions.ApplyTo(query), count);
        }
    }
}
