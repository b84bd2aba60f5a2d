// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Notifications, the notification entities the
// Zero context maps, their enums, and the store contract.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Timing;

namespace Abp.Notifications
{
    public enum NotificationSeverity : byte { Info = 0, Success = 1, Warn = 2, Error = 3, Fatal = 4 }

    public enum UserNotificationState { Unread = 0, Read }

    [Serializable]
    public class NotificationData
    {
        public virtual string Type => GetType().FullName;
        public object this[string key] { get => Properties.TryGetValue(key, out var v) ? v : null; set => Properties[key] = value; }
        /// <summary>
        /// Assigning Properties in this stub swaps in the given dictionary and keeps a null as it
        /// is, so the indexer then throws a NullReferenceException. In ASP.NET Boilerplate the
        /// setter throws ArgumentNullException on null. For any other dictionary it keeps its own
        /// dictionary and only adds the keys that dictionary does not already have.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
    }

    [Serializable]
    [Table("AbpNotifications")]
    public class NotificationInfo : CreationAuditedEntity<Guid>
    {
        public const int MaxNotificationNameLength = 96;
        public const int MaxDataLength = 1024 * 1024;
        public const int MaxDataTypeNameLength = 512;
        public const int MaxEntityTypeNameLength = 250;
        public const int MaxEntityTypeAssemblyQualifiedNameLength = 512;
        public const int MaxEntityIdLength = 96;
        public const int MaxUserIdsLength = 128 * 1024;
        public const int MaxTenantIdsLength = 128 * 1024;

        [Required, MaxLength(MaxNotificationNameLength)] public virtual string NotificationName { get; set; }
        [MaxLength(MaxDataLength)] public virtual string Data { get; set; }
        [MaxLength(MaxDataTypeNameLength)] public virtual string DataTypeName { get; set; }
        [MaxLength(MaxEntityTypeNameLength)] public virtual string EntityTypeName { get; set; }
        [MaxLength(MaxEntityTypeAssemblyQualifiedNameLength)] public virtual string EntityTypeAssemblyQualifiedName { get; set; }
        [MaxLength(MaxEntityIdLength)] public virtual string EntityId { get; set; }
        public virtual NotificationSeverity Severity { get; set; }
        [MaxLength(MaxUserIdsLength)] public virtual string UserIds { get; set; }
        [MaxLength(MaxUserIdsLength)] public virtual string ExcludedUserIds { get; set; }
        [MaxLength(MaxTenantIdsLength)] public virtual string TenantIds { get; set; }

        public NotificationInfo() : this(Guid.NewGuid()) { }
        public NotificationInfo(Guid id) { Id = id; }
    }

    [Serializable]
    [Table("AbpTenantNotifications")]
    public class TenantNotificationInfo : CreationAuditedEntity<Guid>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }
        [Required, MaxLength(NotificationInfo.MaxNotificationNameLength)] public virtual string NotificationName { get; set; }
        [MaxLength(NotificationInfo.MaxDataLength)] public virtual string Data { get; set; }
        [MaxLength(NotificationInfo.MaxDataTypeNameLength)] public virtual string DataTypeName { get; set; }
        [MaxLength(NotificationInfo.MaxEntityTypeNameLength)] public virtual string EntityTypeName { get; set; }
        [MaxLength(NotificationInfo.MaxEntityTypeAssemblyQualifiedNameLength)] public virtual string EntityTypeAssemblyQualifiedName { get; set; }
        [MaxLength(NotificationInfo.MaxEntityIdLength)] public virtual string EntityId { get; set; }
        public virtual NotificationSeverity Severity { get; set; }

        public TenantNotificationInfo() { Id = Guid.NewGuid(); }
        public TenantNotificationInfo(Guid id, int? tenantId, NotificationInfo notification)
        {
            Id = id;
            TenantId = tenantId;
            NotificationName = notification.NotificationName;
            Data = notification.Data;
            DataTypeName = notification.DataTypeName;
            EntityTypeName = notification.EntityTypeName;
            EntityTypeAssemblyQualifiedName = notification.EntityTypeAssemblyQualifiedName;
            EntityId = notification.EntityId;
            Severity = notification.Severity;
        }
    }

    [Serializable]
    [Table("AbpUserNotifications")]
    public class UserNotificationInfo : Entity<Guid>, IHasCreationTime, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }
        public virtual long UserId { get; set; }
        public virtual Guid TenantNotificationId { get; set; }
        public virtual UserNotificationState State { get; set; }
        public virtual DateTime CreationTime { get; set; }

        public UserNotificationInfo() : this(Guid.NewGuid()) { }
        public UserNotificationInfo(Guid id) { Id = id; State = UserNotificationState.Unread; CreationTime = Clock.Now; }
    }

    [Serializable]
    [Table("AbpNotificationSubscriptions")]
    public class NotificationSubscriptionInfo : CreationAuditedEntity<Guid>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }
        public virtual long UserId { get; set; }
        [MaxLength(NotificationInfo.MaxNotificationNameLength)] public virtual string NotificationName { get; set; }
        [MaxLength(NotificationInfo.MaxEntityTypeNameLength)] public virtual string EntityTypeName { get; set; }
        [MaxLength(NotificationInfo.MaxEntityTypeAssemblyQualifiedNameLength)] public virtual string EntityTypeAssemblyQualifiedName { get; set; }
        [MaxLength(NotificationInfo.MaxEntityIdLength)] public virtual string EntityId { get; set; }
        public NotificationSubscriptionInfo() { Id = Guid.NewGuid(); }
    }

    public class UserNotificationInfoWithNotificationInfo
    {
        public UserNotificationInfo UserNotification { get; set; }
        public TenantNotificationInfo Notification { get; set; }
        public UserNotificationInfoWithNotificationInfo(UserNotificationInfo userNotification, TenantNotificationInfo notification) { UserNotification = userNotification; Notification = notification; }
    }

    public interface INotificationStore
    {
        Task InsertNotificationAsync(NotificationInfo notification);
        Task<NotificationInfo> GetNotificationOrNullAsync(Guid notificationId);
        Task InsertUserNotificationAsync(UserNotificationInfo userNotification);
        Task DeleteNotificationAsync(NotificationInfo notification);
        Task InsertTenantNotificationAsync(TenantNotificationInfo tenantNotificationInfo);
        Task UpdateUserNotificationStateAsync(int? tenantId, Guid userNotificationId, UserNotificationState state);
        Task UpdateAllUserNotificationStatesAsync(UserIdentifier user, UserNotificationState state);
        Task DeleteUserNotificationAsync(int? tenantId, Guid userNotificationId);
        Task DeleteAllUserNotificationsAsync(UserIdentifier user);
        Task<List<UserNotificationInfoWithNotificationInfo>> GetUserNotificationsWithNotificationsAsync(UserIdentifier user, UserNotificationState? state = null, int skipCount = 0, int maxResultCount = int.MaxValue);
        Task<int> GetUserNotificationCountAsync(UserIdentifier user, UserNotificationState? state = null);
        Task<UserNotificationInfoWithNotificationInfo> GetUserNotificationWithNotificationOrNullAsync(int? tenantId, Guid userNotificationId);
    }
}
