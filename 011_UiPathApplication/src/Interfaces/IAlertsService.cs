/*
 * Application service contract for alerts: paged queries keyed by Guid, per-user unread counts,
 * marking alerts as read by id, and creating process alerts.
 */
using System;
using System.Collections.Generic;
using Abp;
using Abp.Application.Services;
using Abp.Dependency;
using System.Threading.Tasks;
using UiPath.Application.Dto.Alerts;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IAlertsService : IApplicationService, ITransientDependency
    {
        QueryResult<AlertDto> FindAll(IQueryOptions<AlertDto, Guid> queryOptions);

        /// <summary>
        /// Counts unread alerts for the given user and tenant identifier.
        /// </summary>
        Task<long> GetUnreadCountAsync(UserIdentifier user);

        Task MarkAsReadAsync(IEnumerable<Guid> ids);

        Task<ProcessAlertDto> CreateProcessAlertAsync(ProcessAlertDto processAlertDto);
    }
}
