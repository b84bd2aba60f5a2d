using System;
using System.Collections.Generic;

namespace UiPath.Application.Dto.Queues
{
    public class BulkItemDto<T>
    {
        public T Body { get; set; }

        public string ErrorMessage { get; set; }
    }
}
