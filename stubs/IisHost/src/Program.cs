// Stands in for IIS (the web server and ASP.NET's application host): serves a web application
// folder (web.config, Global.asax, bin/) on 127.0.0.1 through HttpListener.
//   mono IisHost.exe SITE_FOLDER [-port 8080] [-data DIR]
// As IIS does, it runs the application in its own domain (base folder the site, configuration its
// web.config, assemblies from bin/, |DataDirectory| its App_Data unless -data names another), runs
// Application_Start of the class Global.asax inherits, then the OWIN startup the bin assemblies
// name (OwinStartupAttribute), and hands every request to that OWIN pipeline with an HttpContext
// (HttpContext.Current) for the request, as the integrated pipeline does.
using System;
using System.IO;
using System.Threading;

namespace IisHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args[0].StartsWith("-"))
            {
                Console.Error.WriteLine("Usage: IisHost.exe SITE_FOLDER [-port 8080] [-data DIR]");
                return 2;
            }
            var site = Path.GetFullPath(args[0]);
            var port = 8080;
            string data = null;
            for (var i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "-port") port = int.Parse(args[i + 1]);
                else if (args[i] == "-data") data = Path.GetFullPath(args[i + 1]);
            }

            var setup = new AppDomainSetup
            {
                ApplicationBase = site,
                ConfigurationFile = Path.Combine(site, "web.config"),
                PrivateBinPath = "bin",
                ApplicationName = Path.GetFileName(site.TrimEnd('/'))
            };
            var domain = AppDomain.CreateDomain("site", null, setup);
            data = data ?? Path.Combine(site, "App_Data");
            Directory.CreateDirectory(data);
            domain.SetData("DataDirectory", data);

            var host = (SiteHost)domain.CreateInstanceFromAndUnwrap(typeof(SiteHost).Assembly.Location, typeof(SiteHost).FullName);
            try
            {
                host.Start(port);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The site could not start: " + ex.Message);
                return 1;
            }
            Console.WriteLine($"Site {site} started on http://127.0.0.1:{port}/ (Ctrl+C stops it)");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            host.Stop();
            Console.WriteLine("Site stopped.");
            return 0;
        }
    }
}
