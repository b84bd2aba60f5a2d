/*
 * Incoming alert raised by a process running on a robot, checked by data-annotation rules (all
 * four fields required, text up to 512 characters) and then turned into the notification payload.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using Abp.Notifications;
using UiPath.Core.Alerts.Model;

namespace UiPath.Application.Dto.Alerts
{
    public class ProcessAlertDto : EntityDto<Guid>
    {
        [Required]
        [StringLength(512)]
        public string Message { get; set; }

        [Required]
        public NotificationSeverity Severity { get; set; }

        [Required]
        [StringLength(512)]
        public string RobotName { get; set; }

        [Required]
        [StringLength(512)]
        public string ProcessName { get; set; }

        /// <summary>
        /// Copies the four fields one to one with no further checks; the inherited Id is not
        /// carried into the payload.
        /// </summary>
        public ProcessNotificationData ToCustomNotificationData()
        {
            return new ProcessNotificationData
            {
                Message = Message,
                Severity = Severity,
                RobotName = RobotName,
                ProcessName = ProcessName
            };
        }
    }
}
