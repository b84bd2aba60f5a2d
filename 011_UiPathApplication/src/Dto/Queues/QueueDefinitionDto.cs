/*
 * A queue's settings as clients see and edit them, with its creation time.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;

namespace UiPath.Application.Dto.Queues
{
    public class QueueDefinitionDto : EntityDto<long>
    {
        /// <summary>
        /// Name must be non-empty and at most 128 characters; Description is optional but capped at
        /// 500.
        /// </summary>
        [Required]
        [StringLength(128)]
        public string Name { get; set; }

        [StringLength(500)]
        public string Description { get; set; }

        public int MaxNumberOfRetries { get; set; }

        public bool AcceptAutomaticallyRetry { get; set; }

        public bool EnforceUniqueReference { get; set; }

        public DateTime CreationTime { get; set; }
    }
}
