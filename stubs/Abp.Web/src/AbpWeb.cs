// Stand-in for ASP.NET Boilerplate (Abp.Web.dll and Abp.Web.Common.dll): the AJAX response
// envelope and error info (Abp.Web.Models), the client info read from the current HTTP request,
// the web module and its session (the request's user).
using System;
using System.Net;
using System.Web;
using Abp.Dependency;
using Abp.Modules;

namespace Abp.Web.Models
{
    [Serializable]
    public class ValidationErrorInfo
    {
        public string Message { get; set; }
        public string[] Members { get; set; }
        public ValidationErrorInfo() { }
        public ValidationErrorInfo(string message) { Message = message; }
        public ValidationErrorInfo(string message, string[] members) : this(message) { Members = members; }
        public ValidationErrorInfo(string message, string member) : this(message, new[] { member }) { }
    }

    [Serializable]
    public class ErrorInfo
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public ValidationErrorInfo[] ValidationErrors { get; set; }
        public ErrorInfo() { }
        public ErrorInfo(string message) { Message = message; }
        public ErrorInfo(int code) { Code = code; }
        public ErrorInfo(int code, string message) : this(message) { Code = code; }
        public ErrorInfo(string message, string details) : this(message) { Details = details; }
        public ErrorInfo(int code, string message, string details) : this(message, details) { Code = code; }
    }

    public abstract class AjaxResponseBase
    {
        public string TargetUrl { get; set; }
        public bool Success { get; set; }
        public ErrorInfo Error { get; set; }
        public bool UnAuthorizedRequest { get; set; }
        public bool __abp { get; } = true;
    }

    [Serializable]
    public class AjaxResponse<TResult> : AjaxResponseBase
    {
        public TResult Result { get; set; }
        public AjaxResponse(TResult result) { Result = result; Success = true; }
        public AjaxResponse() { Success = true; }
        public AjaxResponse(bool success) { Success = success; }
        public AjaxResponse(ErrorInfo error, bool unAuthorizedRequest = false) { Error = error; UnAuthorizedRequest = unAuthorizedRequest; Success = false; }
    }

    [Serializable]
    public class AjaxResponse : AjaxResponse<object>
    {
        public AjaxResponse() { }
        public AjaxResponse(bool success) : base(success) { }
        public AjaxResponse(object result) : base(result) { }
        public AjaxResponse(ErrorInfo error, bool unAuthorizedRequest = false) : base(error, unAuthorizedRequest) { }
    }
}

namespace Abp.Auditing
{
    /// <summary>The browser, address and host name of the client of the current HTTP request.</summary>
    public class WebClientInfoProvider : IClientInfoProvider, ITransientDependency
    {
        public string BrowserInfo => GetBrowserInfo();
        public string ClientIpAddress => GetClientIpAddress();
        public string ComputerName => GetComputerName();

        protected virtual string GetBrowserInfo()
        {
            var httpContext = HttpContext.Current;
            if (httpContext?.Request.Browser == null) return null;
            return httpContext.Request.Browser.Browser + " / " + httpContext.Request.Browser.Version + " / " + httpContext.Request.Browser.Platform;
        }

        protected virtual string GetClientIpAddress()
        {
            var httpContext = HttpContext.Current;
            if (httpContext?.Request.ServerVariables == null) return null;
            return httpContext.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] ?? httpContext.Request.ServerVariables["REMOTE_ADDR"];
        }

        protected virtual string GetComputerName()
        {
            var httpContext = HttpContext.Current;
            if (httpContext == null || !httpContext.Request.IsLocal) return null;
            try
            {
                var clientIp = GetClientIpAddress();
                return clientIp == null ? null : Dns.GetHostEntry(IPAddress.Parse(clientIp)).HostName;
            }
            catch
            {
                return null;
            }
        }
    }
}

namespace Abp.Web
{
    [DependsOn(typeof(AbpKernelModule))]
    public class AbpWebModule : AbpModule
    {
        /// <summary>The "AbpWeb" texts of the error responses.</summary>
        public override void PreInitialize()
        {
            // This stub has only English texts held in code; the library's AbpWeb source loads its
            // texts in many languages from embedded XML files.
            Configuration.Localization.Sources.Add(new Localization.Sources.DictionaryBasedLocalizationSource("AbpWeb",
                new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
                {
                    ["en"] = new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["DefaultError"] = "An error has occurred!",
                        ["DefaultErrorDetail"] = "Error detail not sent by server.",
                        ["DefaultError401"] = "You are not authenticated!",
                        ["DefaultErrorDetail401"] = "You should be authenticated (sign in) in order to perform this operation.",
                        ["DefaultError403"] = "You are not authorized!",
                        ["DefaultErrorDetail403"] = "You are not allowed to perform this operation.",
                        ["DefaultError404"] = "Resource not found!",
                        ["DefaultErrorDetail404"] = "The resource requested could not be found on the server.",
                        ["InternalServerError"] = "An internal error occurred during your request!",
                        ["ValidationError"] = "Your request is not valid!"
                    }
                }));
        }

        /// <summary>The session of a web application reads the request's user.</summary>
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpWebModule).Assembly);
            IocManager.IocContainer.Register(Castle.MicroKernel.Registration.Component.For<Runtime.Session.IAbpSession>()
                .ImplementedBy<Runtime.Session.HttpContextAbpSession>().Named("HttpContextAbpSession").IsDefault().LifestyleSingleton());
        }
    }
}

namespace Abp.Runtime.Session
{
    /// <summary>
    /// The claims of the request's user (HttpContext.User, which goes with the request's work to other
    /// threads; Mono's Thread.CurrentPrincipal stays on its thread), else of the thread's principal.
    /// </summary>
    public class HttpContextAbpSession : ClaimsAbpSession
    {
        public HttpContextAbpSession(Configuration.Startup.IMultiTenancyConfig multiTenancy) : base(multiTenancy) { }

        protected override System.Security.Claims.ClaimsPrincipal Principal
            => HttpContext.Current?.User as System.Security.Claims.ClaimsPrincipal ?? base.Principal;
    }
}
