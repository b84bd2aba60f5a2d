/*
 * Specializes the entity manager for organization units. Creation gives each unit a hierarchical
 * code taken from its siblings or its parent before the insert. Deletion raises a
 * BadRequestException while the repository reports dependent entities.
 */
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.Organizations;
using UiPath.Core.Exceptions;
using UiPath.Core.Interfaces.Repositories;

namespace UiPath.Core.Services.OrganizationUnits
{
    /// <summary>
    /// Organization units; one still holding entities cannot be deleted.
    /// </summary>
    public class OrganizationUnitsManager : EntityManager<OrganizationUnit>
    {
        private readonly IOrganizationUnitsRepository _organizationUnitsRepository;

        public OrganizationUnitsManager(IOrganizationUnitsRepository repository)
            : base(repository)
        {
            _organizationUnitsRepository = repository;
        }

        /// <summary>
        /// As ABP's organization unit manager: the code follows the last sibling's, or is the parent's first child's.
        /// </summary>
        public override async Task<OrganizationUnit> CreateAsync(OrganizationUnit entity)
        {
            // Siblings share ParentId, which is null for root units. Sorting by Code descending
            // puts the greatest code first, and the next code is derived from it.
            var lastSibling = await FindAll().Where(ou => ou.ParentId == entity.ParentId).OrderByDescending(ou => ou.Code).FirstOrDefaultAsync();
            // The parent is read only for a child unit; root units have no parent code. The parent
            // code is used only when no sibling exists.
            var parentCode = entity.ParentId == null ? null : (await GetInstanceAsync(entity.ParentId.Value)).Code;
            entity.Code = lastSibling != null ? OrganizationUnit.CalculateNextCode(lastSibling.Code) : OrganizationUnit.AppendCode(parentCode, OrganizationUnit.CreateCode(1));
            return await base.CreateAsync(entity);
        }

        public override async Task DeleteAsync(long id)
        {
            // The dependency check runs before the base delete loads the unit, so a refused delete
            // touches nothing.
            if (await _organizationUnitsRepository.HasDependentEntitiesAsync(id))
            {
                throw new BadRequestException("The organization unit still has entities.");
            }

            await base.DeleteAsync(id);
        }
    }
}
