/*
 * Persistence contract used by Auditor.Commit, which calls InsertInfo once to obtain an id and
 * then UpdateInfo on later commits.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Application.Reports;
using UiPath.Core.Audit;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IAuditStore
    {
        long InsertInfo(AuditorInfo auditInfo);

        /// <summary>
        /// Writes entries under the id returned by InsertInfo, so the info record must exist first.
        /// </summary>
        void InsertEntries(IEnumerable<AuditorEntry> entries, long infoId);

        void UpdateInfo(AuditorInfo auditInfo);

        QueryResult<AuditLogDto> FindAll(IQueryOptions<AuditLogDto, long> queryOptions);

        Task<QueryResult<AuditLogEntityDto>> FindEntriesAsync(long auditLogId);

        /// <summary>
        /// Streams the matching audit logs through the export writer into the given stream and
        /// honors cancellation.
        /// </summary>
        Task Export(IExportWriter<AuditLogDto> exportWriter, IQueryOptions<AuditLogDto, long> queryOptions, Stream stream, CancellationToken cancellationToken);
    }
}
