/*
 * Serves releases over OData: single read, paged listing, create, update, delete, and three
 * actions that move a release to another package version, each handing off to IReleasesService.
 * IEnvironmentsService is used only on create, to look for a deployment conflict before
 * CreateAsync runs. The read endpoints first pass their OData options to EnsureValidQuery. The
 * create, update and delete endpoints and the three version actions carry UiAudit attributes
 * naming the audit action.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto.Releases;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;

namespace UiPath.WebApi.OData.Controllers
{
    [RequireOrganizationUnit]
    public class ReleasesController : BaseODataController
    {
        private readonly IReleasesService _releasesService;
        private readonly IEnvironmentsService _environmentsService;

        public ReleasesController(IReleasesService releasesService, IEnvironmentsService environmentsService)
        {
            _releasesService = releasesService;
            _environmentsService = environmentsService;
        }

        [HttpGet]
        [ResponseType(typeof(ReleaseDto))]
        [UiPathApiAuthorize("Processes.View")]
        public async Task<IHttpActionResult> Get([FromODataUri] long key, ODataQueryOptions<ReleaseDto> queryOptions)
        {
            // The options are validated before the lookup and applied to the fetched instance
            // afterwards.
            EnsureValidQuery(queryOptions);
            var release = await _releasesService.GetInstanceAsync(key) as ReleaseDto;
            queryOptions.ApplyTo(release, new ODataQuerySettings());
            return Ok(release);
        }

        [UiPathApiAuthorize("Processes.View")]
        [ResponseType(typeof(PageResult<ReleaseDto>))]
        public PageResult<ReleaseDto> GetReleases(ODataQueryOptions<ReleaseDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);
            // Extract splits the OData options into search text, sort column and direction, skip
            // and take, and select and expand lists. FindAll takes them as separate arguments, and
            // the returned page data then goes to PreserveOdataExpandMembers.
            var containsInfo = queryOptions.Extract();
            var releasesCollection = _releasesService.FindAll(containsInfo.ContainsSearchString,
                containsInfo.SortExpression, containsInfo.SortAscending, containsInfo.Skip, containsInfo.Take, containsInfo.SelectItems, containsInfo.ExpandItems);
            PreserveOdataExpandMembers(queryOptions, releasesCollection.Data);
            return releasesCollection.ToPageResult();
        }

        [UiPathApiAuthorize("Processes.Create")]
        [ResponseType(typeof(ReleaseDto))]        
        [UiAudit(Component = AuditComponent.Releases, Action = AuditAction.Add)]
        [HttpPost]
        public async Task<IHttpActionResult> Post(ReleaseDto release)
        {
            // The conflict check must come before the ModelState test. It reports a conflict only
            // as a model error, so a conflicting deployment makes IsValid false and the request
            // ends in 400 without CreateAsync being called.
            CheckForDeploymentConflicts(release.ProcessKey, release.EnvironmentId);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // release is replaced by what CreateAsync returns, so the 201 response carries the
            // service's object, not the posted one.
            release = await _releasesService.CreateAsync(release);

            return Created(release);
        }

        [UiPathApiAuthorize("Processes.Edit")]
        [ResponseType(typeof(ReleaseDto))]        
        [UiAudit(Component = AuditComponent.Releases, Action = AuditAction.Update)]
        [HttpPut]
        [ValidateModel]
        public async Task<IHttpActionResult> Put([FromODataUri] long key, ReleaseDto release)
        {
            await _releasesService.UpdateAsync(release);

            return Ok();
        }

        [UiPathApiAuthorize("Processes.Edit")]
        [ResponseType(typeof(long))]        
        [UiAudit(Component = AuditComponent.Releases, Action = AuditAction.Update)]
        [HttpPost]
        public async Task<IHttpActionResult> UpdateToSpecificPackageVersion([FromODataUri] long key, ODataActionParameters specificPackageParameters)
        {
            // The "packageVersion" entry must be present or the indexer throws. Its value is
            // turned into text with ToString and passed with the release key.
            var packageVersion = specificPackageParameters["packageVersion"].ToString();

            await _releasesService.UpdateToProcessVersion(key, packageVersion);
            // Each of the three version actions answers 200 with the release key as the body.
            return Ok(key);
        }

        [UiPathApiAuthorize("Processes.Edit")]
        [ResponseType(typeof(long))]        
        [UiAudit(Component = AuditComponent.Releases, Action = AuditAction.Update)]
        [HttpPost]
        public async Task<IHttpActionResult> UpdateToLatestPackageVersion([FromODataUri] long key)
        {
            await _releasesService.UpdateToLatestProcessVersion(key);
            return Ok(key);
        }

        [UiPathApiAuthorize("Processes.Edit")]
        [ResponseType(typeof(long))]
        [UiAudit(Component = AuditComponent.Releases, Action = AuditAction.Update)]
        [HttpPost]
        public async Task<IHttpActionResult> RollbackToPreviousReleaseVersion([FromODataUri] long key)
        {
            await _releasesService.RollbackToLastUsedVersion(key);
            return Ok(key);
        }

        [UiPathApiAuthorize("Processes.Delete")]
        [ResponseType(typeof(void))]        
        [UiAudit(Component = AuditComponent.Releases, Action = AuditAction.Delete)]
        [HttpDelete]
        [ValidateModel]
        public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            // The response is built with the base controller's Deleted helper once DeleteAsync
            // completes.
            await _releasesService.DeleteAsync(key);

            return Deleted();
        }

        /// <summary>
        /// Adds a model error under "Deployment conflict" that names processKey when the
        /// environment service reports a conflict for that process and environment. It returns
        /// nothing, so callers must check ModelState afterwards.
        /// </summary>
        private void CheckForDeploymentConflicts(string processKey, long environmentId)
        {
            if (_environmentsService.HasDeploymentConflicts(processKey, environmentId))
                ModelState.AddModelError("Deployment conflict",
                    string.Format("Make sure that {0} is not already deployed on one of the robots from this environment", processKey));
        }
    }
}
