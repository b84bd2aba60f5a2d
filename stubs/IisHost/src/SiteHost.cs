// Stands in for IIS and ASP.NET's hosting: the application's start and end, and the request loop
// that gives each request its HttpContext, runs the OWIN pipeline and then the application's EndRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Builder;

namespace IisHost
{
    public class SiteHost : MarshalByRefObject
    {
        private static readonly string[] RestrictedHeaders = { "Content-Length", "Transfer-Encoding", "Keep-Alive", "Connection", "Date", "Server" };
        private HttpListener _listener;
        private HttpApplication _application;
        private Func<IDictionary<string, object>, Task> _pipeline;

        public override object InitializeLifetimeService() => null;

        /// <summary>Starts the site; what went wrong is printed here, as the host's domain cannot load the site's exception types.</summary>
        public void Start(int port)
        {
            try
            {
                StartSite(port);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                throw new InvalidOperationException(ex.GetType().FullName + ": " + ex.Message);
            }
        }

        private void StartSite(int port)
        {
            KeepDomainConfiguration();
            var site = AppDomain.CurrentDomain.BaseDirectory;
            var assemblies = Directory.GetFiles(Path.Combine(site, "bin"), "*.dll")
                .Select(path => { try { return Assembly.Load(AssemblyName.GetAssemblyName(path)); } catch (BadImageFormatException) { return null; } })
                .Where(a => a != null).ToList();

            // Global.asax: <%@ Application Inherits="Namespace.Class" %>
            var globalAsax = Path.Combine(site, "Global.asax");
            if (File.Exists(globalAsax))
            {
                var typeName = Regex.Match(File.ReadAllText(globalAsax), "Inherits\\s*=\\s*\"([^\"]+)\"").Groups[1].Value;
                var type = assemblies.Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                    ?? throw new TypeLoadException($"Global.asax inherits '{typeName}', which no assembly in bin defines.");
                // One HttpApplication instance is made here and serves every request at once, and
                // only its Application_Start, Application_EndRequest and Application_End methods
                // are ever called; ASP.NET keeps a pool of instances, gives each to one request at
                // a time, and wires all of its event handlers.
                _application = (HttpApplication)Activator.CreateInstance(type);
                Invoke(_application, "Application_Start");
            }

            var app = new AppBuilder();
            foreach (var startup in assemblies.SelectMany(a => a.GetCustomAttributes<OwinStartupAttribute>()))
            {
                var instance = Activator.CreateInstance(startup.StartupType);
                startup.StartupType.GetMethod("Configuration").Invoke(instance, new object[] { app });
            }
            _pipeline = (Func<IDictionary<string, object>, Task>)app.Build(typeof(Func<IDictionary<string, object>, Task>));

            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// Mono's HttpRuntime, once started (by the first HttpContext), reads configuration through the
        /// virtual paths of an ASP.NET host it does not have here. The site's web.config is already
        /// the domain's configuration file, so the host starts the runtime and keeps that
        /// configuration system, which reads the same file.
        /// </summary>
        private static void KeepDomainConfiguration()
        {
            var manager = typeof(System.Configuration.ConfigurationManager);
            var configSystem = manager.GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            if (configSystem != null)
                manager.GetMethod("ChangeConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, new[] { configSystem });
        }

        public void Stop()
        {
            _listener?.Close();
            if (_application != null) Invoke(_application, "Application_End");
        }

        private static void Invoke(HttpApplication application, string name)
        {
            var method = application.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            try
            {
                method.Invoke(application, method.GetParameters().Length == 2 ? new object[] { application, EventArgs.Empty } : new object[0]);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                var _ = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext listenerContext)
        {
            var request = listenerContext.Request;
            var response = listenerContext.Response;
            try
            {
                byte[] body;
                // The whole request body is read before the pipeline runs, and the response body
                // is held in memory and sent with its length only once the pipeline ends; IIS can
                // stream both.
                using (var buffer = new MemoryStream())
                {
                    await request.InputStream.CopyToAsync(buffer);
                    body = buffer.ToArray();
                }

                // Every request starts with an anonymous user (empty name, no roles) until OWIN
                // middleware sets server.User; IIS's own authentication is not run here.
                var httpContext = new HttpContext(new ListenerWorkerRequest(request, body))
                {
                    User = new GenericPrincipal(new GenericIdentity(string.Empty), new string[0])
                };
                var responseBody = new MemoryStream();
                // owin.CallCancelled is never cancelled here, even if the client disconnects; the
                // System.Web OWIN host signals a disconnect through it.
                var environment = new SystemWebEnvironment(httpContext)
                {
                    ["owin.RequestMethod"] = request.HttpMethod,
                    ["owin.RequestScheme"] = request.Url.Scheme,
                    ["owin.RequestPathBase"] = string.Empty,
                    ["owin.RequestPath"] = request.Url.AbsolutePath,
                    ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'),
                    ["owin.RequestHeaders"] = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase),
                    ["owin.RequestBody"] = new MemoryStream(body),
                    ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                    ["owin.ResponseBody"] = responseBody,
                    ["owin.CallCancelled"] = CancellationToken.None,
                    ["server.RemoteIpAddress"] = request.RemoteEndPoint?.Address.ToString(),
                    ["server.IsLocal"] = request.IsLocal,
                    ["System.Web.HttpContextBase"] = new HttpContextWrapper(httpContext)
                };

                // ASP.NET gives code resuming after an await the request's HttpContext back through its
                // synchronization context; Mono keeps HttpContext.Current in the call context ("c"), so
                // here it flows with the logical call context of the request.
                CallContext.LogicalSetData("c", httpContext);
                await _pipeline(environment);
                // As on IIS, the request's response carries the OWIN response's status by EndRequest.
                var owinResponse = new OwinContext(environment).Response;
                httpContext.Response.StatusCode = owinResponse.StatusCode;
                if (_application != null) Invoke(_application, "Application_EndRequest");

                response.StatusCode = owinResponse.StatusCode;
                if (owinResponse.ReasonPhrase != null) response.StatusDescription = owinResponse.ReasonPhrase;
                foreach (var header in owinResponse.Headers)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = header.Value.FirstOrDefault();
                    else if (!RestrictedHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase))
                        foreach (var value in header.Value) response.Headers.Add(header.Key, value);
                }
                response.ContentLength64 = responseBody.Length;
                responseBody.Position = 0;
                await responseBody.CopyToAsync(response.OutputStream);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{request.HttpMethod} {request.Url}: {ex}");
                try { response.StatusCode = 500; } catch (InvalidOperationException) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }
    }

    /// <summary>The OWIN environment of a request; "server.User" is the HttpContext's user, as on IIS.</summary>
    internal class SystemWebEnvironment : Dictionary<string, object>, IDictionary<string, object>
    {
        private readonly HttpContext _httpContext;

        public SystemWebEnvironment(HttpContext httpContext) : base(StringComparer.Ordinal) { _httpContext = httpContext; }

        object IDictionary<string, object>.this[string key]
        {
            get => key == "server.User" ? _httpContext.User : this[key];
            set
            {
                if (key == "server.User") _httpContext.User = (IPrincipal)value;
                else this[key] = value;
            }
        }

        bool IDictionary<string, object>.TryGetValue(string key, out object value)
        {
            if (key != "server.User") return TryGetValue(key, out value);
            value = _httpContext.User;
            return true;
        }
    }
}
