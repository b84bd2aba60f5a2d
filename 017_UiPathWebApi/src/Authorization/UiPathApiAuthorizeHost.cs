using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Abp.Dependency;
using Abp.WebApi.Authorization;
using UiPath.Core;
using UiPath.Core.Resources;
using UiPath.Core.Services.Users;

namespace UiPath.WebApi.Authorization
{
    /// <summary>
    /// Used to authorize UiPath API controllers.
    /// For using <see cref="PermissionsAttribute"/>
    /// </summary>
    public class UiPathApiAuthorizeHost : AbpApiAuthorizeAttribute
    {
        public UiPathApiAuthorizeHost(params string[] permissions) : base(permissions)
        {
        }

        /// <summary>
        /// Outside an ASP.NET request context there is no HttpContext, so the base handling is
        /// used.
        /// </summary>
        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            var context = HttpContext.Current;

            if (context == null)
            {
                base.HandleUnauthorizedRequest(actionContext);
                return;
            }

            // Return a 401 or a 403 http status code depending on the authentication status of the user
            actionContext.Response = actionContext.ControllerContext.Request.CreateErrorResponse(context.User.Identity.IsAuthenticated ?
                System.Net.HttpStatusCode.Forbidden :
                System.Net.HttpStatusCode.Unauthorized, ErrorMessages.Auth_NotAuthorized);
        }

        /// <summary>
        /// Even with the permissions granted, any session that carries a TenantId is refused, so
        /// only host users get through.
        /// </summary>
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            var attributeResult = base.IsAuthorized(actionContext);

            // If the session has a TenantId, this is not a host user and the request is rejected
            // This ensures only host users are allowed to query host endpoints
            var userManager = IocManager.Instance.Resolve<UserManager>();

            if (userManager != null)
            {
                if (userManager.AbpSession.TenantId.HasValue)
                {
                    attributeResult = false;
                }
            }

            // The resolved manager must be released back to the container so it does not leak.
            IocManager.Instance.Release(userManager);
            return attributeResult;
        }
    }
}
