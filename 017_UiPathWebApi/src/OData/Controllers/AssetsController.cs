/*
 * Serves asset records over OData and hands each request to the injected assets service, then
 * shapes the reply. The list read checks the query and turns it into search, sort and paging
 * values. It returns one page together with a total count. Create, update and delete run under
 * permission and audit attributes and return either the service result or an empty status. A
 * robot-facing lookup returns one asset by name for a given robot id.
 */
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto.Assets;
using UiPath.Application.Interfaces;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.Core.Enums;

namespace UiPath.WebApi.OData.Controllers
{
    [RequireOrganizationUnit]
    public class AssetsController : BaseODataController
    {
        private readonly IAssetsService _assetsService;
        public AssetsController(IAssetsService assetsService)
        {
            _assetsService = assetsService;
        }

        [UiPathApiAuthorize("Assets.View")]
        [ResponseType(typeof(PageResult<AssetDto>))]
        public PageResult<AssetDto> GetAssets(ODataQueryOptions<AssetDto> queryOptions)
        {
            // The check comes first so that only checked options reach Extract and the service
            // call below.
            EnsureValidQuery(queryOptions);
            var options = queryOptions.Extract();

            var queryResult = _assetsService.FindAll(options.ContainsSearchString,
                options.SortExpression, options.SortAscending, options.Skip, options.Take);

            PreserveOdataExpandMembers(queryOptions, queryResult.Data);

            // The page has no next-page link and carries the service's total count, so the client
            // does its own paging; for example, 45 assets with a take of 20 report a count of 45,
            // which makes three pages.
            return new PageResult<AssetDto>(queryResult.Data, null, queryResult.TotalEntitiesNumber);
        }

        [UiPathApiAuthorize("Assets.Create")]
        [ValidateModel]
        [UiAudit(Component = AuditComponent.Assets, Action = AuditAction.Insert)]
        [ResponseType(typeof(AssetDto))]
        public async Task<IHttpActionResult> Post(AssetDto assetDto)
        {
            var result = await _assetsService.CreateAsync(assetDto);
            return Created(result);
        }

        [UiPathApiAuthorize("Assets.Edit")]
        [ValidateModel]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Assets, Action = AuditAction.Update)]
        public async Task<IHttpActionResult> Put([FromODataUri] long key, AssetDto assetDto)
        {
            // Only the DTO reaches the service and the key from the URI is not passed on, so the
            // record to update is picked from what assetDto carries.
            await _assetsService.UpdateAsync(assetDto);
            return Ok();
        }

        [UiPathApiAuthorize("Assets.Delete")]
        [ValidateModel]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Assets, Action = AuditAction.Delete)]
        public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            await _assetsService.DeleteAsync(key);
            return Deleted();
        }

        [UiPathApiAuthorize("Assets.View")]
        [ResponseType(typeof(RobotAssetDto))]
        public RobotAssetDto GetRobotAsset([FromODataUri] string robotId, [FromODataUri] string assetName)
        {
            // The argument order differs from the route: the service takes the asset name first,
            // then the robot id.
            return _assetsService.GetAssetByNameForRobot(assetName, robotId);
        }
    }
}
