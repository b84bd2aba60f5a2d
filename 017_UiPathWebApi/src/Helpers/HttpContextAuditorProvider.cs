/*
 * Keeps the current request's auditor in HttpContext.Items under a fixed key and lets callers
 * patch fields of its AuditorInfo. Each setter does nothing when there is no HttpContext, no
 * auditor or no Info. An auditor must therefore be assigned through Current before the setters
 * have any effect.
 */
using Castle.Core;
using System.Web;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Model.Users;

namespace UiPath.WebApi.Helpers
{
    public class HttpContextAuditorProvider : IAuditorProvider
    {
        private const string ContextKey = "Ui.Auditor.Current";

        /// <summary>
        /// DoNotWire stops Castle Windsor from injecting this property.
        /// </summary>
        [DoNotWire]
        public IAuditor Current
        {
            get
            {
                return GetCurrentAuditor();
            }
            // Null is ignored, so the setter cannot clear the stored auditor.
            set
            {
                SetCurrentAuditor(value);
            }
        }

        public void SetCurrentDisplayName(string displayName)
        {
            if (Current?.Info != null)
            {
                Current.Info.DisplayName = displayName;
            }
        }

        public void SetCurrentEntityId(long entityId)
        {
            if (Current?.Info != null)
            {
                Current.Info.EntityId = entityId;
            }
        }

        /// <summary>
        /// Both values are skipped silently when no auditor with Info is present.
        /// </summary>
        public void SetCurrentAuditInfo(string displayName, long entityId)
        {
            SetCurrentDisplayName(displayName);
            SetCurrentEntityId(entityId);
        }

        public void SetUserAndTenantId(UiUser user)
        {
            if (Current?.Info == null || user == null)
            {
                return;
            }

            Current.Info.TenantId = user.TenantId;
            Current.Info.UserId = user.Id;
        }

        public void SetUserIdToNull()
        {
            if (Current?.Info == null)
            {
                return;
            }

            Current.Info.UserId = null;
        }

        public void SetTenantIdToNull()
        {
            if (Current?.Info == null)
            {
                return;
            }

            Current.Info.TenantId = null;
        }

        private static IAuditor GetCurrentAuditor()
        {
            // Gives null outside a request or when the stored object is not an IAuditor.
            return HttpContext.Current?.Items[ContextKey] as IAuditor;
        }

        private static void SetCurrentAuditor(IAuditor value)
        {
            if (value == null || HttpContext.Current == null)
            {
                return;
            }

            // Items.Add throws if an auditor was already stored in this request, so a second
            // assignment fails instead of replacing the first.
            HttpContext.Current.Items.Add(ContextKey, value);
        }
    }
}
