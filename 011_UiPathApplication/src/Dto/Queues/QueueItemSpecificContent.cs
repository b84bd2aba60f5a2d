using System;
using System.Collections.Generic;

namespace UiPath.Application.Dto.Queues
{
    public class QueueItemSpecificContent : Dictionary<string, object>
    {
    }
}
