// Stands in for Microsoft.Owin.Security.OAuth.dll: bearer token authentication. The middleware
// reads "Authorization: Bearer <token>", unprotects the ticket with the options' format and
// answers AuthenticateAsync("Bearer") with its identity while the ticket has not expired.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions() : base("Bearer") { SystemClock = new SystemClock(); }

        /// <summary>Set by UseOAuthBearerAuthentication when left null, so tokens made with these options can be read back.</summary>
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
        public ISystemClock SystemClock { get; set; }
    }
}

namespace Owin
{
    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            if (options.AccessTokenFormat == null)
                options.AccessTokenFormat = new TicketDataFormat(app.CreateDataProtector("Microsoft.Owin.Security.OAuth", "Access_Token", "v1"));

            return app.Use((context, next) =>
            {
                AuthenticationHandlers.Register(context, options.AuthenticationType, ctx => Task.FromResult(Authenticate(ctx, options)));
                return next();
            });
        }

        private static AuthenticateResult Authenticate(IOwinContext context, OAuthBearerAuthenticationOptions options)
        {
            string[] values = null;
            var authorization = context.Request.Headers != null && context.Request.Headers.TryGetValue("Authorization", out values) ? values.FirstOrDefault() : null;
            if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;

            var ticket = options.AccessTokenFormat.Unprotect(authorization.Substring("Bearer ".Length).Trim());
            if (ticket?.Identity == null) return null;
            if (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value < options.SystemClock.UtcNow) return null;
            return new AuthenticateResult(ticket.Identity, ticket.Properties);
        }
    }
}
