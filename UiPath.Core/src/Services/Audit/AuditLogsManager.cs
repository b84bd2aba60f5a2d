/*
 * Exposes the generic entity manager's create, read, update and delete operations over the audit
 * entries' repository.
 */
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.Audit;

namespace UiPath.Core.Services.Audit
{
    /// <summary>
    /// The audit trail's entries.
    /// </summary>
    public class AuditLogsManager : EntityManager<UiAuditLog>
    {
        public AuditLogsManager(IUiPathRepository<UiAuditLog> repository)
            : base(repository)
        {
        }
    }
}
