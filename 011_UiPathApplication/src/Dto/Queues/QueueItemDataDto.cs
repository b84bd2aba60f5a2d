/*
 * The input for one new queue item: a required name, priority, content, optional defer and due
 * dates, reference and progress; it carries no Id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using UiPath.Core.Model.Queues;

namespace UiPath.Application.Dto.Queues
{
    public class QueueItemDataDto
    {
        [Required]
        public string Name { get; set; }

        public QueueItemPriority Priority { get; set; }

        public QueueItemSpecificContent SpecificContent { get; set; }

        public DateTime? DeferDate { get; set; }

        public DateTime? DueDate { get; set; }

        public string Reference { get; set; }

        public string Progress { get; set; }
    }
}
