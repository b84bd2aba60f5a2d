/*
 * Main window view model: the constructor registers designer metadata and creates the
 * MainViewModel to which most commands delegate. Commands are built lazily on first read and
 * cached, and most are enabled only while a MainViewModel exists and no workflow is running. When
 * the view loads, a set of commands is registered by name with Catel's command manager and the
 * routed Open command is bound to open a document reference, while UnregisterCommands undoes the
 * registration. Opening or creating projects and workflows goes through OpenProject and
 * OpenSelectedWorkflow, which hide the start screen only once something has opened. Closing saves
 * the window state, asks MainViewModel whether it may close, and on exit saves the layout and
 * toolbox.
 */
using System;
using System.Activities.Core.Presentation;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using ActiproSoftware.Windows.DocumentManagement;
using ActiproSoftware.Windows.Themes;
using Caliburn.Micro;
using Catel.IoC;
using UiPath.Configuration;
using UiPath.Core;
using UiPath.Project;
using UiPath.Project.Templates;
using UiPath.Workflow.Designer;
using UiPath.Workflow.Documentation;
using UiPath.Workflow.Properties;

namespace UiPath.Workflow.ViewModels
{
    /// <summary>
    /// ShellViewModel class.
    /// </summary>
    public class ShellViewModel : Screen, ICommandProvider
    {

        #region Commands

        /// <summary>
        /// Backing fields for the lazily built commands; each stays null until its property is
        /// first read, then the same instance is returned on every later read.
        /// </summary>
        ICommand _universalSearchCommand;
        ICommand _setApplicationTheme;
        ICommand _openProjectCommand;
        ICommand _openFromProjectCommand;
        ICommand _openFromWorkflowCommand;
        ICommand _launchApplicationCommand;
        ICommand _openSelectorEditorCommand;
        ICommand _setupExtensionsCommand;
        ICommand _openLogsFolderCommand;
        ICommand _newWorkflowCommand;
        ICommand _newProjectCommand;
        ICommand _openHelpLinkCommand;
        ICommand _resetSettingsCommand;
        /// <summary>
        /// Backs ShowStartScreen; set true when the view loads and cleared once a project or
        /// workflow opens.
        /// </summary>
        bool _showStartScreen;

        public ICommand UniversalSearchCommand
        {
            get
            {
                // Built once on first access and reused, so the instance registered with the
                // command manager is the one unregistered later.
                if (_universalSearchCommand == null)
                {
                    _universalSearchCommand = new RelayCommand(
                        param => FocusUniversalSearch());
                }
                return _universalSearchCommand;
            }
        }


        public ICommand SetApplicationTheme
        {
            get
            {
                if (_setApplicationTheme == null)
                {
                    // The parameter is handed to SetTheme, which ignores anything that isn't a
                    // checkable ribbon parameter.
                    _setApplicationTheme = new RelayCommand(
                        param => SetTheme(param),
                        param => true);
                }
                return _setApplicationTheme;
            }
        }


        public ICommand OpenProjectCommand
        {
            get
            {
                if (_openProjectCommand == null)
                {
                    // Runs the file picker rather than opening a path directly.
                    _openProjectCommand = new RelayCommand(
                        param => SelectWorkflow(),
                        param => MainViewModel != null && !MainViewModel.IsWorkflowRunning);
                }
                return _openProjectCommand;
            }
        }


        public ICommand OpenFromProjectCommand
        {
            get
            {
                if (_openFromProjectCommand == null)
                {
                    // The parameter is a project path; a non-string parameter becomes null.
                    _openFromProjectCommand = new RelayCommand(
                        param => OpenProject(param as string),
                        param => MainViewModel != null && !MainViewModel.IsWorkflowRunning);
                }
                return _openFromProjectCommand;
            }
        }


