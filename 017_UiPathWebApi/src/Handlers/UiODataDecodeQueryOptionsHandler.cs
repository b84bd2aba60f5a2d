using Abp.Dependency;
using Abp.WebApi.Configuration;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace UiPath.WebApi.Handlers
{
    public class UiODataDecodeQueryOptionsHandler : DelegatingHandler, ITransientDependency
    {
        private readonly IAbpWebApiConfiguration _configuration;

        public UiODataDecodeQueryOptionsHandler(IAbpWebApiConfiguration configuration)
        {
            _configuration = configuration;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Decodes the path and each query option name and value once, so percent-encoded OData query options
            // reach the parser as plain text; a decoded &, #, % or + is escaped again and stays in its value.
            // This needs a live HttpContext and throws without one.
            request.RequestUri = new Uri(HttpContext.Current.Server.UrlDecode(request.RequestUri.GetLeftPart(UriPartial.Path)) + DecodeQueryOptions(request.RequestUri.Query));

            return await base.SendAsync(request, cancellationToken);
        }

        private static string DecodeQueryOptions(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return query;
            }

            var options = query.TrimStart('?').Split('&');
            for (var i = 0; i < options.Length; i++)
            {
                var parts = options[i].Split(new[] { '=' }, 2);
                for (var j = 0; j < parts.Length; j++)
                {
                    parts[j] = HttpContext.Current.Server.UrlDecode(parts[j])
                        .Replace("%", "%25").Replace("&", "%26").Replace("#", "%23").Replace("+", "%2B");
                }

                options[i] = string.Join("=", parts);
            }

            return "?" + string.Join("&", options);
        }
    }
}
