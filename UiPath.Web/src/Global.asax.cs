using System;
using Abp.Web;
using UiPath.Migrations.Factory;

namespace UiPath.Web
{
    /// <summary>
    /// The web application (Global.asax): starts the modules, then creates and seeds the database when
    /// it is new.
    /// </summary>
    public class WebApiApplication : AbpWebApplication<UiPathWebModule>
    {
        protected override void Application_Start(object sender, EventArgs e)
        {
            base.Application_Start(sender, e);
            new UiPathDbContextFactory().InitializeDatabase();
        }
    }
}
