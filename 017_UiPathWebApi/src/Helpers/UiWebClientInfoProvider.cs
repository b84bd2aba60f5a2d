/*
 * ABP client info provider whose browser description is a "browser / platform" string built from
 * the user agent. It falls back to ASP.NET browser capabilities when the parser returns nothing.
 */
using Abp.Auditing;
using System;
using System.Web;

namespace UiPath.WebApi.Helpers
{
    public class UiWebClientInfoProvider : WebClientInfoProvider
    {
        private readonly HttpContext _httpContext;

        /// <summary>
        /// The context captured here is used when HttpContext.Current is null at call time, e.g. on
        /// a thread without a request context.
        /// </summary>
        public UiWebClientInfoProvider()
        {
            _httpContext = HttpContext.Current;
        }

        protected override string GetBrowserInfo()
        {
            var httpContext = HttpContext.Current ?? _httpContext;

            // Without browser capabilities or a user agent the result is null.
            if (httpContext?.Request.Browser == null || httpContext?.Request.UserAgent == null)
            {
                return null;
            }
            var userAgent = httpContext.Request.UserAgent;
            var platform = UserAgentParser.Platform.GetVersion(userAgent);
            if (string.IsNullOrEmpty(platform))
            {
                // The capability platform gets " Mobile" appended when the user agent contains
                // that word.
                platform = httpContext.Request.Browser.Platform + (userAgent.Contains("Mobile") ? " Mobile" : "");
            }
            var browser = UserAgentParser.Browser.GetVersion(userAgent);
            if (string.IsNullOrEmpty(browser))
            {
                browser = string.Format(
                    "{0} {1}",
                    httpContext.Request.Browser.Browser,
                    httpContext.Request.Browser.Version
                );
            }
            // E.g. browser "X 1.0" and platform "Y" give "X 1.0 / Y".
            return string.Format("{0} / {1}", browser, platform);
        }

    }
}
