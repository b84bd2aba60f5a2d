/*
 * Authenticates a user by name or email and password within a resolved tenant, then issues an
 * OAuth bearer access token. Authenticate validates the model, resolves the tenancy name and calls
 * GetLoginResultAsync. That method logs in through LoginManager, records the tenant in the log
 * context and turns any non-success outcome into a BadRequestException. On success the identity
 * goes into a ticket valid for 30 minutes, which is encoded with the access token format of the
 * static OAuthBearerOptions shared by all instances.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Abp.Authorization.Users;
using Abp.Web.Models;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using UiPath.Api.Models;
using UiPath.Application.MultiTenancy;
using UiPath.Core.Exceptions;
using UiPath.Core.Logging;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Users;
using UiPath.Core.Services.Authorization;
using UiPath.WebApi.Api.Controllers;

namespace UiPath.Api.Controllers
{
    public class AccountController : UiApiController
    {
        private readonly LoginManager _loginManager;
        private readonly ITenantService _tenantService;

        /// <summary>
        /// Created once by the static constructor and shared by every request; Authenticate relies
        /// on its AccessTokenFormat to encode the ticket.
        /// </summary>
        public static OAuthBearerAuthenticationOptions OAuthBearerOptions { get; }

        static AccountController()
        {
            OAuthBearerOptions = new OAuthBearerAuthenticationOptions();
        }

        public AccountController(LoginManager loginManager, ITenantService tenantService)
        {
            _loginManager = loginManager;
            _tenantService = tenantService;
        }

        [HttpPost]
        [ResponseType(typeof(AjaxResponse))]
        public async Task<AjaxResponse> Authenticate(LoginModel loginModel)
        {
            // Throws before any tenant lookup or login when required fields such as the password
            // are missing.
            CheckModelState();

            var tenancyName = _tenantService.ResolveLoginTenancyName(loginModel.TenancyName);
            var loginResult = await GetLoginResultAsync(
                loginModel.UsernameOrEmailAddress,
                loginModel.Password,
                tenancyName
            );

            // IssuedUtc and ExpiresUtc come from one clock reading, so a ticket issued at 10:00:00
            // UTC expires at exactly 10:30:00 UTC.
            var ticket = new AuthenticationTicket(loginResult.Identity, new AuthenticationProperties());
            var currentUtc = new SystemClock().UtcNow;
            ticket.Properties.IssuedUtc = currentUtc;
            ticket.Properties.ExpiresUtc = currentUtc.Add(TimeSpan.FromMinutes(30));

            return new AjaxResponse(OAuthBearerOptions.AccessTokenFormat.Protect(ticket));
        }

        private async Task<AbpLoginResult<UiTenant, UiUser>> GetLoginResultAsync(
            string usernameOrEmailAddress,
            string password,
            string tenancyName)
        {
            var loginResult = await _loginManager.LoginAsync(
                usernameOrEmailAddress, password, tenancyName, true, false);

            // The tenant is recorded whenever login resolved one, so later log entries carry the
            // tenant id even if login then fails below.
            if (loginResult.Tenant != null)
            {
                LogContext.SetTenantId(loginResult.Tenant.Id);
            }

            switch (loginResult.Result)
            {
                case AbpLoginResultType.Success:
                    return loginResult;
                default:
                    throw CreateExceptionForFailedLoginAttempt(loginResult.Result, usernameOrEmailAddress, tenancyName);
            }
        }

        /// <summary>
        /// Maps each failure kind to a BadRequestException titled with the localized LoginFailed
        /// text; an invalid user name and an invalid password share one message, so the response
        /// does not tell them apart.
        /// </summary>
        private Exception CreateExceptionForFailedLoginAttempt(AbpLoginResultType result, string usernameOrEmailAddress, string tenancyName)
        {
            switch (result)
            {
                case AbpLoginResultType.Success:
                    // GetLoginResultAsync calls this only for non-success results; a Success value
                    // yields an ApplicationException.
                    return new ApplicationException("Don't call this method with a success result!");
                case AbpLoginResultType.InvalidUserNameOrEmailAddress:
                case AbpLoginResultType.InvalidPassword:
                    return new BadRequestException(L("LoginFailed"), L("InvalidUserNameOrPassword"));
                case AbpLoginResultType.InvalidTenancyName:
                    return new BadRequestException(L("LoginFailed"), L("ThereIsNoTenantDefinedWithName{0}", tenancyName));
                case AbpLoginResultType.TenantIsNotActive:
                    return new BadRequestException(L("LoginFailed"), L("TenantIsNotActive", tenancyName));
                case AbpLoginResultType.UserIsNotActive:
                    return new BadRequestException(L("LoginFailed"), L("UserIsNotActiveAndCanNotLogin", usernameOrEmailAddress));
                case AbpLoginResultType.UserEmailIsNotConfirmed:
                    return new BadRequestException(L("LoginFailed"), "Your email address is not confirmed. You can not login");
                case AbpLoginResultType.LockedOut:
                    return new BadRequestException(L("LoginFailed"), L("LockedOut"));
                default: // Can not fall to default actually. But other result types can be added in the future and we may forget to handle it
                    // Unknown result values are logged as warnings and still reported as a login
                    // failure, with a null detail message.
                    Logger.Warn("Unhandled login fail reason: " + result);
                    return new BadRequestException(L("LoginFailed"), null);
            }
        }

        protected virtual void CheckModelState()
        {
            // ModelState holds the outcome of data annotation checks such as the Required
            // attributes on LoginModel.
            if (!ModelState.IsValid)
            {
                throw new BadRequestException("Invalid request!", null);
            }
        }
    }
}
