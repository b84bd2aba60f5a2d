using System;
using System.Linq;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using UiPath.Core.Interfaces;
using UiPath.Core.Model;

namespace UiPath.Core.Services
{
    /// <summary>
    /// The process schedules and their cron triggers in the scheduler.
    /// </summary>
    public class ProcessSchedulesManager : DomainService
    {
        private readonly IRepository<UiProcessSchedule, long> _repository;
        private readonly IRecurringJobManager _recurringJobManager;

        public ProcessSchedulesManager(IRepository<UiProcessSchedule, long> repository, IRecurringJobManager recurringJobManager)
        {
            _repository = repository;
            _recurringJobManager = recurringJobManager;
        }

        public IQueryable<UiProcessSchedule> FindAll() => _repository.GetAll();

        /// <summary>
        /// The next time the cron expression fires in the schedule's time zone (UTC when none), or null.
        /// </summary>
        public DateTime? GetCronNextOccurence(string cronExpression, string timeZoneId)
            => _recurringJobManager.GetCronNextOccurence(cronExpression, string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
    }
}
