/*
 * Fills the logging context at the start of each action. It records tenant, user and organization
 * unit from the ABP session of BaseODataController or UiApiController controllers, plus the
 * controller name and a fresh correlation id. After the action, it stores a snapshot of the log
 * context in the request properties under "UiPath.LogContext" for later handling of the request.
 */
using System;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Abp.Runtime.Session;
using UiPath.Core.Extensions;
using UiPath.Core.Logging;
using UiPath.WebApi.Api.Controllers;
using UiPath.WebApi.OData.Controllers;

namespace UiPath.WebApi.Filters
{
    public class WebApiExecutionFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            base.OnActionExecuting(actionContext);
            // For any other controller type the session stays null, so all three ids are logged as
            // null.
            IAbpSession abpSession = null;
            if (actionContext.ControllerContext.Controller is BaseODataController baseODataController)
            {
                abpSession = baseODataController.AbpSession;
            }
            else if (actionContext.ControllerContext.Controller is UiApiController uiApiController)
            {
                abpSession = uiApiController.AbpSession;
            }

            int? tenantId = null;
            long? userId = null;
            long? organizationUnitId = null;
            if (abpSession != null)
            {
                tenantId = abpSession.TenantId;
                userId = abpSession.UserId;
                organizationUnitId= abpSession.GetOrganizationUnitId();
            }
            string controllerName = actionContext.ControllerContext.ControllerDescriptor.ControllerName;
            // A new GUID is generated on every action execution, so each action call gets its own
            // correlation id.
            string correlationId = Guid.NewGuid().ToString();


            LogContext.SetContextData(tenantId, userId, organizationUnitId, controllerName, correlationId, null);
        }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            base.OnActionExecuted(actionExecutedContext);

            // The snapshot is read from the current execution context after the action has run.
            actionExecutedContext.Request.Properties["UiPath.LogContext"] = LogContext.FromExecutionContext();
        }
    }
}
