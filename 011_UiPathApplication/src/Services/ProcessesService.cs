/*
 * Wraps ProcessesManager for process package listing, version lookup, deletion, counting and
 * upload, mapping results to ProcessDto through ModelFactory. Listing and version queries pass
 * paging and sort arguments through and keep the manager's total count. Uploads are validated
 * before the package stream reaches the manager.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using Abp.Dependency;
using UiPath.Application.Resources;
using UiPath.Core.Exceptions;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Interfaces;
using UiPath.Core.Model;
using UiPath.Core.Services;

namespace UiPath.Application.Services
{
    public class ProcessesService : UiPathAppServiceBase, IProcessesService, ITransientDependency, ICountStatService
    {
        private readonly ProcessesManager _processesManager;
        private readonly ReleasesManager _releasesManager;
        private const string allowedFileExtension = ".nupkg";

        public ProcessesService(ProcessesManager processesManager, ReleasesManager releasesManager)
        {
            _processesManager = processesManager;
            _releasesManager = releasesManager;
        }

        public QueryResult<ProcessDto> FindFiltered(string containsFilter, string sortExpression, bool ascending, int skip, int pageSize)
        {
            var result = _processesManager.FindFiltered(containsFilter, sortExpression, ascending, skip, pageSize);
            return new QueryResult<ProcessDto>(result.Data.Select(ModelFactory.CreateModelFor), result.TotalEntitiesNumber);
        }

        /// <summary>
        /// The releases manager is passed along with the process id so the manager can use release
        /// data when building the version list; defaults give descending order from the start with
        /// pageSize 0.
        /// </summary>
        public QueryResult<ProcessDto> GetPackageVersions(string processId, bool ascending = false, int skip = 0, int pageSize = 0)
        {
            var result = _processesManager.GetProcessVersions(processId, _releasesManager, ascending, skip, pageSize);
            return new QueryResult<ProcessDto>(result.Data.Select(ModelFactory.CreateModelFor), result.TotalEntitiesNumber);
        }

        public async Task DeleteProcess(string key)
        {
            // The releases manager is passed along so the manager can consult releases when
            // deleting the process.
            await _processesManager.DeleteProcess(key, _releasesManager);
        }

        public Task<long> CountAsync()
        {
            // The count is computed synchronously and wrapped in a completed task.
            return Task.FromResult(_processesManager.Count());
        }

        public void UploadPackage(HttpFileCollection files)
        {
            ValidateFiles(files);
            // After validation exactly one file is present, so index 0 is the package.
            var processPackage = files[0];
            _processesManager.UploadPackage(processPackage.InputStream);
        }

        /// <summary>
        /// Checks run in order: a missing or empty collection, then more than one file, then the
        /// extension. The extension check uses an exact, case-sensitive string comparison including
        /// the dot, so "app.nupkg" passes while "app.NUPKG" and "app.zip" are rejected.
        /// </summary>
        private void ValidateFiles(HttpFileCollection files)
        {
            if (files == null || files.Count == 0)
            {
                throw new BadRequestException(L(Messages.PackageIsRequired));
            }

            if (files.Count > 1)
            {
                throw new BadRequestException(L(Messages.SinglePackageCanBeUploaded));
            }

            if (Path.GetExtension(files[0].FileName) != allowedFileExtension)
            {
                throw new BadRequestException(L(Messages.OnlySomeExtensionsAllowed, allowedFileExtension));
            }
        }
    }
}
