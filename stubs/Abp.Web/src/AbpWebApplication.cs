// Stand-in for ASP.NET Boilerplate (Abp.Web.dll): AbpWebApplication, the HttpApplication (Global.asax)
// base class that starts the application's startup module with the web application and ends it with it.
using System;
using System.Web;

namespace Abp.Web
{
    public abstract class AbpWebApplication<TStartupModule> : HttpApplication
        where TStartupModule : Modules.AbpModule
    {
        public static AbpBootstrapper AbpBootstrapper { get; } = AbpBootstrapper.Create<TStartupModule>();

        protected virtual void Application_Start(object sender, EventArgs e) => AbpBootstrapper.Initialize();

        protected virtual void Application_End(object sender, EventArgs e) => AbpBootstrapper.Dispose();
    }
}
