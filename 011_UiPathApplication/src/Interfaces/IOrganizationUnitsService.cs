/*
 * Organization unit contract: CRUD by long id and paged queries; counts come from
 * ICountStatService.
 */
using System.Threading.Tasks;
using UiPath.Application.Dto.OrganizationUnits;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IOrganizationUnitsService : IAuditedService<long>, ICountStatService
    {
        Task<OrganizationUnitDto> CreateAsync(OrganizationUnitDto dto);

        Task UpdateAsync(OrganizationUnitDto dto);

        Task DeleteAsync(long id);

        QueryResult<OrganizationUnitDto> FindAll(IQueryOptions<OrganizationUnitDto, long> queryOption);
    }
}
