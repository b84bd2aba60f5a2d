/*
 * Describes why processing a queue item failed: reason, details, exception type, an image file
 * path and an optional creation time.
 */
using System;
using System.Collections.Generic;
using UiPath.Core.Model.Queues;

namespace UiPath.Application.Dto.Queues
{
    public class ProcessingExceptionDto
    {
        public string Reason { get; set; }

        public string Details { get; set; }

        public ProcessingExceptionType Type { get; set; }

        public string AssociatedImageFilePath { get; set; }

        public DateTime? CreationTime { get; set; }
    }
}
