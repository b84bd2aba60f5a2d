/*
 * Extends the ABP Web API authorization filter to shape rejected responses and to carry helpers
 * for Windows logins. CreateUnAuthorizedResponse chooses between 401 and 403 by whether the caller
 * is already known. It wraps a localized error in an AjaxResponse serialized with the configured
 * JSON formatter. HasWindowsIdentity tests for an authenticated Windows principal while Windows
 * authentication is enabled. PerformWindowsAuthentication maps such an account to an application
 * user and tenant, rewrites the claims and signs in an application cookie, resolving its services
 * from the global IoC container per call and releasing them afterwards.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Web.Http.Controllers;
using Abp;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Events.Bus;
using Abp.Localization;
using Abp.Runtime.Session;
using Abp.Threading;
using Abp.Web.Models;
using Abp.WebApi.Authorization;
using Abp.WebApi.Configuration;
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security;
using UiPath.Authorization;
using UiPath.Core;
using UiPath.Core.Services.Authorization;
using UiPath.Core.Services.Users;
using UiPath.Users;

namespace UiPath.WebApi.Authorization
{
    public class UiApiAuthorizeFilter : AbpApiAuthorizeFilter
    {
        private const string WebLocalizationSourceName = "AbpWeb";

        private readonly IAuthorizationHelper _authorizationHelper;
        private readonly IAbpWebApiConfiguration _configuration;
        private readonly ILocalizationManager _localizationManager;
        private readonly IEventBus _eventBus;
        private readonly IAbpSession _session;

        public UiApiAuthorizeFilter(
            IAuthorizationHelper authorizationHelper,
            IAbpWebApiConfiguration configuration,
            ILocalizationManager localizationManager,
            IEventBus eventBus,
            IAbpSession session) : base(authorizationHelper, configuration, localizationManager, eventBus)
        {
            _authorizationHelper = authorizationHelper;
            _configuration = configuration;
            _localizationManager = localizationManager;
            _eventBus = eventBus;
            _session = session;
        }

        /// <inheritdoc/>
        protected override HttpResponseMessage CreateUnAuthorizedResponse(HttpActionContext actionContext)
        {
            var statusCode = HttpStatusCode.Unauthorized;
            var errorInfo = new ErrorInfo(_localizationManager.GetString(WebLocalizationSourceName, "DefaultError401"), _localizationManager.GetString(WebLocalizationSourceName, "DefaultErrorDetail401"));

            // A caller counts as known when the ABP session has a user id, or when the principal
            // is authenticated by something other than Windows; such a request is refused as
            // forbidden (403) rather than unauthenticated (401). An authenticated Windows identity
            // with no session user still gets 401.
            if (_session.UserId.HasValue ||
                (actionContext.RequestContext.Principal?.Identity?.IsAuthenticated == true && !(actionContext.RequestContext.Principal?.Identity is WindowsIdentity)))
            {
                statusCode = HttpStatusCode.Forbidden;
                errorInfo = new ErrorInfo(_localizationManager.GetString(WebLocalizationSourceName, "DefaultError403"), _localizationManager.GetString(WebLocalizationSourceName, "DefaultErrorDetail403"));
            }

            // The error goes out in the AjaxResponse envelope, flagged as an unauthorized request
            // and serialized with the JSON formatter of the ABP Web API configuration.
            var resMessage = new HttpResponseMessage(statusCode)
            {
                Content = new ObjectContent<AjaxResponse>(
                    new AjaxResponse(errorInfo, true),
                    _configuration.HttpConfiguration.Formatters.JsonFormatter)
            };

            return resMessage;
        }

        private bool HasWindowsIdentity(HttpActionContext actionContext)
        {
            // Returns false whenever Windows authentication is switched off in configuration, even
            // for a Windows principal.
            if (actionContext.RequestContext.Principal?.Identity?.IsAuthenticated == true &&
                ConfigurationReader.WindowsAuthSettings.Enabled)
            {
                return actionContext.RequestContext.Principal?.Identity is WindowsIdentity;
            }

            return false;
        }

        private void PerformWindowsAuthentication(HttpActionContext actionContext)
        {
            IUserService userService = null;
            UserManager userManager = null;
            LoginManager loginManager = null;

            try
            {
                // Resolved inside the try so the finally block releases the services even if a
                // later step throws.
                userManager = IocManager.Instance.Resolve<UserManager>();
                loginManager = IocManager.Instance.Resolve<LoginManager>();
                userService = IocManager.Instance.Resolve<IUserService>();

                var userIdentity = actionContext.RequestContext.Principal.Identity as ClaimsIdentity;
                // The Windows account's primary SID claim is the external login key used to look
                // up both the tenant and the user.
                var loginProviderKey = userIdentity.Claims.FirstOrDefault(c => c.Type == ClaimTypes.PrimarySid).Value;
                var login = new UserLoginInfo(UiPathAuthorizationProvider.WindowsProvider, loginProviderKey);
                var tenant = AsyncHelper.RunSync(() => userService.GetTenantByExternalLogin(UiPathAuthorizationProvider.WindowsProvider, loginProviderKey));

                // The tenant name is passed as null when no tenant matched the login.
                var loginResult = AsyncHelper.RunSync(() => loginManager.LoginAsync(login, tenant?.Name));

                if (loginResult.Result == Abp.Authorization.Users.AbpLoginResultType.Success)
                {
                    // Any existing application-cookie identity loses its user and tenant claims,
                    // so old ids are not kept alongside the ones added below.
                    var applicationCookieIdentity = ((ClaimsPrincipal)actionContext.RequestContext.Principal).Identities.FirstOrDefault(i => i.AuthenticationType == DefaultAuthenticationTypes.ApplicationCookie);
                    if (applicationCookieIdentity != null)
                    {
                        var nameIdentifier = applicationCookieIdentity.Claims.First(c => c.Type == ClaimTypes.NameIdentifier);
                        var tenantIdentifier = applicationCookieIdentity.Claims.First(c => c.Type == UiPathAuthorizationProvider.TenantIdentifier);

                        applicationCookieIdentity.RemoveClaim(nameIdentifier);
                        applicationCookieIdentity.RemoveClaim(tenantIdentifier);
                    }

                    userIdentity.AddClaim(new Claim(ClaimTypes.NameIdentifier, loginResult.User.Id.ToString()));
                    userIdentity.AddClaim(new Claim(UiPathAuthorizationProvider.TenantIdentifier, tenant.Id.ToString()));

                    // A new application-cookie identity is built from the Windows claims plus the
                    // added user and tenant ids. It is signed in through OWIN as a persistent
                    // cookie expiring ConfigurationReader.AuthCookieExpire minutes from now; for
                    // example, 30 gives now plus 30 minutes.
                    var authIdentity = new ClaimsIdentity(userIdentity.Claims, DefaultAuthenticationTypes.ApplicationCookie);
                    var authProperties = new AuthenticationProperties()
                    {
                        IsPersistent = true,
                        ExpiresUtc = DateTime.UtcNow.AddMinutes(ConfigurationReader.AuthCookieExpire)
                    };

                    actionContext.Request.GetOwinContext().Authentication.SignIn(
                        authProperties,
                        authIdentity);
                }
            }
            finally
            {
                // Releases the per-call resolutions back to the container.
                IocManager.Instance.Release(userManager);
                IocManager.Instance.Release(loginManager);

                if (userService != null)
                {
                    IocManager.Instance.Release(userService);
                }
            }
        }
    }
}
