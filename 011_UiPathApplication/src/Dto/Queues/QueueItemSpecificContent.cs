using System.Collections.Generic;
using Newtonsoft.Json;

namespace UiPath.Application.Dto.Queues
{
    /// <summary>
    /// Named values of a queue item; in JSON they are the object's own properties.
    /// </summary>
    public class QueueItemSpecificContent
    {
        [JsonExtensionData]
        public Dictionary<string, object> DynamicProperties { get; set; } = new Dictionary<string, object>();
    }
}
