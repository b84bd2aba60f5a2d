/*
 * A text comment on one queue item, linked by QueueItemId, with its creation time and the author's
 * nullable Id and name.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;

namespace UiPath.Application.Dto.Queues
{
    public class QueueItemCommentDto : EntityDto<long>
    {
        public string Text { get; set; }

        public long QueueItemId { get; set; }

        public DateTime CreationTime { get; set; }

        public long? UserId { get; set; }

        public string UserName { get; set; }
    }
}
