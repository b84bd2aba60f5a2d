/*
 * Boots the WPF application through Caliburn's bootstrapper. The static constructor limits Catel's
 * type scan to assemblies whose company attribute is in a fixed list, and the instance constructor
 * sets JIT profiling, invariant culture, assembly resolution and TLS before calling Initialize.
 * OnStartup registers the Catel services and shows the main window unless the process was started
 * for install, update or uninstall. OnExit saves settings, releases the text editor's parse
 * resources and, after an update, stops the older background processes.
 */
using Caliburn.Micro;
using Catel.IoC;
using Catel.Reflection;
using Catel.Services;
using Orc.NuGetExplorer;
using Orchestra.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Threading;
using System.Windows;
using UiPath.Configuration;
using UiPath.Core;
using UiPath.Models;
using UiPath.Project;
using UiPath.Shared.Utilities;
using UiPath.Workflow.Logging;
using UiPath.Workflow.Properties;
using UiPath.Workflow.Search;
using UiPath.Workflow.Search.Interfaces;
using UiPath.Workflow.Services;
using UiPath.Workflow.Services.Interfaces;
using UiPath.Workflow.Views;

namespace UiPath.Workflow
{
    public class AppBootstrapper : BootstrapperBase
    {
        static AppBootstrapper()
        {
            // Compared exactly and case-sensitively with each assembly's company attribute; the
            // evaluator below reads this field, so it must be filled before the evaluator is
            // registered and before InitializeTypes runs.
            _parsedDllCompanies = new List<string>() { "UiPath", "Wild Gums", "WildGums", "CatenaLogic" };
            // The evaluator returns true to skip an assembly, so an assembly with no company
            // attribute, or with a company not in the list, stays out of the type cache.
            TypeCache.ShouldIgnoreAssemblyEvaluators.Add(assembly =>
            {
                var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>();
                if (company == null)
                {
                    return true;
                }

                if (_parsedDllCompanies.Contains(company.Company))
                {
                    return false;
                }

                return true;
            });
            // The scan runs only after the filter is registered, so the filter applies to it.
            TypeCache.InitializeTypes(null, false);
            // Caliburn's log output goes through a CaliburnLogger for every type that asks for a
            // logger.
            LogManager.GetLog = type => new CaliburnLogger(type);
        }

        /// <summary>
        /// Passing true attaches the bootstrapper to the running Application; Initialize is called
        /// last so the culture, resolvers and TLS settings are already in place when startup
        /// begins.
        /// </summary>
        public AppBootstrapper() : base(true)
        {

            //Set profile with paths
            ProfileOptimization.SetProfileRoot(UserConfiguration.CacheFolder);
            // Multicore JIT profile, recorded under the cache folder and reused on later starts.
            ProfileOptimization.StartProfile(UserConfiguration.StudioProfileName);

            //Force invariant culture
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
            // The Default properties make threads created later, such as thread-pool work, use the
            // invariant culture too, not only the current thread.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

            //Assembly resolution
            AppDomain.CurrentDomain.AssemblyResolve += ActivityPackageManager.ResolveAssembly;
            // A reflection-only load that cannot resolve a dependency gets it loaded by its full
            // name in the reflection-only context.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += (sender, args) =>
            {
                return System.Reflection.Assembly.ReflectionOnlyLoad(args.Name);
            };
            // The |= adds TLS 1.1 and 1.2 to whatever protocols are already enabled instead of
            // replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            this.Initialize();
        }

        protected override async void OnStartup(object sender, StartupEventArgs e)
        {
            var serviceLocator = ServiceLocator.Default;

            serviceLocator.RegisterType<IShellService, ShellService>();
            serviceLocator.RegisterType<IApplicationInitializationService, ApplicationInitializationService>();
            serviceLocator.RegisterType<ISplashScreenService, CustomSplashScreenService>();
            serviceLocator.RegisterType<IPackagesUIService, PackagesUIService>();
            serviceLocator.RegisterType<ISearchService, SearchService>();
            serviceLocator.RegisterType<IActivityRepositoryService, ActivityRepositoryService>();
            serviceLocator.RegisterType<ISystemInfoService, SystemInfoService>();
            serviceLocator.RegisterType<IUpdateService, UpdateService>();
            serviceLocator.RegisterType<IOrchestratorLicensingService, OrchestratorLicensingService>();
            NuGetUrlProvider.Instance = new RobotNuGetUrlProvider();

            // Resolving the update service constructs it, and its constructor handles the
            // installer's install, update and uninstall events, so this must happen before the
            // window check below.
            serviceLocator.ResolveType<IUpdateService>(); // Handle install and update

            var args = serviceLocator.ResolveType<IStartUpInfoProvider>()?.Arguments;
            // No window is shown when the first argument contains install, updated or uninstall
            // anywhere in it, so any argument carrying "install" skips the shell; a missing
            // provider or an empty argument list always shows it.
            if (args == null || args.Length == 0 || (!args[0].Contains("install") && !args[0].Contains("updated") && !args[0].Contains("uninstall")))
            {
                // OnStartup is async void, so base.OnStartup runs only after the shell and splash
                // are created, and an exception here is not returned to any caller.
                await serviceLocator.ResolveType<IShellService>().CreateWithSplashAsync<AppWindow>();
            }
            base.OnStartup(sender, e);
        }

        protected override void OnExit(object sender, EventArgs e)
        {
            // Settings are saved first so an exception in the later, partly unguarded steps does
            // not skip them.
            Settings.Default.Save();

            try
            {
                Setup.Cleanup();
            }
            catch(Exception ex)
            {
                Trace.TraceWarning("OnExit->Setup.Cleanup error " + ex.ToString());
            }

            var dispatcher = ActiproSoftware.Text.Parsing.AmbientParseRequestDispatcherProvider.Dispatcher;
            if (dispatcher != null)
            {
                // The shared dispatcher is cleared from the provider before it is disposed, so
                // nothing reads the disposed instance from it.
                ActiproSoftware.Text.Parsing.AmbientParseRequestDispatcherProvider.Dispatcher = null;
                dispatcher.Dispose();
            }
            var repository = ActiproSoftware.Text.Languages.DotNet.Reflection.AmbientAssemblyRepositoryProvider.Repository;
            if (repository != null)
            {
                repository.PruneCache();
            }
            // Only after an update does exit stop the tray client, and it stops the local service
            // only when the proxy reports zero jobs; a null job list compares unequal to 0, so
            // then the service keeps running.
            if (ServiceLocator.Default.ResolveType<IUpdateService>().DidUpdate)
            {
                try
                {
                    // stopping old apps
                    AppInstance.SignalStop(AppInstance.TrayClientStop);
                    if (((UiPathProxy)ServiceFactory.Instance.GetDuplexProxy(null)).ListJobs()?.Count == 0)
                    {
                        AppInstance.SignalStop(AppInstance.LocalServiceStop);
                    }
                }
                catch (Exception updateException)
                {
                    Trace.TraceWarning(string.Format("Closing old Robots failed: {0}", updateException));
                }
            }
            base.OnExit(sender, e);
        }

        private static List<string> _parsedDllCompanies;
    }
}
