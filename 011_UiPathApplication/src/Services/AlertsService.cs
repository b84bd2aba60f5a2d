/*
 * Exposes alert operations for the signed-in user by combining AlertsManager, which queries,
 * publishes and marks alerts, with the notification store, which counts unread ones. Listing
 * projects the user's alerts to DTOs, applies the query options, then overlays each alert's
 * per-user state from the matching user notification records. Creating an alert publishes it under
 * the session's tenant and organization unit. No state is kept beyond the two injected
 * collaborators.
 */
using Abp.Application.Services;
using Abp.Notifications;
using AutoMapper.QueryableExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Application.Dto.Alerts;
using UiPath.Application.Interfaces;
using UiPath.Core;
using UiPath.Core.Alerts.Model;
using UiPath.Core.Extensions;
using UiPath.Core.Model.Query;
using UiPath.Core.Services.Alerts;
using Abp.UI;
using UiPath.Core.Services;
using UiPath.Core.Model;
using Abp.Domain.Repositories;
using Abp.Runtime.Session;
using Abp.Timing;

namespace UiPath.Application.Services
{
    public class AlertsService : UiPathAppServiceBase, IAlertsService
    {
        private readonly INotificationStore _notificationStore;
        private readonly AlertsManager _alertsManager;

        public AlertsService(INotificationStore notificationStore, AlertsManager alertsManager)
        {
            _notificationStore = notificationStore;
            _alertsManager = alertsManager;
        }

        public QueryResult<AlertDto> FindAll(IQueryOptions<AlertDto, Guid> queryOptions)
        {
            // UserId.Value throws InvalidOperationException when the session has no user, so an
            // authenticated caller is required.
            var dtos = _alertsManager.FindAllByUserId(AbpSession.UserId.Value)
                    .ProjectTo<AlertDto>(null, queryOptions.GetExpandProperties());

            var dtosList = queryOptions.ApplyTo(dtos).ToList();

            // The count comes from the projection before ApplyTo, so it can report more alerts
            // than dtosList holds.
            var count = queryOptions.GetCount(dtos);

            // Only ids from the current page are looked up, keyed by tenant notification id so
            // each DTO finds its own record.
            var userNotificationsInfo = _alertsManager.GetUserNotificationsByTenantNotificationIds(AbpSession.UserId.Value, dtosList.Select(tn => tn.Id))
            .ToDictionary(tn => tn.TenantNotificationId, tn => tn);

            dtosList.ForEach(dto =>
            {
                dto.CreationTime = Clock.Normalize(dto.CreationTime);
                // Alerts without a user record keep whatever State and UserNotificationId the
                // projection produced.
                if (userNotificationsInfo.ContainsKey(dto.Id))
                {
                    dto.State = userNotificationsInfo[dto.Id].State;
                    dto.UserNotificationId = userNotificationsInfo[dto.Id].Id;
                }
            });
            return new QueryResult<AlertDto>(dtosList, count);
        }

        public async Task<ProcessAlertDto> CreateProcessAlertAsync(ProcessAlertDto processAlertDto)
        {
            var tenantId = AbpSession.GetTenantId();
            // A session without an organization unit publishes under 0.
            long organizationUnitId = AbpSession.GetOrganizationUnitId() ?? 0;
            var notificationData = processAlertDto.ToCustomNotificationData();
            await _alertsManager.PublishAsync(notificationData, tenantId, organizationUnitId);
            // The input is returned unchanged; nothing from publishing is copied back.
            return processAlertDto;
        }

        public async Task<long> GetUnreadCountAsync(Abp.UserIdentifier user)
        {
            // Counts for the given user rather than the session user, and only notifications in
            // the Unread state.
            return await _notificationStore.GetUserNotificationCountAsync(user, Abp.Notifications.UserNotificationState.Unread);
        }

        public async Task MarkAsReadAsync(IEnumerable<Guid> ids)
        {
            await _alertsManager.MarkAsRead(ids);
        }
    }
}
