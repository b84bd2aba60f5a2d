/*
 * Creates, updates, deletes, lists and counts organization units by mapping DTOs to entities
 * through ModelFactory and delegating persistence to OrganizationUnitsManager. The current ABP
 * session supplies the tenant for new units. Updates report the unit's display name and id to the
 * auditor provider when one is present. GetNamePropertyOfDto and CountAsync serve the
 * audited-service and count-statistics interfaces.
 */
namespace UiPath.Application.Services
{
    using System.Threading.Tasks;

    using Abp.Application.Services.Dto;

    using AutoMapper.QueryableExtensions;

    using UiPath.Application.Dto;
    using UiPath.Application.Interfaces;
    using UiPath.Application.Dto.Factory;
    using UiPath.Application.Dto.OrganizationUnits;
    using UiPath.Core.Audit.Interfaces;
    using UiPath.Core.Model.Query;
    using UiPath.Core.Services.OrganizationUnits;

    using IQueryResult = Core.Model.QueryResult<Dto.OrganizationUnits.OrganizationUnitDto>;

    /// <summary>
    /// Implements application logic for organization unit management. 
    /// </summary>
    public class OrganizationUnitsService : UiPathAppServiceBase, IOrganizationUnitsService, IAuditedService<long>, ICountStatService
    {
        private readonly OrganizationUnitsManager _organizationUnitsManager;
        /// <summary>
        /// May be null; every use goes through a null-conditional call, so auditing is skipped
        /// without it.
        /// </summary>
        private readonly IAuditorProvider _auditorProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="OrganizationUnitsService"/> class.
        /// </summary>
        /// <param name="organizationUnitsManager">Manager for entities of type <see cref="Abp.Organizations.OrganizationUnit"/>.</param>
        /// <param name="auditorProvider">Manages and provides the current auditor context.</param>
        public OrganizationUnitsService(OrganizationUnitsManager organizationUnitsManager, IAuditorProvider auditorProvider)
        {
            this._organizationUnitsManager = organizationUnitsManager;
            this._auditorProvider = auditorProvider;
        }

        /// <inheritdoc/>
        public async Task<OrganizationUnitDto> CreateAsync(OrganizationUnitDto dto)
        {
            var entity = ModelFactory.Parse(dto);

            // The tenant always comes from the session and never from the DTO; a host session has
            // no tenant, so the value is null.
            entity.TenantId = this.AbpSession.TenantId;

            await this._organizationUnitsManager.CreateAsync(entity);
            // The unit of work is saved before mapping back, so values assigned by the database on
            // insert appear in the returned DTO.
            await this.UnitOfWorkManager.Current.SaveChangesAsync();

            return ModelFactory.CreateModelFor(entity);
        }

        /// <inheritdoc/>
        public async Task UpdateAsync(OrganizationUnitDto dto)
        {
            // The stored entity is loaded first and the DTO is copied onto it. Only what
            // ModelFactory.Parse maps is overwritten; other columns keep their stored values.
            var dbOrganizationUnit = await this._organizationUnitsManager.GetInstanceAsync(dto.Id);

            ModelFactory.Parse(dto, dbOrganizationUnit);

            await this._organizationUnitsManager.UpdateAsync(dbOrganizationUnit);

            // Audit info is set only after the update call returns, so an update that throws
            // records none.
            this._auditorProvider?.SetCurrentAuditInfo(dbOrganizationUnit.DisplayName, dto.Id);
        }

        /// <inheritdoc/>
        public async Task DeleteAsync(long id)
        {
            await this._organizationUnitsManager.DeleteAsync(id);
        }

        /// <inheritdoc/>
        public IQueryResult FindAll(IQueryOptions<OrganizationUnitDto, long> queryOptions)
        {
            var entityQuery = this._organizationUnitsManager.FindAll().ProjectTo<OrganizationUnitDto>(null, queryOptions.GetExpandProperties());

            var dtos = queryOptions.GetList(entityQuery);

            var count = queryOptions.GetCount(entityQuery);

            return new IQueryResult(dtos, count);
        }

        /// <inheritdoc/>
        public async Task<EntityDto<long>> GetInstanceAsync(long id)
        {
            return ModelFactory.CreateModelFor(await this._organizationUnitsManager.GetInstanceAsync(id));
        }

        /// <inheritdoc/>
        public string GetNamePropertyOfDto()
        {
            // Returns the property name taken from the DisplayName expression, so audit entries
            // label units by display name.
            return Core.Helpers.ExpressionHelpers.GetPropertyName<OrganizationUnitDto, string>(dto => dto.DisplayName);
        }

        /// <inheritdoc/>
        public async Task<long> CountAsync()
        {
            return await this._organizationUnitsManager.CountAsync();
        }
    }
}
