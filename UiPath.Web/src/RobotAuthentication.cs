using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Runtime.Caching;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using UiPath.Authorization;
using UiPath.Core.Extensions;
using UiPath.Core.Services.Authorization;
using UiPath.Users;

namespace UiPath.Web
{
    /// <summary>
    /// Robots' sign-in: "Authorization: UiRobot {robotKey}" signs in the robot's user (its external
    /// login is the key) in the robot's tenant, with the key as a claim. The ticket is kept by key in
    /// the robots' ticket cache, which the robots service clears when a robot changes.
    /// </summary>
    public static class RobotAuthentication
    {
        private const string Scheme = "UiRobot ";

        public static async Task Authenticate(IOwinContext context, Func<Task> next)
        {
            var authorization = context.Request.Headers.TryGetValue("Authorization", out var values) ? values.FirstOrDefault() : null;
            if (authorization != null && authorization.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                var cache = IocManager.Instance.Resolve<ICacheManager>().GetCache<string, AuthenticationTicket>(UiPathConsts.RobotAuthenticationTicketCacheName);
                var ticket = await cache.GetAsync(authorization.Substring(Scheme.Length).Trim(), SignInAsync);
                if (ticket != null) context.Request.User = new ClaimsPrincipal(ticket.Identity);
            }

            await next();
        }

        private static async Task<AuthenticationTicket> SignInAsync(string robotKey)
        {
            using (var userService = IocManager.Instance.ResolveAsDisposable<IUserService>())
            using (var loginManager = IocManager.Instance.ResolveAsDisposable<LoginManager>())
            {
                var tenant = await userService.Object.GetTenantByExternalLogin(UiPathAuthorizationProvider.RobotProvider, robotKey);
                var loginResult = await loginManager.Object.LoginAsync(new UserLoginInfo(UiPathAuthorizationProvider.RobotProvider, robotKey), tenant?.Name);
                if (loginResult.Result != AbpLoginResultType.Success) return null;

                loginResult.Identity.AddClaim(new Claim(RobotSessionExtensions.RobotKeyClaimType, robotKey));
                return new AuthenticationTicket(loginResult.Identity, new AuthenticationProperties());
            }
        }
    }
}