        public ICommand OpenFromWorkflowCommand
        {
            get
            {
                if (_openFromWorkflowCommand == null)
                {
                    // A non-string parameter becomes null, which OpenSelectedWorkflow ignores.
                    _openFromWorkflowCommand = new RelayCommand(
                        param => OpenSelectedWorkflow(param as string),
                        param => MainViewModel != null && !MainViewModel.IsWorkflowRunning);
                }
                return _openFromWorkflowCommand;
            }
        }


        public ICommand LaunchApplicationCommand
        {
            get
            {
                if (_launchApplicationCommand == null)
                {
                    // The parameter is an executable name resolved against the application base
                    // directory.
                    _launchApplicationCommand = new RelayCommand(
                        param => LaunchApplication(param as string, AppDomain.CurrentDomain.BaseDirectory),
                        param => true);
                }
                return _launchApplicationCommand;
            }
        }


        public ICommand OpenSelectorEditorCommand
        {
            get
            {
                if (_openSelectorEditorCommand == null)
                {
                    _openSelectorEditorCommand = new RelayCommand(
                        param => OpenSelectorEditor(),
                        param => true);
                }
                return _openSelectorEditorCommand;
            }
        }


        public ICommand SetupExtensionsCommand
        {
            get
            {
                // The lambda captures appPath from the read that creates the command; the
                // parameter follows /verbose, so param "x" gives arguments "/verbose x".
                var appPath = Core.Setup.NativeLibrariesFolder;
                const string setupExtParam = "/verbose {0}";
                if (_setupExtensionsCommand == null)
                {
                    _setupExtensionsCommand = new RelayCommand(
                        param => LaunchApplication("SetupExtensions.exe", appPath, string.Format(setupExtParam, param)),
                        param => MainViewModel != null && !MainViewModel.IsWorkflowRunning);
                }
                return _setupExtensionsCommand;
            }
        }


        public ICommand OpenLogsFolderCommand
        {
            get
            {
                if (_openLogsFolderCommand == null)
                {
                    _openLogsFolderCommand = new RelayCommand(
                        param => OpenLogsFolder(),
                        param => true);
                }
                return _openLogsFolderCommand;
            }
        }


        public ICommand NewWorkflowCommand
        {
            get
            {
                if (_newWorkflowCommand == null)
                {
                    // Unlike the open commands, this needs an open project and no read-only mode,
                    // but does not check for a running workflow.
                    _newWorkflowCommand = new RelayCommand(
                        param => NewWorkflow(param as string),
                        param => MainViewModel != null && !MainViewModel.IsReadOnlyMode && MainViewModel.IsProjectOpen);
                }
                return _newWorkflowCommand;
            }
        }

        public ICommand NewProjectCommand
        {
            get
            {
                if (_newProjectCommand == null)
                {
                    // No open project is needed, since NewProject closes the current one before
                    // creating another.
                    _newProjectCommand = new RelayCommand(
                        param => NewProject(param as string),
                        param => MainViewModel != null && !MainViewModel.IsReadOnlyMode
                                 && !MainViewModel.IsWorkflowRunning);
                }
                return _newProjectCommand;
            }
        }

        public ICommand OpenHelpLinkCommand
        {
            get
            {
                if (_openHelpLinkCommand == null)
                {
                    // Scope "Generic" may switch to help for the selected activity; any other
                    // string is launched through the shell as is.
                    _openHelpLinkCommand = new RelayCommand(
                        param => OpenHelpLink(param as string),
                        param => true);
                }
                return _openHelpLinkCommand;
            }
        }


        public ICommand ResetSettingsCommand
        {
            get
            {
                if (_resetSettingsCommand == null)
                {
                    // Resets persisted settings and shows a notice.
                    _resetSettingsCommand = new RelayCommand(
                        param => ResetSettings());
                }
                return _resetSettingsCommand;
            }
        }

        #endregion

        #region Private Properties

        bool IsWorkflowSelected => !ReferenceEquals(MainViewModel, null)
                                   && !ReferenceEquals(MainViewModel.ActiveWorkflow, null);

