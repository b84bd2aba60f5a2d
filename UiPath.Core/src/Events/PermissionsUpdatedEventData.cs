using System.Collections.Generic;
using System.Linq;
using Abp.Events.Bus;

namespace UiPath.Core
{
    /// <summary>
    /// The permissions of these users changed (their roles, or a role's grants).
    /// </summary>
    public class PermissionsUpdatedEventData : EventData
    {
        public PermissionsUpdatedEventData(IEnumerable<long> userIds)
        {
            UserIds = userIds.ToList();
        }

        public IList<long> UserIds { get; }
    }
}
