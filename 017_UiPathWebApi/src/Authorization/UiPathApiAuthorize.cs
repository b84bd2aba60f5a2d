using System;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Http.Controllers;
using Abp.WebApi.Authorization;
using UiPath.Core;
using UiPath.Core.Resources;

namespace UiPath.WebApi.Authorization
{
    /// <summary>
    /// Used to authorize UiPath API controllers.
    /// For using <see cref="PermissionsAttribute"/>
    /// </summary>
    public class UiPathApiAuthorize : AbpApiAuthorizeAttribute
    {
        public UiPathApiAuthorize(params string[] permissions) : base(permissions)
        {
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            var context = HttpContext.Current;

            if (context == null)
            {
                base.HandleUnauthorizedRequest(actionContext);
                return;
            }

            // A principal with more than one identity under Windows auth is given 401, so the
            // client is challenged again rather than being refused.
            var isWindowsAuth = ConfigurationReader.WindowsAuthSettings.Enabled && ((ClaimsPrincipal)actionContext.RequestContext.Principal).Identities.Count() > 1;
            // Return a 401 or a 403 http status code depending on the authentication status of the user
            context.Response.StatusCode = !(context.User.Identity.IsAuthenticated) || isWindowsAuth ?
                (int)System.Net.HttpStatusCode.Unauthorized :
                (int)System.Net.HttpStatusCode.Forbidden;

            // Don't return login page on unauthorized requests
            context.Response.SuppressFormsAuthenticationRedirect = true;

            // Don't execute next OWIN middleware
            context.Response.End();
        }
    }
}
