using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.Audit;

namespace UiPath.Core.Services.Audit
{
    /// <summary>
    /// The entities each audit entry names.
    /// </summary>
    public class AuditLogEntitiesManager : EntityManager<UiAuditLogEntity>
    {
        public AuditLogEntitiesManager(IUiPathRepository<UiAuditLogEntity> repository)
            : base(repository)
        {
        }
    }
}
