/*
 * Drives studio services that work without WPF directly, each test with its own temp folder.
 * Dispose closes any open project and then deletes that folder. ProjectManager is static and
 * shared, so tests rely on Dispose to close projects and detach their static event handlers in
 * finally blocks. Tests that need the robot service run through one of two helpers.
 * WithoutRobotService points the service URL at a port that only accepts and drops connections.
 * WithRobotService hosts a RobotService on a free port. Both clear the URL setting afterwards.
 * Location and Result give the search service fixed data.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using Catel.Logging;
using UiPath.Core;
using UiPath.Core.Licensing;
using UiPath.Core.Licensing.EnumExtensions;
using UiPath.Models;
using UiPath.Project;
using UiPath.Project.SourceControl;
using UiPath.Service;
using UiPath.Service.Settings;
using UiPath.Studio.Workflow.Wizards.Recording;
using UiPath.Workflow.Configuration;
using UiPath.Workflow.Execution;
using UiPath.Workflow.ExpressionEditor;
using UiPath.Workflow.Logging;
using UiPath.Workflow.Properties;
using UiPath.Workflow.Search;
using UiPath.Workflow.Services;
using UiPath.Workflow.Utilities;
using Xunit;

namespace UiPath.Workflow.Tests
{
    /// <summary>
    /// The studio's jobs that run without WPF (absent from Mono): search, projects, settings,
    /// output logs, expression snippets, licensing and running through the robot client, new
    /// projects, import, publish and recording.
    /// </summary>
    public class StudioTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid().ToString("N"));

        public StudioTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            // Closing first leaves no current project pointing into the folder about to be
            // deleted.
            ProjectManager.Close();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// A search location over a fixed list of item names. Each search returns a new list with a
        /// Result for every item that SearchHelper.Match accepts for the text and options.
        /// </summary>
        private class Location : ISearchLocation
        {
            private readonly string[] _items;
            public Location(string name, params string[] items) { Name = name; _items = items; }
            public string Name { get; }
            public IEnumerable<ISearchResult> GetSearchResults(string text, SearchOptions option) =>
                _items.Where(i => SearchHelper.Match(i, text, option)).Select(i => new Result { Name = i }).ToList();
            public void FocusResult(ISearchResult result) { }
            public void RemoveFocusResult(ISearchResult result) { }
        }

        private class Result : ISearchResult
        {
            public string Name { get; set; }
            /// <summary>
            /// The description repeats the name, so results differ only by name.
            /// </summary>
            public string Description => Name;
        }

        [Fact]
        public void Search_gives_the_hits_of_each_location_in_the_asked_categories()
        {
            var service = new SearchService();
            var workflow = new Location("Main", "Read invoice", "Send mail");
            var toolbox = new Location("Toolbox", "Invoice reader");
            var empty = new Location("Other", "Log message");
            service.AddLocation(workflow, "Workflows");
            // Two locations share the Workflows category, and toolbox is in Activities, which the
            // search does not ask for.
            service.AddLocation(empty, "Workflows");
            service.AddLocation(toolbox, "Activities");

            var found = service.Search("invoice", new[] { "Workflows" });

            // Keys hold only locations with a hit. empty matches nothing, and toolbox's category
            // was not asked for, so only workflow remains.
            Assert.Equal(new[] { workflow }, found.Keys);
            Assert.Equal(new[] { "Read invoice" }, found[workflow].Select(r => r.Name));
            // Removing toolbox leaves the Activities category present but empty. Removing it
            // again, or adding with a null category, throws ArgumentException.
            service.RemoveLocation(toolbox);
            Assert.Empty(service.GetSearchLocations()["Activities"]);
            Assert.Throws<ArgumentException>(() => service.RemoveLocation(toolbox));
            Assert.Throws<ArgumentException>(() => service.AddLocation(toolbox, null));
        }

        /// <summary>
        /// The rows show that MatchWholeWord compares against the whole text: Invoice matches
        /// invoice, but Read Invoice does not. Case is ignored unless MatchCase is set, and a null
        /// text never matches.
        /// </summary>
        [Theory]
        [InlineData("Read Invoice", "invoice", SearchOptions.None, true)]
        [InlineData("Read Invoice", "invoice", SearchOptions.MatchCase, false)]
        [InlineData("Invoice", "invoice", SearchOptions.MatchWholeWord, true)]
        [InlineData("Read Invoice", "invoice", SearchOptions.MatchWholeWord, false)]
        [InlineData("Invoice 2026", @"\d{4}$", SearchOptions.UseRegularExpression, true)]
        [InlineData(null, "invoice", SearchOptions.None, false)]
        public void Search_text_matches_by_the_options(string? text, string search, SearchOptions options, bool expected) =>
            Assert.Equal(expected, SearchHelper.Match(text, search, options));

        [Fact]
        public void Opening_a_project_connects_its_providers_and_tells_the_studio()
        {
            var dir = Path.Combine(_dir, "Invoices");
            // The project is named after its folder, and its main workflow is Main.xaml, as
            // asserted below.
            var project = ProjectManager.CreateProject(dir);
            var fileSystem = new ProjectFileSystem();
            // The provider is registered before Open, so opening connects it and closing
            // disconnects it.
            ProjectManager.RegisterSourceControlProvider(fileSystem);
            var events = new List<string>();
            // The handlers record the order of events. They are removed in finally because the
            // events are static and would outlive the test.
            EventHandler<ProjectEventArgs> opened = (s, e) => events.Add("opened " + e.Project.Name);
            EventHandler<ProjectEventArgs> closed = (s, e) => events.Add("closed " + e.Project.Name);
            ProjectManager.ProjectOpened += opened;
            ProjectManager.ProjectClosed += closed;
            try
            {
                ProjectManager.Open(project);
                var nested = Path.Combine(dir, "Flows", "Step.xaml");
                Directory.CreateDirectory(Path.GetDirectoryName(nested));

                Assert.Equal(("Invoices", "Main.xaml"), (project.Name, project.MainWorkflow));
                Assert.True(fileSystem.IsConnected());
                Assert.Same(fileSystem, ProjectManager.GetRegisteredSourceControlProvider<ProjectFileSystem>());
                // A path in a folder nested inside the project counts as part of it and resolves
                // to the project directory. A file beside the project folder does not.
                Assert.True(ProjectManager.IsFromProject(nested));
                Assert.False(ProjectManager.IsFromProject(Path.Combine(_dir, "Other.xaml")));
                Assert.Equal(dir, ProjectManager.GetProjectDirectory(nested));
                Assert.Equal("Invoices", ProjectManager.GetProject(nested).Name);

                ProjectManager.Close();
                Assert.Equal(new[] { "opened Invoices", "closed Invoices" }, events);
                Assert.Null(ProjectManager.CurrentProject);
                Assert.False(fileSystem.IsConnected());
                Assert.Null(ProjectManager.GetProjectDirectory(_dir));
                // Once closed, CurrentProject is null, no path resolves to a project, and Publish
                // throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => ProjectManager.Publish(1000));
            }
            finally
            {
                ProjectManager.ProjectOpened -= opened;
                ProjectManager.ProjectClosed -= closed;
            }
        }

        [Fact]
        public void The_packages_deployed_with_the_studio_are_installed_once_and_their_assemblies_listed()
        {
            var deployed = Path.Combine(_dir, "deployed");
            Directory.CreateDirectory(deployed);
            File.WriteAllText(Path.Combine(_dir, "Acme.Activities.dll"), "");
            // PackageBuilder writes version 1.2.0 with one empty dll under lib/net45 into the
            // deployed folder.
            var builder = new NuGet.PackageBuilder { Id = "Acme.Activities", Version = new NuGet.SemanticVersion("1.2.0"), Description = "d", Authors = { "a" } };
            builder.PopulateFiles(_dir, new[] { new NuGet.ManifestFile { Source = "Acme.Activities.dll", Target = Path.Combine("lib", "net45") } });
            using (var file = File.Create(Path.Combine(deployed, "Acme.Activities.1.2.0.nupkg")))
                builder.Save(file);
            var manager = new ActivityPackageManager(Path.Combine(_dir, "activities"));

            // Installing twice must not list the dll twice, and a folder that does not exist is
            // passed over without error.
            manager.InstallStudioPackages(deployed);
            manager.InstallStudioPackages(deployed);
            manager.InstallStudioPackages(Path.Combine(_dir, "missing"));

            // The one listed assembly sits under activities/<id>.<version>/lib/net45.
            Assert.Equal(new[] { Path.Combine(_dir, "activities", "Acme.Activities.1.2.0", "lib", "net45", "Acme.Activities.dll") }, manager.InstalledAssemblies);
        }

        [Fact]
        public void User_settings_keep_their_values_and_local_and_global_ones_apart()
        {
            // Settings persist between runs, so a random name keeps earlier values from being read
            // back.
            var name = "Setting" + Guid.NewGuid().ToString("N");
            var local = new SettingsProperty(name) { PropertyType = typeof(string), DefaultValue = "none" };
            var global = new SettingsProperty(name) { PropertyType = typeof(string) };
            // Only the global property is marked Roaming, and both share one name. Reading back
            // different values therefore shows that local and global values are stored apart.
            global.Attributes.Add(typeof(SettingsManageabilityAttribute), new SettingsManageabilityAttribute(SettingsManageability.Roaming));
            var provider = new UserSettingsProvider();
            // Before anything is written, the local property reads its DefaultValue.
            Assert.Equal("none", provider.GetPropertyValues(null, new SettingsPropertyCollection { local })[name].SerializedValue);

            provider.SetPropertyValues(null, new SettingsPropertyValueCollection { new SettingsPropertyValue(local) { SerializedValue = "/projects" } });
            provider.SetPropertyValues(null, new SettingsPropertyValueCollection { new SettingsPropertyValue(global) { SerializedValue = "Beta" } });

            Assert.Equal("/projects", provider.GetPropertyValues(null, new SettingsPropertyCollection { local })[name].SerializedValue);
            Assert.Equal("Beta", provider.GetPropertyValues(null, new SettingsPropertyCollection { global })[name].SerializedValue);
        }

        [Fact]
        public void Robot_log_messages_reach_the_output_panel_with_their_level_and_details()
        {
            // OutputLogger serves both as the listener added to the log manager and as the static
            // writer used below. The handler collects what reaches the output panel.
            var listener = new OutputLogger();
            var received = new List<LogMessageEventArgs>();
            listener.LogMessage += (s, e) => received.Add(e);
            LogManager.AddListener(listener);
            try
            {
                var fatal = new LogEventArgs(DateTime.Now, "Job failed", LogLevel.Fatal);
                OutputLogger.WriteMessage(fatal);
                OutputLogger.WriteMessage(new LogEventArgs(DateTime.Now, "Slow selector", LogLevel.Warn));
                // The studio's own log through the log manager must not arrive, so only the two
                // WriteMessage calls are received.
                new Log(typeof(StudioTests)).Error("studio's own log");

                // Fatal is shown as Error and Warn as Warning. The first event carries the short
                // message as its text and the formatted message under Details.
                Assert.Equal(new[] { "Error", "Warning" }, received.Select(e => e.LogEvent.ToString()));
                Assert.Equal(fatal.ShortMessage, received[0].Message);
                Assert.Equal(fatal.FormattedMessage, received[0].LogData["Details"]);
            }
            finally
            {
                // Removed in finally so the listener does not keep receiving during later tests.
                LogManager.RemoveListener(listener);
            }
        }

        [Fact]
        public void Every_expression_snippet_declares_just_the_placeholders_its_code_uses()
        {
            var snippets = VBSnippetsProvider.SnippetProvider.RootFolder.Items.Cast<CodeSnippet>().ToList();

            // Fifteen snippets are expected. For each, its declaration ids must match the
            // placeholders its code uses, so no placeholder is undeclared and no declaration is
            // unused.
            Assert.Equal(15, snippets.Count);
            foreach (var snippet in snippets)
            {
                // Placeholders are words between dollar signs, deduplicated and sorted. For
                // example, $a$ = $b$ + $a$ gives a, b.
                var placeholders = Regex.Matches(snippet.CodeText, @"\$(\w+)\$").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().OrderBy(p => p);
                Assert.Equal(placeholders, snippet.Declarations.Select(d => d.Id).OrderBy(p => p));
            }
        }

        private static void WithoutRobotService(Action test)
        {
            // The address answers but is no robot service: the service the client starts from
            // beside the tests (UiRobot.exe) cannot listen there, and ends.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A background thread accepts and closes each connection. When Stop runs,
            // AcceptTcpClient throws SocketException and the loop ends, and IsBackground keeps the
            // thread from holding the process open.
            new Thread(() => { try { while (true) listener.AcceptTcpClient().Close(); } catch (SocketException) { } }) { IsBackground = true }.Start();
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
            Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, $"net.tcp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
            // The URL is cleared and the listener stopped even when the test fails, so later tests
            // do not see this address.
            try { test(); }
            finally { Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, null); listener.Stop(); }
        }

        /// <summary>
        /// The robot service in the test process on a free port, its settings in the test folder.
        /// Mono keeps a stopped service's sessions open, so the studio's shared client is then
        /// aborted, as it would see a service process end.
        /// </summary>
        private void WithRobotService(Action test)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // This listener only finds a free port. It is stopped before the service starts, so
            // the service can bind that port itself.
            Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, $"net.tcp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
            listener.Stop();
            // The settings file is in the test folder, so Dispose removes it too.
            var service = new RobotService(new RobotSettings(Path.Combine(_dir, "UiPath.settings")), null, null);
            try { service.Start(); test(); }
            finally
            {
                service.Stop();
                // Abort is non-public, hence the reflection. It is called on the proxy returned by
                // GetDuplexProxy(null), after the service has stopped.
                typeof(UiPathProxy).GetMethod("Abort", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ServiceFactory.Instance.GetDuplexProxy(null), null);
                Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, null);
            }
        }

        [Fact]
        public void Without_a_licence_or_a_robot_service_the_studio_is_unlicensed_community() => WithoutRobotService(() =>
        {
            var orchestrator = new OrchestratorLicensingService();
            orchestrator.Initialize();
            // Initialize and then AcquireLicense with no argument must leave the studio
            // unlicensed. With no service, acquiring for a named user also fails.
            orchestrator.AcquireLicense();

            Assert.False(orchestrator.CanAcquire);
            Assert.False(orchestrator.IsLicensed);
            Assert.False(orchestrator.AcquireLicense("robot@example.com"));
            // With no license, SystemInfoService reports the Community edition.
            Assert.Equal(Edition.Community, new SystemInfoService(orchestrator).Edition);
        });

        [Fact]
        public void Running_a_workflow_without_a_robot_service_fails_and_leaves_the_runner_idle() => WithoutRobotService(() =>
        {
            var runner = new WorkflowRunner();
            var started = false;
            runner.InvokeStarted += (s, e) => started = true;

            // Run must throw, and neither the InvokeStarted event nor IsRunning may show that a
            // run began.
            Assert.ThrowsAny<Exception>(() => runner.Run(Path.Combine(_dir, "Main.xaml"), "Invoices"));
            Assert.False(started || runner.IsRunning);
        });

        [Fact]
        public void Activation_the_robot_service_refuses_gives_the_dialog_false_and_its_error() => WithRobotService(() =>
        {
            var orchestrator = new OrchestratorLicensingService();
            orchestrator.Initialize();

            // With a service present CanAcquire is true, yet activation is refused.
            Assert.True(orchestrator.CanAcquire);
            Assert.False(orchestrator.AcquireLicense("robot@example.com"));
            var values = new object[] { (int)License.LastError, License.GetLastErrorDescription(), License.LicenseStatus.FriendlyName(), License.DeviceId, Environment.MachineName, Environment.UserName };
            var error = string.Format(Resources.ErrorActivation, values);
            // Every one of the six values must appear in the formatted error, so ErrorActivation
            // uses all of placeholders 0 to 5.
            Assert.All(values, v => Assert.Contains(v.ToString(), error));
        });

        [Fact]
        public void A_new_project_is_made_from_each_template_the_new_project_dialog_offers()
        {
            // Each template type is paired with the root element its main workflow must contain.
            foreach (var (type, root) in new[] { ("BlankProject", "Sequence"), ("FlowchartProject", "Flowchart"), ("AgentProcessProject", "Sequence"), ("BusinessProcessProject", "Sequence") })
            {
                var template = ProjectTemplateFactory.GetProjectTemplate(type);
                template.Name = type;
                template.RootPath = Path.Combine(_dir, type);

                var project = ProjectManager.Create(template);

                // WorkflowProject.Load reads the name back from disk. The main workflow text must
                // contain the root tag followed by a space, for example <Flowchart with a space
                // after it.
                Assert.Equal(type, WorkflowProject.Load(template.RootPath).Name);
                Assert.Contains($"<{root} ", File.ReadAllText(Path.Combine(template.RootPath, project.MainWorkflow)));
            }
        }

        [Fact]
        public void Importing_a_workflow_brings_the_screenshots_it_uses_from_its_project()
        {
            var other = ProjectManager.CreateProject(Path.Combine(_dir, "Other"));
            var flow = Path.Combine(other.ProjectDirectory, "Flow.xaml");
            // Flow.xaml has a Click whose InformativeScreenshot is a1, and the screenshots folder
            // holds both a1.png and unused.png.
            File.WriteAllText(flow, "<Activity><Click InformativeScreenshot=\"a1\" /></Activity>");
            Directory.CreateDirectory(other.ScreenshotsFolder);
            File.WriteAllText(Path.Combine(other.ScreenshotsFolder, "a1.png"), "");
            File.WriteAllText(Path.Combine(other.ScreenshotsFolder, "unused.png"), "");
            ProjectManager.Open(ProjectManager.CreateProject(Path.Combine(_dir, "Invoices")));

            ScreenshotsHelper.ImportScreenshots(new[] { flow });

            // Only a1.png, the screenshot the workflow references, is copied into the opened
            // project's screenshots folder.
            Assert.Equal(new[] { "a1.png" }, Directory.GetFiles(ProjectManager.CurrentProject.ScreenshotsFolder).Select(Path.GetFileName));
        }

        [Fact]
        public void A_recovered_backup_is_written_beside_its_workflow_and_overwrites_no_other_file()
        {
            // The two file names share the Invoice prefix. The promoted copy must keep the full
            // name, giving Invoice.Process(Autosaved).xaml, so Invoice.xaml keeps its text.
            var flow = Path.Combine(_dir, "Invoice.Process.xaml");
            var other = Path.Combine(_dir, "Invoice.xaml");
            File.WriteAllText(flow, "saved");
            File.WriteAllText(other, "other");
            File.WriteAllText(Recovery.GetBackupFilePath(flow), "backup");

            var promoted = Recovery.PromoteBackupFile(flow);

            Assert.Equal(Path.Combine(_dir, "Invoice.Process(Autosaved).xaml"), promoted);
            Assert.Equal("backup", File.ReadAllText(promoted));
            Assert.Equal("other", File.ReadAllText(other));
        }

        [Fact]
        public void Publishing_pushes_the_project_into_the_folder_feed_of_the_robot_settings() => WithRobotService(() =>
        {
            var feed = Path.Combine(_dir, "feed");
            Directory.CreateDirectory(feed);
            // The service's NuGetServerUrl is set to a local folder, and RobotNuGetUrlProvider
            // reads it from the service, so Publish writes the package there.
            ServiceFactory.Instance.GetDuplexProxy(null).SetSettingValue(SettingsName.NuGetServerUrl, feed);
            NuGetUrlProvider.Instance = new RobotNuGetUrlProvider();
            var project = ProjectManager.CreateProject(Path.Combine(_dir, "Invoices"));
            project.Description = "Invoices";
            ProjectManager.Open(project);

            var package = ProjectManager.Publish(10000);

            Assert.Equal("Publish success: Invoices 1.0.0.0", string.Format(Resources.PublishSuccess, package.Id, package.Version));
            Assert.Equal(new[] { "Invoices.1.0.0.nupkg" }, Directory.GetFiles(feed).Select(Path.GetFileName));
        });

        [Fact]
        public void A_recording_step_reaches_the_ui_automation_driver_with_its_action()
        {
            // Recording starts with the web profile. Processing a Click step then throws
            // ElementNotFoundException, and IsRecording is false afterwards.
            RecordingManager.Instance.InitRecordingManager(RecordingProfile.Web);

            Assert.Throws<ElementNotFoundException>(() => RecordingManager.Instance.ProcessWizard("Click"));
            Assert.False(RecordingManager.Instance.IsRecording());
        }
    }
}
