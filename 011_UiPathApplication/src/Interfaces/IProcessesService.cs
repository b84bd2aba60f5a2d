/*
 * Process package contract: filtered paging, version listing for one process, deletion by key, and
 * upload from HTTP files.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Application.Dto;
using UiPath.Core.Model;

namespace UiPath.Application.Interfaces
{
    public interface IProcessesService : IApplicationService, ITransientDependency, ICountStatService
    {
        QueryResult<ProcessDto> FindFiltered(string containsFilter, string sortExpression, bool ascending, int skip, int pageSize);

        /// <summary>
        /// The defaults give descending order, skip 0 and page size 0.
        /// </summary>
        QueryResult<ProcessDto> GetPackageVersions(string processId, bool ascending = false, int skip = 0, int pageSize = 0);

        Task DeleteProcess(string key);

        void UploadPackage(System.Web.HttpFileCollection files);
    }
}