        #endregion

        #region Public Methods

        private void OpenProjectCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Same condition as OpenProjectCommand's predicate, applied to the routed Open
            // command.
            e.CanExecute = !ReferenceEquals(MainViewModel, null) && !MainViewModel.IsWorkflowRunning;
        }

        /// <inheritdoc />
        public void RegisterCommands()
        {
            // Resolved from Catel's default service locator.
            var commandManager = ServiceLocator.Default.ResolveType<Catel.MVVM.ICommandManager>();
            // NewProject, NewWorkflow and OpenHelpLink are registered wrapped in a
            // CommandDecorator with the strings "blankproject", "Sequance" and "Generic"; the
            // other commands are registered directly.
            commandManager.RegisterCommand(nameof(NewProjectCommand),
                new CommandDecorator(NewProjectCommand, "blankproject"));
            commandManager.RegisterCommand(nameof(NewWorkflowCommand),
                new CommandDecorator(NewWorkflowCommand, "Sequance"));
            commandManager.RegisterCommand(nameof(OpenProjectCommand), OpenProjectCommand);
            commandManager.RegisterCommand(nameof(OpenHelpLinkCommand), new CommandDecorator(OpenHelpLinkCommand, "Generic"));
            commandManager.RegisterCommand(nameof(OpenLogsFolderCommand), OpenLogsFolderCommand);
            commandManager.RegisterCommand(nameof(OpenFromWorkflowCommand), OpenFromWorkflowCommand);
            commandManager.RegisterCommand(nameof(UniversalSearchCommand), UniversalSearchCommand);
            commandManager.RegisterCommand(nameof(OpenFromProjectCommand), OpenFromProjectCommand);
        }

        /// <inheritdoc />
        public void UnregisterCommands()
        {
            var commandManager = ServiceLocator.Default.ResolveType<Catel.MVVM.ICommandManager>();
            // The decorated wrappers are not kept in fields, so they are fetched back from the
            // manager by name to unregister the same instances; undecorated commands are passed
            // directly.
            commandManager.UnregisterCommand(nameof(NewProjectCommand), commandManager.GetCommand(nameof(NewProjectCommand)));
            commandManager.UnregisterCommand(nameof(NewWorkflowCommand), commandManager.GetCommand(nameof(NewWorkflowCommand)));
            commandManager.UnregisterCommand(nameof(OpenProjectCommand), OpenProjectCommand);
            commandManager.UnregisterCommand(nameof(OpenHelpLinkCommand), commandManager.GetCommand(nameof(OpenHelpLinkCommand)));
            commandManager.UnregisterCommand(nameof(OpenLogsFolderCommand), OpenLogsFolderCommand);
            commandManager.UnregisterCommand(nameof(OpenFromWorkflowCommand), OpenFromWorkflowCommand);
            commandManager.UnregisterCommand(nameof(UniversalSearchCommand), UniversalSearchCommand);
            commandManager.UnregisterCommand(nameof(OpenFromProjectCommand), OpenFromProjectCommand);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Set in the constructor; the command predicates still guard against null.
        /// </summary>
        public MainViewModel MainViewModel { get; internal set; }

        public bool ShowStartScreen
        {
            get { return _showStartScreen; }
            set
            {
                _showStartScreen = value;
                // Raises change so the view can show or hide the start screen.
                NotifyOfPropertyChange(() => ShowStartScreen);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellViewModel"/> class.
        /// </summary>
        public ShellViewModel()
        {
            // Designer metadata is registered before the main view model is created.
            new DesignerMetadata().Register();
            MainViewModel = new MainViewModel();
            NotifyOfPropertyChange(() => MainViewModel);
        }


        /// <inheritdoc />
        protected override void OnViewLoaded(object view)
        {
            // The start screen shows first; the open and new paths clear it on success.
            ShowStartScreen = true;
            base.OnViewLoaded(view);
            // Command registration and the Open binding both need the loaded view, so they happen
            // here rather than in the constructor.
            RegisterCommands();

            (GetView() as Views.ShellView).CommandBindings.Add(new CommandBinding(ApplicationCommands.Open,OpenProjectCommand_Executed, OpenProjectCommand_CanExecute));

            // Restores the window state that CanClose saved on the previous exit.
            Application.Current.MainWindow.WindowState = Settings.Default.AppWindowState;


        }

        private void OpenProjectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Only DocumentReference parameters are handled; anything else, including a null
            // argument, is ignored.
            if (e == null || !(e.Parameter is DocumentReference doc))
            {
                return;
            }
            // The location is unescaped, so "My%20Project" becomes "My Project" before being
            // opened.
            var path = Uri.UnescapeDataString(doc.Location.OriginalString);
            try
            {
                OpenProject(path);
            }
            catch (DirectoryNotFoundException ex)
            {
                // A folder that no longer exists is dropped from the recent list before the error
                // is shown.
                RecentWorkflowProjectsAdapter.Instance.RemoveProjectFromRecent(path);
                ex.ShowError();
            }
            catch (Exception ex)
            {
                ex.ShowError();
            }
        }

        /// <inheritdoc />
        public void OpenHelpLink(string scope)
        {
            // With scope "Generic", an active workflow and the start screen hidden, help opens for
            // the selected activity; otherwise the general studio URL is used.
            if (scope == "Generic")
            {
                if (!ShowStartScreen
                    && MainViewModel?.ActiveWorkflow != null)
                {
                    OpenActivityHelpLink();
                    return;
                }
                scope = Resources.UrlStudio;
            }
            // UseShellExecute lets the shell open the URL or path with its registered handler.
            using (var helpLinkProcess = new Process())
            {
                helpLinkProcess.StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = scope
                };
                helpLinkProcess.Start();
            }
        }

        private void FocusUniversalSearch()
        {
            try
            {
                // Clears keyboard focus before focusing the search box; any failure is only
                // traced.
                Keyboard.ClearFocus();
                (GetView() as Views.ShellView).UniversalSearchControl.SearchControl.FocusTextBox();
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.ToString());
            }
        }

