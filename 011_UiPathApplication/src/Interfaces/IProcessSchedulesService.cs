/*
 * Process schedule contract: CRUD, paged queries, robot ids per schedule, and bulk enable or
 * disable.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Application.Dto;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IProcessSchedulesService : IAuditedService<long>, ICountStatService
    {
        QueryResult<ProcessScheduleDto> FindAll(IQueryOptions<ProcessScheduleDto, long> queryOptions);

        Task<ProcessScheduleDto> CreateAsync(ProcessScheduleDto processScheduledExecution);

        Task<IList<long>> GetRobotIdsForSchedule(long scheduleId);

        Task DeleteAsync(long id);

        Task UpdateAsync(ProcessScheduleDto scheduledTask);

        /// <summary>
        /// Enables or disables many schedules at once by id and returns a boolean result.
        /// </summary>
        Task<bool> SetEnabledAsync(long[] scheduleIds, bool enabled);
    }
}
