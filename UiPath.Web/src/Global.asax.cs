using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Abp.Dependency;
using Abp.Web;
using UiPath.Abp.Quartz;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Resources;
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
            CreateSchedulerTablesOnSqlite();
            base.Application_Start(sender, e);
            new UiPathDbContextFactory().InitializeDatabase();
        }

        /// <summary>
        /// The request's audited action (its auditor lives in the request's items) is stored as the request ends,
        /// unless the request was refused: its work is then not kept.
        /// </summary>
        protected void Application_EndRequest(object sender, EventArgs e)
        {
            if (HttpContext.Current.Response.StatusCode < 400)
                IocManager.Instance.Resolve<IAuditorProvider>().Current?.Commit();
        }

        /// <summary>
        /// The scheduler makes its tables itself on SQL Server only; on SQLite they are made here,
        /// from the same script, when the database the quartz section names has none.
        /// </summary>
        private static void CreateSchedulerTablesOnSqlite()
        {
            var quartz = (NameValueCollection)ConfigurationManager.GetSection("quartz");
            var dataSource = "quartz.dataSource." + quartz?["quartz.jobStore.dataSource"];
            if (quartz?[dataSource + ".provider"] != "SQLite") return;

            using (var connection = new SQLiteConnection(quartz[dataSource + ".connectionString"]))
            {
                connection.Open();
                using (var exists = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name", connection))
                {
                    exists.Parameters.AddWithValue("@name", "QRTZ_JOB_DETAILS");
                    if (Convert.ToInt64(exists.ExecuteScalar()) > 0) return;
                }

                var script = ResourceUtils.GetTextEmbeddedResource("UiPath.Abp.Quartz.Database.create_database.sql", typeof(UiPathAbpQuartzModule).Assembly);
                foreach (var batch in Regex.Split(script, "^GO", RegexOptions.Multiline).Where(b => b.Trim().Length > 0))
                    using (var command = new SQLiteCommand(batch, connection))
                        command.ExecuteNonQuery();
            }
        }
    }
}
