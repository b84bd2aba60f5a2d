/*
 * Read-only contract that returns permissions through paged query options.
 */
using UiPath.Application.Dto.Permissions;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IPermissionsService
    {
        QueryResult<PermissionDto> FindAll(IQueryOptions<PermissionDto, long> queryOptions);
    }
}
