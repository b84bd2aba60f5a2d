// Stand-in for ASP.NET Boilerplate (Abp.Web.Api.dll): an HTTP method as ABP's HttpVerb.
using System;
using System.Net.Http;
using Abp.Web;

namespace Abp.WebApi.Controllers.Dynamic.Selectors
{
    public static class HttpMethodExtensions
    {
        public static HttpVerb ToHttpVerb(this HttpMethod method)
            => Enum.TryParse<HttpVerb>(method.Method, true, out var verb) ? verb : throw new AbpException("Unknown HTTP METHOD: " + method);
    }
}
