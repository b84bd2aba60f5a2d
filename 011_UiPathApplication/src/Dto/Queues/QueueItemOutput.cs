using System;
using System.Collections.Generic;

namespace UiPath.Application.Dto.Queues
{
    public class QueueItemOutput : Dictionary<string, object>
    {
    }
}
