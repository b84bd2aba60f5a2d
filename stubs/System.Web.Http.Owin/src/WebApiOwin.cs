// Stands in for System.Web.Http.Owin.dll (Microsoft.AspNet.WebApi.Owin): Web API as the last OWIN
// middleware (UseWebApi hands each request to an HttpServer and writes its response back), the
// request's OWIN context, and HostAuthenticationFilter, which takes the principal from an OWIN
// authentication middleware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.Hosting;
using Microsoft.Owin;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        private const string OwinContextKey = "MS_OwinContext";

        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
            => request.Properties.TryGetValue(OwinContextKey, out var context) ? context as IOwinContext : null;

        public static void SetOwinContext(this HttpRequestMessage request, IOwinContext context)
        {
            request.Properties[OwinContextKey] = context;
            request.Properties["MS_OwinEnvironment"] = context.Environment;
        }
    }
}

namespace System.Web.Http
{
    public class HostAuthenticationFilter : IAuthenticationFilter
    {
        public HostAuthenticationFilter(string authenticationType) { AuthenticationType = authenticationType; }

        public string AuthenticationType { get; }
        public bool AllowMultiple => true;

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var owinContext = context.Request.GetOwinContext() ?? throw new InvalidOperationException("No OWIN authentication manager is associated with the request.");
            var result = await owinContext.Authentication.AuthenticateAsync(AuthenticationType);
            if (result?.Identity != null) context.Principal = new ClaimsPrincipal(result.Identity);
        }

        /// <summary>
        /// ChallengeAsync does nothing in this stub, unlike the library's filter, which adds its
        /// authentication type to the OWIN response's authentication challenge.
        /// </summary>
        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken) => Task.FromResult(0);
    }
}

namespace System.Web.Http.Owin
{
    /// <summary>The request context of an OWIN-hosted request: the principal goes to the OWIN request and the thread.</summary>
    public class OwinHttpRequestContext : HttpRequestContext
    {
        private readonly IOwinContext _context;

        public OwinHttpRequestContext(IOwinContext context, HttpRequestMessage request)
        {
            _context = context;
            Configuration = request.GetConfiguration();
            IsLocal = context.Environment.TryGetValue("server.IsLocal", out var isLocal) && isLocal is bool local && local;
            Url = new Routing.UrlHelper(request);
            // Always the root in this stub; the library's context takes the OWIN request's path
            // base.
            VirtualPathRoot = "/";
        }

        /// <summary>As the configuration's policy says; Default and LocalOnly give details to local callers.</summary>
        public override bool IncludeErrorDetail
        {
            get
            {
                var policy = Configuration?.IncludeErrorDetailPolicy ?? IncludeErrorDetailPolicy.Default;
                return policy == IncludeErrorDetailPolicy.Always || (policy != IncludeErrorDetailPolicy.Never && IsLocal);
            }
            // An assigned value is ignored in this stub, whereas the library's context keeps it
            // and returns it in place of the policy.
            set { }
        }

        public override IPrincipal Principal
        {
            get => _context.Request.User;
            set
            {
                _context.Request.User = value;
                Thread.CurrentPrincipal = value;
            }
        }
    }

    /// <summary>Turns the OWIN request into an HttpRequestMessage for the server and its response back.</summary>
    public class HttpMessageHandlerAdapter
    {
        private readonly HttpMessageInvoker _invoker;
        private readonly HttpConfiguration _configuration;

        public HttpMessageHandlerAdapter(HttpServer server, HttpConfiguration configuration)
        {
            _invoker = new HttpMessageInvoker(server, false);
            _configuration = configuration;
        }

        public async Task Invoke(IOwinContext context)
        {
            var owinRequest = context.Request;
            var environment = context.Environment;
            var baseUri = environment.TryGetValue("owin.RequestScheme", out var scheme) ? scheme + "://" : "http://";
            var host = owinRequest.Headers.TryGetValue("Host", out var hosts) ? hosts.First() : "localhost";
            var uri = new Uri(baseUri + host + owinRequest.Path + (string.IsNullOrEmpty(owinRequest.QueryString) ? "" : "?" + owinRequest.QueryString));

            using (var request = new HttpRequestMessage(new HttpMethod(owinRequest.Method), uri))
            {
                request.Content = new StreamContent(owinRequest.Body ?? Stream.Null);
                foreach (var header in owinRequest.Headers)
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);

                request.SetOwinContext(context);
                request.Properties[HttpPropertyKeys.HttpConfigurationKey] = _configuration;
                request.Properties[HttpPropertyKeys.RequestContextKey] = new OwinHttpRequestContext(context, request);
                if (owinRequest.User != null) Thread.CurrentPrincipal = owinRequest.User;

                // The library's adapter passes the OWIN request's CallCancelled token here, so a
                // dropped connection cancels the call; this stub never cancels.
                using (var response = await _invoker.SendAsync(request, CancellationToken.None))
                {
                    var owinResponse = context.Response;
                    owinResponse.StatusCode = (int)response.StatusCode;
                    owinResponse.ReasonPhrase = response.ReasonPhrase;
                    var headers = response.Headers.AsEnumerable();
                    if (response.Content != null)
                    {
                        await response.Content.LoadIntoBufferAsync();
                        headers = headers.Concat(response.Content.Headers);
                    }
                    foreach (var header in headers) owinResponse.Headers[header.Key] = header.Value.ToArray();
                    if (response.Content != null) await response.Content.CopyToAsync(owinResponse.Body);
                }
            }
        }
    }
}

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        /// <summary>Serves the configuration's routes; requests are not passed on to later middleware.</summary>
        public static IAppBuilder UseWebApi(this IAppBuilder builder, System.Web.Http.HttpConfiguration configuration)
        {
            var adapter = new System.Web.Http.Owin.HttpMessageHandlerAdapter(new System.Web.Http.HttpServer(configuration), configuration);
            // Every request ends here in this stub; the library's adapter passes a request that
            // matched no route on to the next middleware instead of answering 404.
            return builder.Use((context, next) => adapter.Invoke(context));
        }
    }
}
