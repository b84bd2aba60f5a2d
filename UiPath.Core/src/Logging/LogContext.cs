/*
 * Keeps one LogContextData per logical call flow in CallContext, so log writes anywhere in that
 * flow can read the tenant, user, organization unit and source. SetContextData replaces the whole
 * object. The single-field setters change the existing object and create it first when none
 * exists.
 */
using System.Runtime.Remoting.Messaging;

namespace UiPath.Core.Logging
{
    /// <summary>
    /// The log context of the current call (tenant, user, organization unit, source), kept in the
    /// logical call context so it follows the call across awaits.
    /// </summary>
    public static class LogContext
    {
        private const string SlotName = "UiPath.LogContext";

        public static LogContextData FromExecutionContext()
        {
            return CallContext.LogicalGetData(SlotName) as LogContextData;
        }

        /// <summary>
        /// Stores an empty context on first use, so the setters below never work on null.
        /// </summary>
        private static LogContextData Current()
        {
            var data = FromExecutionContext();
            if (data == null)
            {
                data = new LogContextData();
                CallContext.LogicalSetData(SlotName, data);
            }

            return data;
        }

        /// <summary>
        /// Stores a new object instead of changing the current one.
        /// </summary>
        public static void SetContextData(int? tenantId, long? userId, long? organizationUnitId, string sourceName, string correlationId, string sourceId)
        {
            CallContext.LogicalSetData(SlotName, new LogContextData
            {
                TenantId = tenantId,
                UserId = userId,
                OrganizationUnitId = organizationUnitId,
                SourceName = sourceName,
                CorrelationId = correlationId,
                SourceId = sourceId
            });
        }

        /// <summary>
        /// Changes the current object in place and leaves its other fields as they are.
        /// </summary>
        public static void SetTenantId(int? tenantId)
        {
            Current().TenantId = tenantId;
        }

        public static void SetOrganizationUnitId(long? organizationUnitId)
        {
            Current().OrganizationUnitId = organizationUnitId;
        }
    }
}
