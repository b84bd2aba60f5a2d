/*
 * Exposes create, read, update, enable/disable, delete and count operations for process schedules,
 * delegating storage to the schedules manager and checking referenced releases through the
 * releases manager. Create and update both run the cron trigger check and the release check before
 * any data is parsed or saved. Listing projects schedules to DTOs and then computes each one's
 * next run from its cron expression and time zone. Enabling several schedules at once skips those
 * whose release fails validation and reports that through the returned flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.UI;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using CronExpressionDescriptor;
using UiPath.Application.Extensions;
using UiPath.Application.Resources;
using UiPath.Core;
using UiPath.Core.Services;
using UiPath.Core.Exceptions;
using UiPath.Core.Model;
using UiPath.Application.Interfaces;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Model.Query;
using UiPath.Core.Extensions;
using UiPath.Core.Helpers;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Factory;

namespace UiPath.Application.Services
{
    public class ProcessSchedulesService : UiPathAppServiceBase, IProcessSchedulesService, IAuditedService<long>, ICountStatService
    {
        private readonly ProcessSchedulesManager _schedulesManager;
        private readonly ReleasesManager _releasesManager;
        private readonly IAuditorProvider _auditorProvider;

        public ProcessSchedulesService(ProcessSchedulesManager schedulesManager, ReleasesManager releasesManager, IAuditorProvider auditorProvider)
        {
            _schedulesManager = schedulesManager;
            _releasesManager = releasesManager;
            _auditorProvider = auditorProvider;
        }

        /// <summary>
        /// The page comes from GetList and the total from GetCount on the same projected query, so
        /// the next-occurrence step touches only the loaded page.
        /// </summary>
        public QueryResult<ProcessScheduleDto> FindAll(IQueryOptions<ProcessScheduleDto, long> queryOptions)
        {
            var query = _schedulesManager.FindAll().ProjectTo<ProcessScheduleDto>(null, queryOptions.GetExpandProperties());

            var result = queryOptions.GetList(query);
            // set next occurence
            result.ForEach(SetNextOccurence);
            var total = queryOptions.GetCount(query);
            return new QueryResult<ProcessScheduleDto>(result, total);
        }

        /// <summary>
        /// The entity is turned into a DTO by the model factory and returned typed as
        /// EntityDto&lt;long&gt;.
        /// </summary>
        public async Task<EntityDto<long>> GetInstanceAsync(long id)
        {
            return ModelFactory.CreateModelFor(await _schedulesManager.GetInstanceAsync(id));
        }

        /// <summary>
        /// The order matters: an invalid trigger is rejected before the release is checked or the
        /// DTO is parsed.
        /// </summary>
        public async Task<ProcessScheduleDto> CreateAsync(ProcessScheduleDto processScheduleDto)
        {
            if (!IsValidCron(processScheduleDto))
            {
                throw new BadRequestException(L(Messages.InvalidTrigger));
            }
            _releasesManager.ValidateReleaseAndProcessExistence(processScheduleDto.ReleaseId);
            var modelWithReleaseAndEnvRobots = ModelFactory.Parse(processScheduleDto);
            // New schedules are always enabled, whatever Enabled the DTO carries.
            modelWithReleaseAndEnvRobots.Enabled = true;
            var scheduleWithRobots = await _schedulesManager.CreateAsync(modelWithReleaseAndEnvRobots);
            return ModelFactory.CreateModelFor(scheduleWithRobots);
        }

        /// <summary>
        /// Returns an empty list when the id matches no schedule or the schedule has no executor
        /// robots.
        /// </summary>
        public async Task<IList<long>> GetRobotIdsForSchedule(long scheduleId)
        {
            var scheduleRobots = await _schedulesManager.ExecuteQueryAsync(_schedulesManager.FindAll()
                .Where(s => s.Id == scheduleId)
                .SelectMany(s => s.ExecutorRobots)
                .Select(r => r.Id));

            return scheduleRobots;
        }

        public async Task UpdateAsync(ProcessScheduleDto processScheduleDto)
        {
            if (!IsValidCron(processScheduleDto))
            {
                throw new BadRequestException(L(Messages.InvalidTrigger));
            }
            _releasesManager.ValidateReleaseAndProcessExistence(processScheduleDto.ReleaseId);
            // ExecutorRobots is included so that Parse can merge the DTO into the stored schedule
            // together with its robot set.
            var originalSchedule = await _schedulesManager.GetInstanceAsync(processScheduleDto.Id, new[] { "ExecutorRobots" });
            var schedule = ModelFactory.Parse(processScheduleDto, originalSchedule);
            //parse enabled state 
            schedule.Enabled = processScheduleDto.Enabled;
            await _schedulesManager.UpdateAsync(schedule);
            // Audit info is recorded only after the update succeeds, and only when an auditor
            // provider is present.
            _auditorProvider?.SetCurrentAuditInfo(processScheduleDto.Name, processScheduleDto.Id);
        }

        /// <summary>
        /// Disabling never checks releases; enabling filters out schedules whose release fails
        /// validation. For example, ids {1,2,3} with 2 invalid enables 1 and 3 and returns false;
        /// if every id is invalid, the manager is still called with an empty array.
        /// </summary>
        public async Task<bool> SetEnabledAsync(long[] scheduleIds, bool enabled)
        {
            var result = true;
            if (enabled)
            {
                var invalidScheduleIds = await GetIdsOfSchedulesWithReleaseIssues(scheduleIds);
                if (invalidScheduleIds.Any())
                {
                    result = false;
                    scheduleIds = scheduleIds.Where(x => !invalidScheduleIds.Contains(x)).ToArray();
                }
            }
            await _schedulesManager.SetEnabledAsync(scheduleIds, enabled);
            return result;
        }

        public async Task DeleteAsync(long id)
        {
            await _schedulesManager.DeleteAsync(id);
        }

        public async Task<long> CountAsync()
        {
            return await _schedulesManager.CountAsync();
        }

        public string GetNamePropertyOfDto()
        {
            return ExpressionHelpers.GetPropertyName((ProcessScheduleDto dto) => dto.Name);
        }

        /// <summary>
        /// A trigger that CronExpressionDescriptor cannot describe is logged and thrown as
        /// BadRequestException, so this returns false only for a zero interval. The word after the
        /// first "every " (6 characters skipped) is read: "every 0 minutes" gives "0" and is
        /// rejected, while "every 5 minutes" passes.
        /// </summary>
        private bool IsValidCron(ProcessScheduleDto schedule)
        {
            string descriptor;
            try
            {
                descriptor = ExpressionDescriptor.GetDescription(schedule.StartProcessCron).ToLower();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex.GetBaseException());
                throw new BadRequestException(ex.Message, ex.GetBaseException().ToString());
            }
            var everyIdx = descriptor.IndexOf("every", StringComparison.Ordinal);
            if (everyIdx > -1)
            {
                var value = descriptor.Substring(everyIdx + 6).Split(' ')[0];
                if (new[] { "00", "0" }.Contains(value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Disabled schedules, and enabled ones with no upcoming occurrence, get a null next run.
        /// </summary>
        private void SetNextOccurence(ProcessScheduleDto s)
        {
            if (s.Enabled)
            {
                var nextOccurence = _schedulesManager.GetCronNextOccurence(s.StartProcessCron, s.TimeZoneId);
                if (nextOccurence.HasValue)
                {
                    s.StartProcessNextOccurrence = nextOccurence;
                }
                else
                {
                    s.StartProcessNextOccurrence = null;
                }
            }
            else
            {
                s.StartProcessNextOccurrence = null;
            }
        }

        /// <summary>
        /// Ids that match no stored schedule are not reported. Only UserFriendlyException marks a
        /// schedule invalid; any other exception from validation propagates to the caller.
        /// </summary>
        private async Task<long[]> GetIdsOfSchedulesWithReleaseIssues(long[] scheduleIds)
        {
            var invalidScheduleIds = new List<long>();
            var schedules = await _schedulesManager.ExecuteQueryAsync(_schedulesManager.FindAll()
                .Where(s => scheduleIds.Contains(s.Id)));
            foreach (var schedule in schedules)
            {
                try
                {
                    _releasesManager.ValidateReleaseAndProcessExistence(schedule.ReleaseId);
                }
                catch (UserFriendlyException ex)
                {
                    Logger.Error(ex);
                    invalidScheduleIds.Add(schedule.Id);
                }
            }
            return invalidScheduleIds.ToArray();
        }
    }
}
