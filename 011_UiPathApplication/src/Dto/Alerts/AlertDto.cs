/*
 * Data-transfer shape for one alert as a user receives it, joining the notification's own fields
 * with that user's delivery record and its read state.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using Abp.Notifications;
using UiPath.Core.Enums;

namespace UiPath.Application.Dto.Alerts
{
    public class AlertDto : EntityDto<Guid>
    {
        public string NotificationName { get; set; }

        public string Data { get; set; }

        public NotificationComponent Component { get; set; }

        [Required]
        public NotificationSeverity Severity { get; set; }

        public DateTime CreationTime { get; set; }

        public UserNotificationState State { get; set; }

        /// <summary>
        /// Id of the per-user notification record, separate from the alert's own Id inherited from
        /// EntityDto.
        /// </summary>
        public Guid UserNotificationId { get; set; }
    }
}
