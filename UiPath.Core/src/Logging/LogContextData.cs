using System.Collections.Generic;

namespace UiPath.Core.Logging
{
    /// <summary>
    /// Who and what a log entry concerns, plus any named values it carries.
    /// </summary>
    public class LogContextData : Dictionary<string, object>
    {
        public string SourceId { get; set; }

        public int? TenantId { get; set; }

        public long? UserId { get; set; }

        public long? OrganizationUnitId { get; set; }

        public string SourceName { get; set; }

        public string CorrelationId { get; set; }
    }
}
