/*
 * Runs application startup in stages that the shell host calls in turn, two of which hold code
 * here. Before the shell is created it registers the Actipro license and parse dispatcher, sets
 * the theme, creates the named commands with their key gestures and initializes the activity
 * repository. After the shell is shown it checks the license, opens a workflow or project named on
 * the command line, publishes the selector-editor setting to the app domain, then starts analytics
 * and the automatic update.
 */
using ActiproSoftware.Products;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using ActiproSoftware.Windows.Themes;
using Catel;
using Catel.IO;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using InputGesture = Catel.Windows.Input.InputGesture;
using Exceptionless;
using Orchestra.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using UiPath.Core;
using UiPath.Core.Licensing;
using UiPath.Workflow.Services.Interfaces;
using UiPath.Workflow.Views;

namespace UiPath.Workflow.Services
{
    public class ApplicationInitializationService : IApplicationInitializationService
    {
        /// <summary>
        /// The locator is only checked for null; later steps resolve services from
        /// ServiceLocator.Default.
        /// </summary>
        public ApplicationInitializationService(IServiceLocator serviceLocator)
        {
            Argument.IsNotNull("serviceLocator", serviceLocator);
        }

        public async Task InitializeBeforeShowingSplashScreenAsync()
        {
            
        }

        public async Task InitializeBeforeCreatingShellAsync()
        {
            // Steps run one after another: Actipro registration completes before the theme and
            // commands are set up, and the activity repository is initialized only after command
            // creation has finished.
            await RunAndWaitAsync(InitActipro);
            SetTheme();
            await RegisterTypesAsync();
            await InitializeCommandsAsync();

            ServiceLocator.Default.ResolveType<IActivityRepositoryService>().Initialize();
        }

        public async Task InitializeAfterCreatingShellAsync()
        {
            
        }

        private async Task RegisterTypesAsync()
        {
        }

        public async Task InitializeBeforeShowingShellAsync()
        {
			
        }

        public async Task InitializeAfterShowingShellAsync()
        {
            // The license check and any dialog it shows come before a file from the command line
            // is opened.
            await CheckLicense();
            
            await OpenFromArguments();

            // Stored as app-domain data under the key UseSelectorEditor, so it can be read back
            // with AppDomain.CurrentDomain.GetData.
            AppDomain.CurrentDomain.SetData("UseSelectorEditor",Properties.Settings.Default.UseSelectorEditor);

            // Analytics start and the update check are handed together to RunAndWaitAsync and
            // awaited before this stage completes.
            await RunAndWaitAsync(
                StartAnalytics,
                ServiceLocator.Default.ResolveType<IUpdateService>().AutoUpdateAsync
                );
        }
        private async Task InitializeCommandsAsync()
        {
            // Each command is registered by name, with a key gesture where one is given; commands
            // without a gesture, such as OpenFromWorkflowCommand, are still created so that
            // OpenFromArguments can fetch them by name.
            var commandManager = ServiceLocator.Default.ResolveType<ICommandManager>();
            var commandInfoService = ServiceLocator.Default.ResolveType<ICommandInfoService>();
            var keyboardMappingsService = ServiceLocator.Default.ResolveType<IKeyboardMappingsService>();

            // Interface
            commandManager.CreateCommand("DisableActivityCommand", new InputGesture(Key.D, ModifierKeys.Control));
            commandManager.CreateCommand("EnableActivityCommand", new InputGesture(Key.E, ModifierKeys.Control));
            commandManager.CreateCommand("SurroundWithTryCommand", new InputGesture(Key.T, ModifierKeys.Control));
            commandManager.CreateCommand("NewProjectCommand", new InputGesture(Key.N, ModifierKeys.Control | ModifierKeys.Shift));
            commandManager.CreateCommand("NewWorkflowCommand", new InputGesture(Key.N, ModifierKeys.Control));
            commandManager.CreateCommand("OpenProjectCommand", new InputGesture(Key.O, ModifierKeys.Control));
            commandManager.CreateCommand("OpenHelpLinkCommand", new InputGesture(Key.F1));
            commandManager.CreateCommand("OpenLogsFolderCommand", new InputGesture(Key.L, ModifierKeys.Control));
            commandManager.CreateCommand("OpenFromWorkflowCommand");
            commandManager.CreateCommand("OpenFromProjectCommand");
            commandManager.CreateCommand("RemoveAllBreakpoints", new InputGesture(Key.F9, ModifierKeys.Shift));

            // Workflow
            commandManager.CreateCommand("SaveCommand", new InputGesture(Key.S, ModifierKeys.Control));
            commandManager.CreateCommand("SaveAllCommand", new InputGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));
            commandManager.CreateCommand("RunWorkflowCommand", new InputGesture(Key.F5));
            commandManager.CreateCommand("DebugWorkflowCommand", new InputGesture(Key.F7));
            commandManager.CreateCommand("ValidateWorkflowCommand", new InputGesture(Key.F8));
            // Debug
            commandManager.CreateCommand("ToggleBreakpointCommand", new InputGesture(Key.F9));
            commandManager.CreateCommand("StepOverCommand", new InputGesture(Key.F11, ModifierKeys.Shift));
            commandManager.CreateCommand("StepIntoCommand", new InputGesture(Key.F11));
            commandManager.CreateCommand("BreakCommand", new InputGesture(Key.Pause));
            commandManager.CreateCommand("StopWorkflowCommand", new InputGesture(Key.F12));

