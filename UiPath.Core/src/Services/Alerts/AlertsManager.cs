using System;
using System.Collections.Generic;
using System.Linq;
using Abp.Domain.Repositories;
using Abp.Runtime.Session;
using System.Threading.Tasks;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.Notifications;
using Newtonsoft.Json;
using UiPath.Core.Alerts.Model;
using UiPath.Core.Services.Users;

namespace UiPath.Core.Services.Alerts
{
    /// <summary>
    /// Alerts are the tenant's notifications: the data travels as JSON with its type name.
    /// </summary>
    public class AlertsManager : DomainService
    {
        private readonly INotificationStore _notificationStore;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly UserManager _userManager;

        public AlertsManager(INotificationStore notificationStore, IUnitOfWorkManager unitOfWorkManager, UserManager userManager)
        {
            _notificationStore = notificationStore;
            _unitOfWorkManager = unitOfWorkManager;
            _userManager = userManager;
        }

        /// <summary>
        /// Stores the alert for the tenant, unread for each of its users who may view alerts, in its
        /// own unit of work so a caller outside one (a scheduler thread) can publish too.
        /// </summary>
        public async Task PublishAsync(NotificationData data, int tenantId, long organizationUnitId)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                data["OrganizationUnitId"] = organizationUnitId;
                var notification = new TenantNotificationInfo
                {
                    TenantId = tenantId,
                    NotificationName = data.GetType().Name,
                    Data = JsonConvert.SerializeObject(data),
                    DataTypeName = data.GetType().AssemblyQualifiedName,
                    Severity = (data as ProcessNotificationData)?.Severity ?? NotificationSeverity.Info
                };
                await _notificationStore.InsertTenantNotificationAsync(notification);
                foreach (var userId in _userManager.GetUsersWithPermission("Alerts.View").Select(u => u.Id).ToList())
                {
                    await _notificationStore.InsertUserNotificationAsync(new UserNotificationInfo { TenantId = tenantId, UserId = userId, TenantNotificationId = notification.Id });
                }
                await uow.CompleteAsync();
            }
        }

        public IRepository<TenantNotificationInfo, Guid> TenantNotificationRepository { get; set; }

        public IRepository<UserNotificationInfo, Guid> UserNotificationRepository { get; set; }

        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        /// <summary>
        /// The alerts of the user's tenant, newest first.
        /// </summary>
        public IQueryable<TenantNotificationInfo> FindAllByUserId(long userId)
        {
            return TenantNotificationRepository.GetAll().OrderByDescending(n => n.CreationTime);
        }

        /// <summary>
        /// The user's read state of the given alerts (none for an alert the user never opened).
        /// </summary>
        public IEnumerable<UserNotificationInfo> GetUserNotificationsByTenantNotificationIds(long userId, IEnumerable<Guid> tenantNotificationIds)
        {
            var ids = tenantNotificationIds.ToList();
            return UserNotificationRepository.GetAll().Where(n => n.UserId == userId && ids.Contains(n.TenantNotificationId)).ToList();
        }

        /// <summary>
        /// Marks the current user's alerts read, adding the user's row of an alert that has none.
        /// </summary>
        public async Task MarkAsRead(IEnumerable<Guid> tenantNotificationIds)
        {
            var userId = AbpSession.GetUserId();
            var ids = tenantNotificationIds.ToList();
            var existing = UserNotificationRepository.GetAll().Where(n => n.UserId == userId && ids.Contains(n.TenantNotificationId)).ToList();
            foreach (var id in ids)
            {
                var userNotification = existing.FirstOrDefault(n => n.TenantNotificationId == id);
                if (userNotification == null)
                {
                    await UserNotificationRepository.InsertAsync(new UserNotificationInfo { UserId = userId, TenantId = AbpSession.TenantId, TenantNotificationId = id, State = UserNotificationState.Read });
                    continue;
                }
                userNotification.State = UserNotificationState.Read;
                await UserNotificationRepository.UpdateAsync(userNotification);
            }
            // Saved, as the notification store saves, so the unread count read next is current.
            await _unitOfWorkManager.Current.SaveChangesAsync();
        }
    }
}