        private void OpenActivityHelpLink()
        {
            var helpLink = Resources.UrlStudio;
            // Falls back to the general URL when nothing is selected; otherwise the link is looked
            // up by the selected activity's runtime type.
            object selectedActivity = MainViewModel.ActiveWorkflow.DesignerProxy.SelectedActivity();
            if (selectedActivity != null)
            {
                helpLink = DocumentationLinksProvider.GetLink(selectedActivity.GetType());
            }
            using (var helpLinkProcess = new Process())
            {
                helpLinkProcess.StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = helpLink
                };
                helpLinkProcess.Start();
            }
        }
        #endregion

        /// <summary>
        /// Adapts the callback-based CanClose to the Task-based close check.
        /// </summary>
        public override System.Threading.Tasks.Task<bool> CanCloseAsync(System.Threading.CancellationToken cancellationToken = default) { var result = new System.Threading.Tasks.TaskCompletionSource<bool>(); CanClose(result.SetResult); return result.Task; }

        public void CanClose(Action<bool> callback)
        {
            try
            {
                // The window state is saved before the checks, so it is recorded even when closing
                // is refused.
                Settings.Default.AppWindowState = Application.Current.MainWindow.WindowState;
                if (MainViewModel == null)
                {
                    callback(true);
                }
                else
                {
                    if (MainViewModel.IsWorkflowRunning)
                    {
                        // A running workflow blocks closing: the user is warned and false is
                        // reported.
                        NativeMessageBox.ShowWarning(Resources.CancelWorkflowOnExit, "Warning");
                        callback(false);
                    }
                    else
                    {
                        // Blocks until MainViewModel's asynchronous close check finishes and
                        // passes its answer on.
                        callback(MainViewModel.CanCloseAsync().GetAwaiter().GetResult());
                    }
                }
            }
            catch (Exception e)
            {
                e.ShowError();
            }
        }

        public void OnClosing()
        {
            try
            {
                // The temp folder is removed even when MainViewModel is missing.
                FileDialogHelper.DeleteTempFolder();
                if (MainViewModel == null)
                {
                    return;
                }

                // Layout and toolbox are saved unless the process exit code is 1.
                if (Environment.ExitCode != 1)
                {
                    MainViewModel.SaveLayout(UserConfiguration.LayoutFile);
                    MainViewModel.Toolbox.Save();
                }
                // Deactivates with close set to true; the returned task is not awaited.
                OnDeactivateAsync(true, System.Threading.CancellationToken.None);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        #region Private methods

        private void NewWorkflow(string param)
        {
            var workflowTemplate = WorkflowTemplateFactory.CreateWorkflowTemplate(param);
            // The start screen stays visible only if it was visible and adding failed: a
            // successful add gives !true && x, which is false.
            ShowStartScreen = !MainViewModel.AddNewWorkflow(workflowTemplate) && ShowStartScreen;
        }

        private void NewProject(string param)
        {
            var projectTemplate = ProjectTemplateFactory.GetProjectTemplate(param);
            // Uses the last remembered parent folder, or the default project folder when none is
            // stored.
            projectTemplate.RootPath = string.IsNullOrEmpty(Settings.Default.NewProjectPath)
                ? UserConfiguration.DefaultProjectFolder
                : Settings.Default.NewProjectPath;
            var viewModel = new NewWizardViewModel(projectTemplate);
            // The wizard edits projectTemplate in place, so after OK it holds the trimmed name and
            // the project subfolder as RootPath.
            var dialogResult = new WindowManager().ShowDialog(viewModel);
            if (dialogResult.HasValue && dialogResult.Value)
            {
                // The current project has to close first; if it refuses, nothing is created.
                if (!MainViewModel.TryCloseProject())
                {
                    return;
                }
                // Creates the project on disk and opens it by its project file path.
                OpenProject(ProjectManager.Create(projectTemplate).ProjectFilePath);
                // Stores the parent of the project folder, e.g. "C:\Work" for "C:\Work\Demo", as
                // the next default root.
                Settings.Default.NewProjectPath = Path.GetDirectoryName(viewModel.CurrentTemplate.RootPath);
                Settings.Default.Save();
            }
        }

        private void SelectWorkflow()
        {
            var openFileDialog = FileDialogHelper.CreateSelectWorkflowFileDialog(false);
            // Cancelling or closing the picker leaves everything as is.
            var result = openFileDialog.ShowDialog();
            if (!result.HasValue || !result.Value)
            {
                return;
            }
            OpenSelectedWorkflow(openFileDialog.FileName);
        }


        private void OpenProject(string projectPath)
        {
            // Reopening the current project's directory does nothing.
            if (ProjectManager.CurrentProject != null
                && projectPath.IsPathEqual(ProjectManager.CurrentProject.ProjectDirectory))
            {
                return;
            }
            // Uses the project found at the path, or creates one for it.
            var project = ProjectManager.GetProject(projectPath) ?? ProjectManager.CreateProject(projectPath);
            var result = MainViewModel.OpenProject(project);
            if (result)
            {
                // After opening, shows the configured main workflow if its file exists, otherwise
                // the first .xaml file found directly in the project folder, otherwise nothing.
                if (ProjectManager.CurrentProject.MainWorkflow != null && File.Exists(Path.Combine(ProjectManager.CurrentProject.ProjectDirectory, ProjectManager.CurrentProject.MainWorkflow)))
                {
                    MainViewModel.OpenWorkflowInProject(ProjectManager.CurrentProject.MainWorkflow, false);
                }
                else
                {
                    var workflow = Directory.GetFiles(ProjectManager.CurrentProject.ProjectDirectory, "*.xaml").FirstOrDefault();
                    if (workflow != null)
                    {
                        MainViewModel.OpenWorkflowInProject(workflow, false);
                    }
                }
            }
            // Hides the start screen only when the project opened.
            ShowStartScreen = ShowStartScreen && !result;
        }

        public void OpenSelectedWorkflow(string fileName)
        {
            // Starts true; only OpenWorkflow's result or a missing file or folder sets it false.
            var workflowOpened = true;
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }
            try
            {
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException();
                }
                // Files in the deployed samples folder are copied into the user's samples folder
                // and opened from there.
                if (Path.GetDirectoryName(fileName) == MachineConfiguration.DeployedSamplesFolder)
                {
                    fileName = CopySample(fileName);
                }
                // A workflow outside the current project first causes a project to be opened for
                // its folder.
                if (!ProjectManager.IsFromProject(fileName))
                {
                    var project = ProjectManager.GetProject(fileName) ?? ProjectManager.CreateProject(Path.GetDirectoryName(fileName));
                    MainViewModel.OpenProject(project);
                }
                workflowOpened = MainViewModel.OpenWorkflow(fileName, false);
            }
            catch (Exception ex)
            {
                ex.ShowError();
                if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                {
                    // For a missing file or folder, its directory is removed from the recent list.
                    RecentWorkflowProjectsAdapter.Instance.RemoveProjectFromRecent(Path.GetDirectoryName(fileName));
                    workflowOpened = false;
                }
            }
            ShowStartScreen = ShowStartScreen && !workflowOpened;
        }

        private static string CopySample(string filename)
        {
            // CreateDirectory does nothing if the folder exists, and the copy overwrites an
            // earlier copy of the same sample.
            Directory.CreateDirectory(UserConfiguration.UserSamplesFolder);
            var destination = Path.Combine(UserConfiguration.UserSamplesFolder,
                Path.GetFileName(filename));
            File.Copy(filename, destination, true);
            filename = destination;
            return filename;
        }

        /// <summary>
        /// Blank names are ignored; the name is joined to appPath, arguments are set only when not
        /// blank, and the started process is not waited for.
        /// </summary>
        public static void LaunchApplication(string appName, string appPath, string arguments = null)
        {
            if (string.IsNullOrWhiteSpace(appName))
            {
                return;
            }
            string appFullPath = Path.Combine(appPath, appName);

            using (var process = new Process())
            {
                process.StartInfo.FileName = appFullPath;
                if (!string.IsNullOrWhiteSpace(arguments))
                {
                    process.StartInfo.Arguments = arguments;
                }
                process.Start();
            }
        }

        private static void OpenLogsFolder()
        {
            // Creates the logs folder if needed so there is a folder to open.
            Directory.CreateDirectory(UserConfiguration.LogsFolder);
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo { FileName = UserConfiguration.LogsFolder };
                process.Start();
            }
        }

        private static void OpenSelectorEditor()
        {
            // Shown modally, owned by the main window.
            var editor = new SelectorEditor.SelectorEditor(new SelectorEditor.SelectorEditorViewModel(), Application.Current.MainWindow);
            editor.ShowDialog();
        }

        private static void SetTheme(object param)
        {
            // Anything that isn't a checkable parameter is ignored; its Tag string is used as the
            // theme name and Handled is set.
            var command = param as ICheckableCommandParameter;
            if (ReferenceEquals(command, null))
            {
                return;
            }
            ThemeManager.CurrentTheme = command.Tag as string;
            command.Handled = true;
        }

        private static void ResetSettings()
        {
            // Restores settings to their default values.
            Settings.Default.Reset();
            NativeMessageBox.ShowInfo(Resources.ResetSettings, "Info");
        }

        private void SelectExecuteTab()
        {
            try
            {
                var shellView = GetView() as Views.ShellView;
                shellView.ribbon.SelectedTab = shellView.ExecuteTab;
            }
            catch (Exception) {
            }
        }
        #endregion
    }
}
