/*
 * Release contract: CRUD, paging with optional select and expand items, changing a release's
 * process version, and listing processes for a robot.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Releases;
using UiPath.Core.Model;

namespace UiPath.Application.Interfaces
{
    public interface IReleasesService : IAuditedService<long>, ICountStatService
    {
        Task<ReleaseDto> CreateAsync(ReleaseDto dto);

        Task DeleteAsync(long id);

        Task UpdateAsync(ReleaseDto dto);

        /// <summary>
        /// selectItems and expandItems default to null when not given.
        /// </summary>
        QueryResult<ReleaseDto> FindAll(string filter, string sortExp, bool ascending, int skip, int take, string[] selectItems = null, string[] expandItems = null);

        Task UpdateToProcessVersion(long entityKey, string processKey);

        Task UpdateToLatestProcessVersion(long entityKey);

        /// <summary>
        /// Reverts the release with this key to its last used process version.
        /// </summary>
        Task RollbackToLastUsedVersion(long entityKey);

        IEnumerable<PublishedProcess> GetAssociatedProcesses(string robotKey);
    }
}
