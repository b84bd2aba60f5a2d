/*
 * Queue processing statistics: records for the last hour or last N days, and paged processing
 * status.
 */
using System.Collections.Generic;
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Application.Dto.Queues;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;

namespace UiPath.Application.Interfaces
{
    public interface IQueueProcessingDataService : IApplicationService, ITransientDependency
    {
        /// <summary>
        /// queueDefinitionId defaults to 0 when no queue is specified.
        /// </summary>
        IEnumerable<QueueProcessingRecordDto> GetLastHourStats(long queueDefinitionId = 0);

        IEnumerable<QueueProcessingRecordDto> GetLastDaysStats(int daysNo, long queueDefinitionId = 0);

        QueryResult<QueueProcessingStatus> GetProcessingStatus(string containsFilter, string sortExpression, bool ascending, int skip, int take);
    }
}
