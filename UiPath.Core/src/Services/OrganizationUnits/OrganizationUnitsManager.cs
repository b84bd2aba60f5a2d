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

        public override async Task DeleteAsync(long id)
        {
            if (await _organizationUnitsRepository.HasDependentEntitiesAsync(id))
            {
                throw new BadRequestException("The organization unit still has entities.");
            }

            await base.DeleteAsync(id);
        }
    }
}
