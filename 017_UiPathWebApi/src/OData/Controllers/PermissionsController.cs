/*
 * Serves a read-only OData listing of permissions. EnsureValidQuery runs first, then the
 * permissions service queries through a UIODataQueryOptions wrapper with long keys,
 * PreserveOdataExpandMembers is applied to the page data, and ToPageResult converts the result.
 */
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto.Permissions;
using UiPath.Application.Interfaces;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    public class PermissionsController : BaseODataController
    {
        private readonly IPermissionsService _permissionsService;

        public PermissionsController(IPermissionsService permissionsService)
        {
            _permissionsService = permissionsService;
        }

        [ResponseType(typeof(PageResult<PermissionDto>))]
        public PageResult<PermissionDto> GetPermissions(ODataQueryOptions<PermissionDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);
            var result = _permissionsService.FindAll(new UIODataQueryOptions<PermissionDto, long>(queryOptions));
            // The generic arguments are spelled out here, naming long as the key type.
            PreserveOdataExpandMembers<PermissionDto, long>(queryOptions, result.Data);

            return result.ToPageResult();
        }
    }
}
