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
            // Decodes the whole URI once, so percent-encoded OData query options reach the parser
            // as plain text. This needs a live HttpContext and throws without one.
            request.RequestUri = new Uri(HttpContext.Current.Server.UrlDecode(request.RequestUri.ToString()));

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