            // Recording
            commandManager.CreateCommand("RecordWeb", new InputGesture(Key.W, ModifierKeys.Alt | ModifierKeys.Control));
            commandManager.CreateCommand("RecordBasic", new InputGesture(Key.B, ModifierKeys.Alt | ModifierKeys.Control));
            commandManager.CreateCommand("RecordCitrix", new InputGesture(Key.C, ModifierKeys.Alt | ModifierKeys.Control));
            commandManager.CreateCommand("RecordDesktop", new InputGesture(Key.D, ModifierKeys.Alt | ModifierKeys.Control));

            // Search
            commandManager.CreateCommand("UniversalSearchCommand", new InputGesture(Key.F, ModifierKeys.Control));
            commandManager.CreateCommand("FocusSearchBarCommand", new InputGesture(Key.F, ModifierKeys.Alt | ModifierKeys.Control));

            // Packages
            commandManager.CreateCommand("ShowPackagesCommand", new InputGesture(Key.P, ModifierKeys.Control));

            // The mappings file is written only when it is absent from the Catel application data
            // directory; an existing file is left as is.
            if (!File.Exists(Catel.IO.Path.Combine(Catel.IO.Path.GetApplicationDataDirectory(), "keyboardmappings.xml")))
			    keyboardMappingsService.Save();
        }

        private void InitActipro()
        {
            // Register Actipro
            var actiproLicenceOwner = "UiPath";
            var actiproLicence = "YOUR-ACTIPRO-LICENSE-KEY";
            // The license is registered before the threaded dispatcher is set, so Actipro parse
            // requests are handled on worker threads.
            ActiproLicenseManager.RegisterLicense(actiproLicenceOwner, actiproLicence);

            AmbientParseRequestDispatcherProvider.Dispatcher = new ThreadedParseRequestDispatcher();
        }

        private static void SetTheme()
        {
            // Native themes are enabled first; the theme name is the enum name plus a suffix,
            // giving VisualStudio2013Blue.
            ThemeManager.AreNativeThemesEnabled = true;
            var vsTheme = ThemeName.VisualStudio2013.ToString();
            ThemeManager.CurrentTheme = $"{vsTheme}Blue";
        }

