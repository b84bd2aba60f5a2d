/*
 * Sets up an auditor before running any action whose method carries an audit attribute. It
 * resolves the action's method and lets dynamic ABP actions and unattributed methods pass straight
 * through. Otherwise it builds audit info from the controller type, method, arguments, session and
 * client info. The new Auditor is stored in the provider's Current slot before the action runs,
 * and the response is returned unchanged.
 */
using Abp.Auditing;
using Abp.Dependency;
using Abp.Runtime.Session;
using Abp.WebApi.Validation;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using UiPath.Application.Audit;
using UiPath.Core.Audit;
using UiPath.Core.Audit.Interfaces;
using UiPath.Application.Interfaces;
using UiPath.WebApi.Helpers;

namespace UiPath.WebApi.Filters
{
    public class AuditExecutionFilter : IActionFilter, ITransientDependency
    {
        private readonly IAbpSession _session;
        private readonly IAuditorProvider _auditorProvider;
        private readonly IAuditorConfiguration _configuration;
        private readonly IClientInfoProvider _clientInfoProvider;
        private readonly IAuditStore _auditStore;

        /// <summary>
        /// Only one instance of this filter applies per action.
        /// </summary>
        public bool AllowMultiple => false;

        public AuditExecutionFilter(IAuditorProvider auditorProvider, IAuditorConfiguration configuration,
                                    IAbpSession session, IClientInfoProvider clientInfoProvider,
                                    IAuditStore auditStore)
        {
            _session = session;
            _clientInfoProvider = clientInfoProvider;
            _auditorProvider = auditorProvider;
            _configuration = configuration;
            _auditStore = auditStore;
        }

        public async Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, System.Func<Task<HttpResponseMessage>> continuation)
        {
            var methodInfo = actionContext.ActionDescriptor.GetMethodInfoOrNull();
            var isDynamicActionAction = actionContext.ActionDescriptor.IsDynamicAbpAction();
            // Dynamic ABP actions get a null attribute, so they take the pass-through branch below
            // even when the method has an audit attribute.
            var attribute = methodInfo == null || isDynamicActionAction ? null : AuditHelper.GetAuditAttribute(methodInfo);

            if (methodInfo == null || attribute == null)
            {
                return await continuation();
            }

            var auditInfo = AuditHelper.CreateAuditInfo(attribute, actionContext.ActionDescriptor.ControllerDescriptor.ControllerType, methodInfo,
                                                        (Dictionary<string, object>)actionContext.ActionArguments, _session, _clientInfoProvider);
            // Current is assigned before continuation runs, so the auditor is already in place
            // while the action executes.
            _auditorProvider.Current = new Auditor(auditInfo, _configuration, _auditStore);
            return await continuation();
        }
    }
}
