using Abp.Dependency;
using Abp.WebApi.Configuration;
using Microsoft.Owin;
using Owin;
using UiPath.Api.Controllers;

[assembly: OwinStartup(typeof(UiPath.Web.Startup))]

namespace UiPath.Web
{
    /// <summary>
    /// The OWIN pipeline: bearer tokens read with the options the account controller issues them with,
    /// robots signed in by their key, then the web API's configuration.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.UseOAuthBearerAuthentication(AccountController.OAuthBearerOptions);
            app.Use((context, next) => RobotAuthentication.Authenticate(context, next));
            app.UseWebApi(IocManager.Instance.Resolve<IAbpWebApiConfiguration>().HttpConfiguration);
        }
    }
}
