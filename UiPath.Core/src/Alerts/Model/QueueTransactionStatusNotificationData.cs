/*
 * Carries what the alert about a failed queue item shows: the item and its queue, the robot if
 * there was one, when it was reported, and the failure's details, reason and image path.
 */
using System;
using Abp.Notifications;
using UiPath.Core.Model.Queues;

namespace UiPath.Core.Alerts.Model
{
    /// <summary>
    /// The alert for a queue item that failed for good.
    /// </summary>
    [Serializable]
    public class QueueTransactionStatusNotificationData : NotificationData
    {
        public string ItemKey { get; set; }

        /// <summary>
        /// The exception type is kept twice: as text here and as the enum value below.
        /// </summary>
        public string ProcessingExceptionType { get; set; }

        public ProcessingExceptionType ProcessingExceptionTypeValue { get; set; }

        public long QueueItemId { get; set; }

        public long QueueId { get; set; }

        public string QueueName { get; set; }

        public long? RobotId { get; set; }

        public string RobotName { get; set; }

        public DateTime ReportingTime { get; set; }

        public string Details { get; set; }

        public string Reason { get; set; }

        public string AssociatedImageFilePath { get; set; }
    }
}
