/*
 * Log contract: paged queries, writing one JSON message or many string entries, and exporting
 * through a writer to a stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using Newtonsoft.Json.Linq;
using UiPath.Application.Dto;
using UiPath.Application.Reports;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface ILogsService : IApplicationService, ITransientDependency
    {
        QueryResult<LogDto> FindAll(IQueryOptions<LogDto, long> queryOption);

        void WriteLog(JObject logMessage);

        /// <summary>
        /// Takes raw string entries synchronously with a cancellation token, unlike WriteLog, which
        /// takes a parsed JObject.
        /// </summary>
        void WriteLogs(IEnumerable<string> logEntries, CancellationToken cancellationToken);

        Task Export(IExportWriter<LogDto> exportWriter, IQueryOptions<LogDto, long> queryOptions, Stream stream, CancellationToken cancellationToken);
    }
}
