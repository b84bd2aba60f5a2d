/*
 * One entry in a queue item's history: a timestamp, an action name and data text, the acting user,
 * and the item's status, review status and reviewer as recorded with that event.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;

namespace UiPath.Application.Dto.Queues
{
    public class QueueItemEventDto : EntityDto<long>
    {
        public long QueueItemId { get; set; }

        public DateTime Timestamp { get; set; }

        public string Action { get; set; }

        public string Data { get; set; }

        public long? UserId { get; set; }

        public string UserName { get; set; }

        public ProcessingStatus Status { get; set; }

        public ReviewStatus ReviewStatus { get; set; }

        public long? ReviewerUserId { get; set; }

        public string ReviewerUserName { get; set; }

        public DateTime CreationTime { get; set; }
    }
}
