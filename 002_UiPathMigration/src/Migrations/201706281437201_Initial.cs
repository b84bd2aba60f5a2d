/*
 * Defines one migration in four phase classes that share a single timestamp; the pre-initialize,
 * post-initialize and pre-deploy steps do nothing, and the post-deploy step edits the site's
 * web.config. Its Run works on the file at environmentParameters.Website.WebConfigPath in three
 * steps. First it adds an nwebsec section when none exists. Then it writes a fixed list of
 * assembly binding redirects through the inherited utilities helper. Last, it creates a Windows
 * event log source for each NLog EventLog target found in that same file. The nwebsec edit is
 * saved to disk before the binding helper is given the same path.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace UiPath.Migration.Migrations
{
    /// <summary>
    /// All four classes in this file carry this same timestamp value; their base classes are what
    /// tell the phases apart.
    /// </summary>
    [MigrationTimestamp("201706281437201")]
    public sealed class Initial_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Initial_PreInitialize(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        /// <summary>
        /// Left empty: this migration changes nothing before environment initialization.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201706281437201")]
    public sealed class Initial_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Initial_PostInitialize(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201706281437201")]
    public sealed class Initial_PreDeploy : PreDeployEnvironmentMigration
    {
        public Initial_PreDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201706281437201")]
    public sealed class Initial_PostDeploy : PostDeployEnvironmentMigration
    {
        public Initial_PostDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
            // The order matters to the file's contents: the XML edit below loads and saves the
            // whole document on its own, so it finishes before the helper-based binding changes
            // start on the same path.
            AddNwebsecSection();
            SetAssemblyBindings();
            CreateEventLogSources();
        }

        private void CreateEventLogSources()
        {
            // The query uses the nlog and xsi prefixes, so it can only match if SelectXml binds
            // them to the NLog and XML Schema instance namespaces; with no EventLog targets the
            // loop below does nothing.
            XmlNodeList eventLogTargets = utilities.SelectXml(
                environmentParameters.Website.WebConfigPath,
                "//configuration/nlog:nlog/nlog:targets/nlog:target[@xsi:type='EventLog']");

            foreach (XmlElement target in eventLogTargets)
            {
                // GetAttribute returns an empty string, not null, when the target has no log or
                // source attribute.
                string eventLogName = target.GetAttribute("log");
                string source = target.GetAttribute("source");

                // Checking first lets the step run again without failing, because
                // EventLog.CreateEventSource throws when the source is already registered.
                if (!EventLog.SourceExists(source))
                {
                    LogMessage(String.Format("Creating event log source {0}", source), MessageLevel.Info);
                    EventLog.CreateEventSource(source, eventLogName);
                }
            }
        }

        /// <summary>
        /// When /configuration has no nwebsec child, appends
        /// &lt;nwebsec&gt;&lt;httpHeaderSecurityModule xmlns="…nwebsec namespace…"
        /// xsi:noNamespaceSchemaLocation="…"/&gt;&lt;/nwebsec&gt; as the last child of
        /// configuration. A second run finds the section and adds nothing.
        /// </summary>
        private void AddNwebsecSection()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(environmentParameters.Website.WebConfigPath);
            // Precondition: the root element is configuration; otherwise this is null and the
            // AppendChild below cannot run.
            var configuration = doc.SelectSingleNode("/configuration");

            // An existing section is left as it is; the document is written back as loaded and the
            // method returns.
            if (doc.SelectSingleNode("/configuration/nwebsec") != null)
            {
                doc.Save(environmentParameters.Website.WebConfigPath);
                return;
            }

            // The outer element has no namespace, while the inner one is created in the nwebsec
            // namespace, which is written as a default xmlns on that element when saved.
            var nwebsec = doc.CreateElement("nwebsec");
            var httpHeaderSecurityModule = doc.CreateElement("httpHeaderSecurityModule", "http://nwebsec.com/HttpHeaderSecurityModuleConfig.xsd");
            // The prefix, local name and URI overload yields xsi:noNamespaceSchemaLocation;
            // XmlDocument writes the xsi declaration on save if it is not already in scope.
            XmlAttribute noNamespaceSchemaLocation = doc.CreateAttribute(
                "xsi",
                "noNamespaceSchemaLocation",
                "http://www.w3.org/2001/XMLSchema-instance");

            noNamespaceSchemaLocation.Value = "NWebsecConfig/HttpHeaderSecurityModuleConfig.xsd";
            httpHeaderSecurityModule.SetAttributeNode(noNamespaceSchemaLocation);
            nwebsec.AppendChild(httpHeaderSecurityModule);
            configuration.AppendChild(nwebsec);
            doc.Save(environmentParameters.Website.WebConfigPath);
        }

        private void SetAssemblyBindings()
        {
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Web.Optimization", "31bf3856ad364e35", "1.0.0.0-1.1.0.0", "1.1.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "WebGrease", "31bf3856ad364e35", "0.0.0.0-1.6.5135.21930", "1.6.5135.21930");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Newtonsoft.Json", "30ad4fe6b2a6aeed", "0.0.0.0-9.0.0.0", "9.0.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "FluentMigrator", "aacfc7de5acabf05", "0.0.0.0-1.2.0.0", "1.2.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Antlr3.Runtime", "eb42632606e9261f", "0.0.0.0-3.5.0.2", "3.5.0.2");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Web.Http", "31bf3856ad364e35", "0.0.0.0-5.2.3.0", "5.2.3.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Net.Http.Formatting", "31bf3856ad364e35", "0.0.0.0-5.2.3.0", "5.2.3.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Web.Http.WebHost", "31bf3856ad364e35", "0.0.0.0-5.2.3.0", "5.2.3.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "AutoMapper", "be96cd2c38ef1005", "0.0.0.0-5.1.1.0", "5.1.1.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.Owin", "31bf3856ad364e35", "0.0.0.0-3.0.1.0", "3.0.1.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.Owin.Security", "31bf3856ad364e35", "0.0.0.0-3.0.1.0", "3.0.1.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.Owin.Security.OAuth", "31bf3856ad364e35", "0.0.0.0-3.0.1.0", "3.0.1.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.Owin.Security.Cookies", "31bf3856ad364e35", "0.0.0.0-3.0.1.0", "3.0.1.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Collections.Immutable", "b03f5f7f11d50a3a", "0.0.0.0-1.2.0.0", "1.2.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Web.Helpers", "31bf3856ad364e35", "1.0.0.0-3.0.0.0", "3.0.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Web.WebPages", "31bf3856ad364e35", "1.0.0.0-3.0.0.0", "3.0.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Web.Mvc", "31bf3856ad364e35", "0.0.0.0-5.2.3.0", "5.2.3.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.OData.Edm", "31bf3856ad364e35", "0.0.0.0-6.15.0.0", "6.15.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.OData.Core", "31bf3856ad364e35", "0.0.0.0-6.15.0.0", "6.15.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.Spatial", "31bf3856ad364e35", "0.0.0.0-6.15.0.0", "6.15.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Web.Cors", "31bf3856ad364e35", "0.0.0.0-5.2.3.0", "5.2.3.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "NLog", "5120e14c03d0593c", "0.0.0.0-4.0.0.0", "4.0.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.AspNet.SignalR.Core", "31bf3856ad364e35", "0.0.0.0-2.2.1.0", "2.2.1.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Web.OData", "31bf3856ad364e35", "0.0.0.0-6.0.0.0", "6.0.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Common.Logging.Core", "af08829b84f0328e", "0.0.0.0-3.3.1.0", "3.3.1.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Common.Logging", "af08829b84f0328e", "0.0.0.0-3.3.1.0", "3.3.1.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "EntityFramework.DynamicFilters", "146423a1b8d60775", "0.0.0.0-1.4.11.0", "1.4.11.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.Data.Edm", "31bf3856ad364e35", "0.0.0.0-5.7.0.0", "5.7.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.Data.OData", "31bf3856ad364e35", "0.0.0.0-5.7.0.0", "5.7.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "System.Spatial", "31bf3856ad364e35", "0.0.0.0-5.7.0.0", "5.7.0.0");
        }
    }
}
