using System;
using System.Collections.Generic;

namespace UiPath.Application.Dto.Queues
{
    public class BulkOperationResponseDto<T>
    {
        public bool Success { get; set; }

        public IList<BulkItemDto<T>> FailedItems { get; set; }
    }
}
