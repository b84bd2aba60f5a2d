/*
 * Role contract keyed by int ids: CRUD and filtered, sorted paging with skip and take counts.
 */
using System.Threading.Tasks;
using UiPath.Application.Dto.Roles;
using UiPath.Application.Interfaces;
using UiPath.Core.Model;

namespace UiPath.Application.Roles
{
    public interface IRoleService : IAuditedService<int>
    {
        Task UpdateAsync(RoleDto input);

        Task<RoleDto> CreateAsync(RoleDto input);

        Task DeleteAsync(int id);

        QueryResult<RoleDto> FindAll(string filter, string sortExpression, bool ascending, int skipCount, int takeCount);
    }
}
