using System;
using System.Web;
using Abp.Dependency;
using UiPath.Core.Interfaces;

namespace UiPath.Web
{
    /// <summary>
    /// The links the server mails: pages of the web application at the address the request came to.
    /// </summary>
    public class UrlResolver : IUrlResolver, ITransientDependency
    {
        public string GetResetPasswordUrl(long userId, string token) => Link("account/resetpassword", userId, "token", token);

        public string GetEmailConfirmationUrl(long userId, string code) => Link("account/confirmemail", userId, "code", code);

        private static string Link(string page, long userId, string name, string value)
            => $"{HttpContext.Current?.Request.Url.GetLeftPart(UriPartial.Authority) ?? "http://127.0.0.1"}/#/{page}?userId={userId}&{name}={Uri.EscapeDataString(value ?? string.Empty)}";
    }
}
