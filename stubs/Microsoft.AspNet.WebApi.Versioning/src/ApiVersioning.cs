// Stands in for Microsoft.AspNet.WebApi.Versioning.dll. The controllers here declare no versions,
// so all of them implement the default version: a request asking (through the reader) for
// another version is refused with 400 "UnsupportedApiVersion"; with ReportApiVersions every
// response carries "api-supported-versions".
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Web.Http.Versioning;

namespace Microsoft.Web.Http
{
    public class ApiVersion : IEquatable<ApiVersion>
    {
        public ApiVersion(int majorVersion, int minorVersion) { MajorVersion = majorVersion; MinorVersion = minorVersion; }
        public int? MajorVersion { get; }
        public int? MinorVersion { get; }

        /// <summary>
        /// Only "major" or "major.minor" with integer parts parses here, so "1.0-beta" or a
        /// group-version date such as "2016-07-01" is refused; the library accepts both forms.
        /// </summary>
        public static bool TryParse(string text, out ApiVersion version)
        {
            version = null;
            var parts = (text ?? string.Empty).Split('.');
            if (parts.Length > 2 || !int.TryParse(parts[0], out var major)) return false;
            var minor = 0;
            if (parts.Length == 2 && !int.TryParse(parts[1], out minor)) return false;
            version = new ApiVersion(major, minor);
            return true;
        }

        public bool Equals(ApiVersion other) => other != null && MajorVersion == other.MajorVersion && MinorVersion == other.MinorVersion;
        public override bool Equals(object obj) => Equals(obj as ApiVersion);
        public override int GetHashCode() => (MajorVersion ?? 0) * 397 ^ (MinorVersion ?? 0);
        public override string ToString() => MajorVersion + "." + MinorVersion;
    }
}

namespace Microsoft.Web.Http.Versioning
{
    public interface IApiVersionReader
    {
        string Read(HttpRequestMessage request);
    }

    public class HeaderApiVersionReader : IApiVersionReader
    {
        private readonly string[] _headerNames;
        public HeaderApiVersionReader(params string[] headerNames) { _headerNames = headerNames; }

        public string Read(HttpRequestMessage request)
            => _headerNames.Select(name => request.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null)
                .FirstOrDefault(value => !string.IsNullOrEmpty(value));
    }

    public interface IApiVersionSelector
    {
        ApiVersion SelectVersion(HttpRequestMessage request);
    }

    /// <summary>Picks the current (highest) implemented version, here the default.</summary>
    public class CurrentImplementationApiVersionSelector : IApiVersionSelector
    {
        private readonly ApiVersioningOptions _options;
        public CurrentImplementationApiVersionSelector(ApiVersioningOptions options) { _options = options; }
        public ApiVersion SelectVersion(HttpRequestMessage request) => _options.DefaultApiVersion;
    }

    public class ApiVersioningOptions
    {
        public bool ReportApiVersions { get; set; }
        public bool AssumeDefaultVersionWhenUnspecified { get; set; }
        public ApiVersion DefaultApiVersion { get; set; } = new ApiVersion(1, 0);
        /// <summary>
        /// The default here reads an "api-version" request header, while the library's default
        /// reader takes the version from the query string (and URL segments) rather than a header.
        /// </summary>
        public IApiVersionReader ApiVersionReader { get; set; } = new HeaderApiVersionReader("api-version");
        /// <summary>
        /// This stays null by default and the handler below never reads it, while the library sets
        /// a DefaultApiVersionSelector here.
        /// </summary>
        public IApiVersionSelector ApiVersionSelector { get; set; }
    }

    internal class ApiVersionHandler : DelegatingHandler
    {
        private readonly ApiVersioningOptions _options;
        public ApiVersionHandler(ApiVersioningOptions options) { _options = options; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var text = _options.ApiVersionReader.Read(request);
            HttpResponseMessage response;
            if (text == null && !_options.AssumeDefaultVersionWhenUnspecified)
                response = Error(request, "ApiVersionUnspecified", "An API version is required, but was not specified.");
            else if (text != null && (!ApiVersion.TryParse(text, out var version) || !version.Equals(_options.DefaultApiVersion)))
                response = Error(request, "UnsupportedApiVersion", $"The HTTP resource that matches the request URI '{request.RequestUri}' does not support the API version '{text}'.");
            else
                response = await base.SendAsync(request, cancellationToken);

            if (_options.ReportApiVersions) response.Headers.TryAddWithoutValidation("api-supported-versions", _options.DefaultApiVersion.ToString());
            return response;
        }

        private static HttpResponseMessage Error(HttpRequestMessage request, string code, string message)
            => request.CreateResponse(HttpStatusCode.BadRequest, new { Error = new { Code = code, Message = message } });
    }
}

namespace System.Web.Http
{
    public static class HttpConfigurationExtensions
    {
        public static void AddApiVersioning(this HttpConfiguration configuration, Action<ApiVersioningOptions> setupAction)
        {
            var options = new ApiVersioningOptions();
            setupAction(options);
            configuration.Properties["MS_ApiVersioningOptions"] = options;
            configuration.MessageHandlers.Insert(0, new ApiVersionHandler(options));
        }
    }
}
