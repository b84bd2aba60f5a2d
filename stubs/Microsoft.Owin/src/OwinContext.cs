// Stands in for Microsoft.Owin.dll: the typed views over an OWIN environment (context, request,
// response), the startup attribute and the app builder that chains middleware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Owin;

[assembly: CLSCompliant(false)]

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
    }

    public interface IOwinRequest
    {
        string Method { get; }
        /// <summary>
        /// Path and QueryString are plain strings here, whereas Katana returns PathString and
        /// QueryString values.
        /// </summary>
        string Path { get; }
        string QueryString { get; }
        IDictionary<string, string[]> Headers { get; }
        Stream Body { get; }
        IPrincipal User { get; set; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        IDictionary<string, string[]> Headers { get; }
        Stream Body { get; }
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
            Authentication = new AuthenticationManager(this);
        }

        public IDictionary<string, object> Environment { get; }
        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }

        internal T Get<T>(string key) => Environment.TryGetValue(key, out var value) ? (T)value : default;
    }

    public class OwinRequest : IOwinRequest
    {
        private readonly IDictionary<string, object> _environment;
        public OwinRequest(IDictionary<string, object> environment) { _environment = environment; }
        private T Get<T>(string key) => _environment.TryGetValue(key, out var value) ? (T)value : default;
        public string Method => Get<string>("owin.RequestMethod");
        public string Path => Get<string>("owin.RequestPath");
        public string QueryString => Get<string>("owin.RequestQueryString");
        public IDictionary<string, string[]> Headers => Get<IDictionary<string, string[]>>("owin.RequestHeaders");
        public Stream Body => Get<Stream>("owin.RequestBody");
        public IPrincipal User { get => Get<IPrincipal>("server.User"); set => _environment["server.User"] = value; }
    }

    public class OwinResponse : IOwinResponse
    {
        private readonly IDictionary<string, object> _environment;
        public OwinResponse(IDictionary<string, object> environment) { _environment = environment; }
        public int StatusCode
        {
            get => _environment.TryGetValue("owin.ResponseStatusCode", out var value) ? (int)value : 200;
            set => _environment["owin.ResponseStatusCode"] = value;
        }
        public string ReasonPhrase
        {
            get => _environment.TryGetValue("owin.ResponseReasonPhrase", out var value) ? (string)value : null;
            set => _environment["owin.ResponseReasonPhrase"] = value;
        }
        /// <summary>
        /// Headers and Body index the environment directly, so a missing key throws
        /// KeyNotFoundException, whereas Katana's response gives null for it.
        /// </summary>
        public IDictionary<string, string[]> Headers => (IDictionary<string, string[]>)_environment["owin.ResponseHeaders"];
        public Stream Body => (Stream)_environment["owin.ResponseBody"];
    }

    /// <summary>Names the class whose Configuration(IAppBuilder) the host runs at start.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType) { StartupType = startupType; }
        public Type StartupType { get; }
    }

    public static class AppBuilderUseExtensions
    {
        /// <summary>Adds a middleware that gets the context and the rest of the pipeline.</summary>
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler) => app.Use((object)handler);
    }
}

namespace Microsoft.Owin.Builder
{
    /// <summary>Chains the middleware added with Use into one application function (OWIN's AppFunc).</summary>
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<IOwinContext, Func<Task>, Task>> _middleware = new List<Func<IOwinContext, Func<Task>, Task>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Only a Func&lt;IOwinContext, Func&lt;Task&gt;, Task&gt; is accepted and args are
        /// ignored; anything else throws NotSupportedException. Katana also takes middleware types,
        /// OwinMiddleware subclasses and AppFunc delegates.
        /// </summary>
        public IAppBuilder Use(object middleware, params object[] args)
        {
            _middleware.Add(middleware as Func<IOwinContext, Func<Task>, Task>
                ?? throw new NotSupportedException("Middleware of type " + middleware?.GetType() + " is not supported here."));
            return this;
        }

        /// <summary>The pipeline as Func&lt;IDictionary&lt;string, object&gt;, Task&gt;; past the last middleware the response is 404.</summary>
        public object Build(Type returnType)
        {
            // returnType is ignored: the pipeline always comes back as an AppFunc, whereas Katana
            // converts it to the requested signature.
            var middleware = _middleware.ToArray();
            Func<IDictionary<string, object>, Task> app = environment =>
            {
                var context = new OwinContext(environment);
                Func<int, Task> next = null;
                next = index => index < middleware.Length
                    ? middleware[index](context, () => next(index + 1))
                    : NotFound(context);
                return next(0);
            };
            return app;
        }

        private static Task NotFound(IOwinContext context)
        {
            context.Response.StatusCode = 404;
            return Task.FromResult(0);
        }

        public IAppBuilder New() => new AppBuilder();
    }
}

namespace Microsoft.Owin.Infrastructure
{
    public interface ISystemClock
    {
        DateTimeOffset UtcNow { get; }
    }

    public class SystemClock : ISystemClock
    {
        /// <summary>Now in UTC, to the second, as tokens carry it.</summary>
        public DateTimeOffset UtcNow
        {
            get
            {
                var now = DateTimeOffset.UtcNow;
                return now.Subtract(TimeSpan.FromTicks(now.Ticks % TimeSpan.TicksPerSecond));
            }
        }
    }
}
