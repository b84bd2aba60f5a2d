using System;
using System.Threading.Tasks;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.Notifications;
using Newtonsoft.Json;

namespace UiPath.Core.Services.Alerts
{
    /// <summary>
    /// Alerts are the tenant's notifications: the data travels as JSON with its type name.
    /// </summary>
    public class AlertsManager : DomainService
    {
        private readonly INotificationStore _notificationStore;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public AlertsManager(INotificationStore notificationStore, IUnitOfWorkManager unitOfWorkManager)
        {
            _notificationStore = notificationStore;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// Stores the alert for the tenant, in its own unit of work so a caller outside one (a
        /// scheduler thread) can publish too.
        /// </summary>
        public async Task PublishAsync(NotificationData data, int tenantId, long organizationUnitId)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                data["OrganizationUnitId"] = organizationUnitId;
                await _notificationStore.InsertTenantNotificationAsync(new TenantNotificationInfo
                {
                    TenantId = tenantId,
                    NotificationName = data.GetType().Name,
                    Data = JsonConvert.SerializeObject(data),
                    DataTypeName = data.GetType().AssemblyQualifiedName
                });
                await uow.CompleteAsync();
            }
        }
    }
}