        /// <summary>
        /// Checks the license, either locally or through the IOrchestratorLicensingService:
        /// - 1. if the license acquired from Orchestrator is invalid show the activation and registration form
        /// - 2. if the application is still not licensed, shut it down.
        /// </summary>
        private static async Task CheckLicense()
        {
            bool isLicensed;
            // With an external provider only the local license is consulted. Otherwise the
            // licensing service is resolved and initialized on a worker thread and asked for a
            // license, and the dialog is offered only when that does not license the run.
            if (Properties.Settings.Default.LicenseProvider == LicenseProvider.External)
            {
                await ShowLicenseDialogIfNeeded(null);
                isLicensed = License.Activated;
            }
            else
            {
                var orchestratorLicense = await Task.Run(() =>
                {
                    var orchestratorLicensingService =
                        ServiceLocator.Default.ResolveType<IOrchestratorLicensingService>();
                    orchestratorLicensingService.Initialize();
                    return orchestratorLicensingService;
                });

                try
                {
                    // A failed acquisition is traced and treated as unlicensed, so the dialog can
                    // still license the run.
                    await RunAndWaitAsync(orchestratorLicense.AcquireLicense);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Startup Acquire License exception " + e);
                }

                if (!orchestratorLicense.IsLicensed)
                {
                    await ShowLicenseDialogIfNeeded(orchestratorLicense);
                }

                // Either source is enough: the service's license, or a local license activated
                // through the dialog.
                isLicensed = orchestratorLicense.IsLicensed || License.Activated;
            }

            if (isLicensed)
            {
                // System info is refreshed only for a licensed run; an unlicensed one asks the WPF
                // application to shut down.
                ServiceLocator.Default.ResolveType<ISystemInfoService>()?.RefreshInfo();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        private static async Task ShowLicenseDialogIfNeeded(IOrchestratorLicensingService orchestratorLicensingService)
        {
            // The license is refreshed before its flags are read, and any one of the three being
            // false shows the dialog. It is modal and owned by the main window, so the caller
            // reads License.Activated only after it closes.
            await RunAndWaitAsync(License.Refresh);
            if (!License.Activated || !License.Registered || !License.InMaintenance)
            {
                // show the welcome dialog if one or more of the following scenarios are true:
                // - the License is not activated
                // - the License is not registered
                // - the Free trial/EPA is finished

                var uiService = new WelcomeDialog(orchestratorLicensingService)
                {
                    Owner = Application.Current.MainWindow
                };

                uiService.ShowDialog();
            }
        }

        private static async Task OpenFromArguments()
        {
            // Only the first argument is used; its ending picks the command, and an argument
            // matching neither the workflow extension nor the project file name is ignored.
            String[] args = ServiceLocator.Default.ResolveType<IStartUpInfoProvider>()?.Arguments;

            if (args == null || args.Length == 0)
                return;

            string commandName = null;

            if (args[0].EndsWith(Project.Properties.Resources.WorkflowExtension))
                commandName = "OpenFromWorkflowCommand";
            else if (args[0].EndsWith(Project.Properties.Resources.ProjectFileName))
                commandName = "OpenFromProjectCommand";

            // The command runs on the UI dispatcher at Background priority with the path as its
            // parameter, after pending higher-priority UI work.
            if (commandName != null)
                await Application.Current.Dispatcher.InvokeAsync(
                    () => ServiceLocator.Default.ResolveType<ICommandManager>().GetCommand(commandName).Execute(args[0]),
                    System.Windows.Threading.DispatcherPriority.Background
                    );
        }

        private static void StartAnalytics()
        {
            try
            {
                // A failure while starting the Exceptionless client is traced as a warning and
                // does not stop startup.
                ExceptionlessClient.Default.Startup("YOUR-EXCEPTIONLESS-API-KEY");

                // For the Community edition, sessions are switched off when the enableUseSessions
                // setting is true or absent; when it is false no session call is made.
                if ((ServiceLocator.Default.ResolveType<ISystemInfoService>()).Edition == Edition.Community
                    && ExceptionlessClient.Default.Configuration.Settings.GetBoolean("enableUseSessions", true))
                    ExceptionlessClient.Default.Configuration.UseSessions(false);
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.ToString());
            }
        }

        // used to serialize lower startup high impact inits
        private static async Task RunAndWaitAsync(params Action[] actions)
        {
            await TaskHelper.RunAndWaitAsync(actions);
        }
    }
}
