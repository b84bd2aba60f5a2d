/*
 * Exposes packaged processes over OData: a paged listing, the versions of one process, deletion of
 * one version or of every inactive version, and package upload. The listing actions do not use the
 * generic query wrapper seen in other controllers. Instead they call Extract on the OData options
 * and pass the search text, sort and paging values to the processes service as separate arguments.
 * Process keys are strings, and a colon in a delete key marks it as naming a single version.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    public class ProcessesController : BaseODataController
    {
        private readonly IProcessesService _processesService;

        public ProcessesController(IProcessesService processesService)
        {
            _processesService = processesService;
        }

        [UiPathApiAuthorize(new[] { "Packages.View" })]
        [ResponseType(typeof(PageResult<ProcessDto>))]
        public PageResult<ProcessDto> GetProcesses(ODataQueryOptions<ProcessDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            var queryOptionsExtracted = queryOptions.Extract<ProcessDto>();

            // Skip and page size come from the raw $skip and $top options and fall back to 0 when
            // either is missing, while the search and sort values come from the extracted options.
            var result = _processesService.FindFiltered(
                containsFilter: queryOptionsExtracted.ContainsSearchString,
                sortExpression: queryOptionsExtracted.SortExpression,
                ascending: queryOptionsExtracted.SortAscending,
                skip: queryOptions.Skip?.Value ?? 0,
                pageSize: queryOptions.Top?.Value ?? 0
            );

            // String is named as the key type, matching the string process keys.
            PreserveOdataExpandMembers<ProcessDto, string>(queryOptions, result.Data);
            
            return result.ToPageResult();
        }

        [UiPathApiAuthorize(new[] { "Packages.View" })]
        [ResponseType(typeof(PageResult<ProcessDto>))]
        public PageResult<ProcessDto> GetProcessVersions([FromODataUri] string processId, ODataQueryOptions<ProcessDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            var queryOptionsExtracted = queryOptions.Extract<ProcessDto>();

            // Paging here uses the extracted Skip and Take rather than the raw options, and no
            // expand members are preserved for this result.
            var result = _processesService.GetPackageVersions(processId, queryOptionsExtracted.SortAscending, queryOptionsExtracted.Skip, queryOptionsExtracted.Take);

            return result.ToPageResult();
        }

        [HttpDelete]
        [UiPathApiAuthorize(new[] { "Packages.Delete" })]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Processes, Action = AuditAction.Delete, PersistWithoutChanges = true)]
        public async Task<IHttpActionResult> Delete([FromODataUri] string key)
        {
            // A key with no colon names a whole process, and each inactive version is deleted in
            // turn. For example, key "Invoice" with inactive versions 1.0.0 and 1.1.0 deletes
            // "Invoice:1.0.0" and then "Invoice:1.1.0", while the active version stays.
            if (!key.Contains(":"))
            {
                var allVersions = _processesService.GetPackageVersions(key);
                var ids = allVersions.Data.Where(x => !x.IsActive).Select(x => x.Version.ToString());

                // Deletions are awaited one at a time, so an exception stops the loop and leaves
                // the earlier versions already deleted.
                foreach (var id in ids)
                {
                    await _processesService.DeleteProcess(string.Format("{0}:{1}", key, id));
                }
            }
            else
            {
                // A key containing a colon is passed on unchanged as the single version to delete.
                await _processesService.DeleteProcess(key);
            }

            return Deleted();
        }

        [HttpPost]
        [UiPathApiAuthorize(new[] { "Packages.Create" })]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Processes, Action = AuditAction.Upload, PersistWithoutChanges = true)]
        public IHttpActionResult UploadPackage()
        {
            // Files are read straight from the current HTTP request rather than from a bound
            // parameter, so this action depends on HttpContext.Current being set.
            var files = HttpContext.Current.Request.Files;
            _processesService.UploadPackage(files);
            return Ok();
        }
    }
}
