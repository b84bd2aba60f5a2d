// Stands in for Microsoft.Owin.dll (Microsoft.Owin.Security): the authentication manager of a
// request. Authentication middleware hook themselves into the environment's "security.Authenticate"
// list; sign-in and sign-out are recorded as grants for them, as Katana does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public AuthenticationProperties() : this(null) { }
        public AuthenticationProperties(IDictionary<string, string> dictionary) { Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal); }

        public IDictionary<string, string> Dictionary { get; }

        public bool IsPersistent
        {
            get => Dictionary.ContainsKey(".persistent");
            set { if (value) Dictionary[".persistent"] = string.Empty; else Dictionary.Remove(".persistent"); }
        }

        public DateTimeOffset? IssuedUtc { get => GetDate(".issued"); set => SetDate(".issued", value); }
        public DateTimeOffset? ExpiresUtc { get => GetDate(".expires"); set => SetDate(".expires", value); }

        private DateTimeOffset? GetDate(string key)
            => Dictionary.TryGetValue(key, out var value) && DateTimeOffset.TryParseExact(value, "r", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var date) ? date : (DateTimeOffset?)null;

        private void SetDate(string key, DateTimeOffset? value)
        {
            if (value.HasValue) Dictionary[key] = value.Value.ToString("r", System.Globalization.CultureInfo.InvariantCulture);
            else Dictionary.Remove(key);
        }
    }

    public class AuthenticateResult
    {
        public AuthenticateResult(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties) { Principal = principal; Properties = properties; }
        public ClaimsPrincipal Principal { get; }
        public ClaimsIdentity Identity => Principal.Identities.FirstOrDefault();
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(string[] authenticationTypes) { AuthenticationTypes = authenticationTypes; }
        public string[] AuthenticationTypes { get; }
    }

    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
        AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }
        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; set; }
        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignIn(params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
    }

    /// <summary>An authentication middleware's answer for its type: the identity, or null.</summary>
    public delegate Task<AuthenticateResult> AuthenticateHandler(IOwinContext context);

    internal class AuthenticationManager : IAuthenticationManager
    {
        internal const string HandlersKey = "security.Authenticate";
        private readonly OwinContext _context;

        public AuthenticationManager(OwinContext context) { _context = context; }

        public ClaimsPrincipal User
        {
            get => _context.Request.User as ClaimsPrincipal;
            set => _context.Request.User = value;
        }

        public AuthenticationResponseGrant AuthenticationResponseGrant
        {
            get => _context.Get<AuthenticationResponseGrant>("security.SignIn");
            set => _context.Environment["security.SignIn"] = value;
        }

        public AuthenticationResponseRevoke AuthenticationResponseRevoke
        {
            get => _context.Get<AuthenticationResponseRevoke>("security.SignOut");
            set => _context.Environment["security.SignOut"] = value;
        }

        public async Task<AuthenticateResult> AuthenticateAsync(string authenticationType)
        {
            // Here "security.Authenticate" holds a dictionary from authentication type to handler,
            // filled by AuthenticationHandlers.Register, whereas in Katana it holds a delegate
            // that each authentication middleware chains onto.
            var handlers = _context.Get<IDictionary<string, AuthenticateHandler>>(HandlersKey);
            if (handlers == null || !handlers.TryGetValue(authenticationType, out var handler)) return null;
            return await handler(_context);
        }

        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            // Each SignIn replaces any earlier grant and clears any revoke, and SignOut does the
            // reverse. Katana instead merges with what was recorded, adding identities to an
            // earlier grant and removing only revokes of the types being signed in.
            AuthenticationResponseRevoke = null;
            AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(identities), properties ?? new AuthenticationProperties());
        }

        public void SignIn(params ClaimsIdentity[] identities) => SignIn(null, identities);

        public void SignOut(params string[] authenticationTypes)
        {
            AuthenticationResponseGrant = null;
            AuthenticationResponseRevoke = new AuthenticationResponseRevoke(authenticationTypes);
        }
    }

    public static class AuthenticationHandlers
    {
        /// <summary>Lets a middleware answer AuthenticateAsync for its authentication type in this request.</summary>
        public static void Register(IOwinContext context, string authenticationType, AuthenticateHandler handler)
        {
            if (!context.Environment.TryGetValue(AuthenticationManager.HandlersKey, out var value) || !(value is IDictionary<string, AuthenticateHandler> handlers))
                context.Environment[AuthenticationManager.HandlersKey] = handlers = new Dictionary<string, AuthenticateHandler>(StringComparer.Ordinal);
            handlers[authenticationType] = handler;
        }
    }
}
