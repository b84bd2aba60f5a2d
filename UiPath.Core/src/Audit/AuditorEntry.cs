using System.Collections.Generic;
using UiPath.Core.Enums;

namespace UiPath.Core.Audit
{
    /// <summary>
    /// One entity touched by an audited operation, with the values it was saved with.
    /// </summary>
    public class AuditorEntry
    {
        public string EntityName { get; set; }

        public long? EntityId { get; set; }

        public AuditAction Action { get; set; }

        /// <summary>
        /// Property name to value (a string, or what a relationship's configurator parsed).
        /// </summary>
        public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// The entry of the operation's main entity.
        /// </summary>
        public bool IsPrimary { get; set; }

        public string DisplayName { get; set; }

        public static AuditorEntry Create(string entityName, long? entityId)
        {
            return new AuditorEntry { EntityName = entityName, EntityId = entityId };
        }
    }
}
