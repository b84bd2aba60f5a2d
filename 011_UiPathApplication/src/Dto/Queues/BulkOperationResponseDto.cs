/*
 * Outcome of a bulk operation: an overall flag, a message, and the items of type T that failed.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Application.Dto.Queues
{
    public class BulkOperationResponseDto<T>
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public IList<T> FailedItems { get; set; }
    }
}
