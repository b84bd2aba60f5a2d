// Stands in for IIS's worker request: what ASP.NET's HttpRequest reads (verb, paths, query,
// headers, the body read beforehand) comes from the HttpListener request. The response is
// written by the OWIN pipeline, so what ASP.NET would send here goes nowhere.
using System;
using System.Linq;
using System.Net;
using System.Web;

namespace IisHost
{
    internal class ListenerWorkerRequest : HttpWorkerRequest
    {
        private readonly HttpListenerRequest _request;
        private readonly byte[] _body;

        public ListenerWorkerRequest(HttpListenerRequest request, byte[] body)
        {
            _request = request;
            _body = body;
        }

        public override string GetUriPath() => _request.Url.AbsolutePath;
        public override string GetFilePath() => _request.Url.AbsolutePath;
        /// <summary>
        /// Path info is always empty here, so the whole path is taken as the file path; IIS splits
        /// a path such as /page.aspx/extra into the file and '/extra' as path info.
        /// </summary>
        public override string GetPathInfo() => string.Empty;
        public override string GetAppPath() => "/";
        public override string GetAppPathTranslated() => AppDomain.CurrentDomain.BaseDirectory;
        public override string GetFilePathTranslated() => AppDomain.CurrentDomain.BaseDirectory + _request.Url.AbsolutePath.TrimStart('/');
        public override string GetQueryString() => _request.Url.Query.TrimStart('?');
        public override string GetRawUrl() => _request.RawUrl;
        public override string GetHttpVerbName() => _request.HttpMethod;
        public override string GetHttpVersion() => "HTTP/" + _request.ProtocolVersion;
        public override string GetRemoteAddress() => _request.RemoteEndPoint?.Address.ToString();
        public override int GetRemotePort() => _request.RemoteEndPoint?.Port ?? 0;
        public override string GetLocalAddress() => _request.LocalEndPoint?.Address.ToString();
        public override int GetLocalPort() => _request.LocalEndPoint?.Port ?? 0;
        public override string GetServerName() => _request.Url.Host;

        public override string GetKnownRequestHeader(int index) => _request.Headers[GetKnownRequestHeaderName(index)];

        public override string[][] GetUnknownRequestHeaders()
            => _request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0).Select(k => new[] { k, _request.Headers[k] }).ToArray();

        public override byte[] GetPreloadedEntityBody() => _body;
        public override int GetPreloadedEntityBodyLength() => _body.Length;
        public override int GetTotalEntityBodyLength() => _body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription) { }
        public override void SendKnownResponseHeader(int index, string value) { }
        public override void SendUnknownResponseHeader(string name, string value) { }
        public override void SendResponseFromMemory(byte[] data, int length) { }
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { }
    }
}
