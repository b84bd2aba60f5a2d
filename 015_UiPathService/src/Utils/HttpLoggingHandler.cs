/*
 * A message handler that writes one trace line before each request and one after it with the
 * status code and reason, or a warning with the innermost error message if sending throws; the
 * exception is then rethrown as it was. It always wraps a new HttpClientHandler, so requests go
 * straight from it to the network.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Service.Utils
{
    /// <summary>
    /// Traces each request to the server and its answer; with hideUri the address, which may carry
    /// a key, is left out of the trace.
    /// </summary>
    public class HttpLoggingHandler : DelegatingHandler
    {
        private readonly bool _hideUri;

        public HttpLoggingHandler() : this(false)
        {
        }

        public HttpLoggingHandler(bool hideUri) : base(new HttpClientHandler())
        {
            _hideUri = hideUri;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var target = _hideUri ? request.RequestUri.Host : request.RequestUri.ToString();
            Trace.WriteLine($"HTTP {request.Method} {target}");
            try
            {
                var response = await base.SendAsync(request, cancellationToken);
                Trace.WriteLine($"HTTP {request.Method} {target} : {(int)response.StatusCode} {response.ReasonPhrase}");
                return response;
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning($"HTTP {request.Method} {target} failed : {ex.GetBaseException().Message}");
                throw;
            }
        }
    }

    public static class OrchestratorResourceStrings
    {
        public const string MediaType = "application/json";
    }
}
