/*
 * Main-window view model that conducts the open workflow editors as screens, opens and closes
 * projects and workflow files, and runs or debugs the active workflow. Project events from the
 * project manager and from source control are matched to open editors by path, which are then
 * closed, moved or re-locked. Runner and debugger events are marshalled to the UI thread. A run
 * sets _runningWorkflow and read-only mode; completion clears both, restores the panels and
 * empties the debug-target table that breakpoint records are matched against. Commands are created
 * lazily, some are registered with the shared command manager, and a timer writes backups of
 * modified editors.
 */
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using System.IO;
using System.Windows.Input;
using UiPath.Project;
using UiPath.Project.SourceControl;
using UiPath.Project.Templates;
using UiPath.Workflow.Utilities;
using UiPath.Workflow.Designer;
using UiPath.Workflow.Designer.Extensions;
using UiPath.Workflow.Execution;
using UiPath.Workflow.Properties;
using UiPath.Workflow.Search.Interfaces;
using UiPath.Workflow.Services;
using UiPath.Workflow.Wizards;
using UiPath.Studio.Workflow.Wizards.Recording;
using System.Activities.Presentation.Model;
using System.Activities;
using System.Activities.Expressions;
using Caliburn.Micro;
using Microsoft.Win32;
using UiPath.Models;
using Catel.IoC;
using Catel.MVVM;
using Process = System.Diagnostics.Process;

namespace UiPath.Workflow.ViewModels
{
    // Important: read this page for more information on screen/window conductors http://www.caliburnproject.org/documentation/conductors-and-composition

    public sealed class MainViewModel : Conductor<IScreen>.Collection.OneActive, ICommandProvider, IDisposable
    {
        #region Construction

        /// <summary>
        /// Fields are created before the Init calls because those calls use them: InitExecution
        /// subscribes to the runner and debugger, and InitProjectManagement registers
        /// _projectBrowser. InitUniversalSearch adds Toolbox, LibraryExplorer and
        /// WorkspaceExplorer, so it must follow InitTreePanels. RegisterCommands comes last because
        /// it reads the command properties.
        /// </summary>
        public MainViewModel()
        {
            _projectBrowser = new ProjectFileSystem(0);
            _workflowRunner = new WorkflowRunner();
            _workflowDebugger = new WorkflowDebugger();
            _debugWorkflowTargets = new Dictionary<string, DebugTarget>();
            _debugLabel = "Debug";
            _serializer = new DockSiteLayoutSerializer
            {
                SerializationBehavior = DockSiteSerializationBehavior.All,
                ToolWindowDeserializationBehavior = DockingWindowDeserializationBehavior.AutoCreate
            };
            // Initialize the timer that will be backup-ing files periodically
            _saveBackupTimer = new Timer(Properties.Settings.Default.AutoSaveInterval);
            // The interval is in milliseconds. Elapsed fires on a thread-pool thread, which is why
            // SaveBackup marshals each write to the UI thread. The timer starts here and only
            // Dispose stops it.
            _saveBackupTimer.Elapsed += SaveBackup;
            _saveBackupTimer.Start();
            // The conductor consults this strategy before closing items. CanCloseWorkspace casts
            // it back to this type to run it over a chosen subset of documents.
            CloseStrategy = new Utilities.DefaultCloseStrategy<IScreen>(false);

            // InitOutput must run before any workflow opens, since every editor is constructed
            // with _xamlLoadService.
            InitOutput();
            InitProjectManagement();
            InitTreePanels();
            InitUniversalSearch();
            InitExecution();

            RegisterCommands();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Static, so callers can ask without an instance. Because it is computed, the project open
        /// and close handlers raise its change notification by name.
        /// </summary>
        public static bool IsProjectOpen => ProjectManager.CurrentProject != null;

        #endregion

        #region Project

        private ProjectFileSystem _projectBrowser;
        private WorkflowRunner _workflowRunner;
        private WorkflowDebugger _workflowDebugger;
        /// <summary>
        /// Per-run table of workflows the debugger can report on, keyed by exact file path.
        /// AddDebugTarget fills it, and it is emptied when any run completes.
        /// </summary>
        private Dictionary<string, DebugTarget> _debugWorkflowTargets;
        private string _debugLabel;
        private Timer _saveBackupTimer;
        /// <summary>
        /// Window state saved before a normal run minimizes the main window, so RestoreMainWindow
        /// can put it back afterwards.
        /// </summary>
        private WindowState _currentWindowState;
        /// <summary>
        /// One load-error service is shared by every editor this class opens; its errors go to the
        /// output log through NotifyXamlLoadErrors.
        /// </summary>
        private XamlLoadErrorService _xamlLoadService;

        /// <summary>
        /// Subscribes to project open and close and to _projectBrowser's updates. The
        /// version-control provider's updates are hooked separately each time the provider changes
        /// (see ProjectManager_CurrentVersionControlChanged), so both sources feed ProjectUpdated.
        /// </summary>
        private void InitProjectManagement()
        {
            ProjectManager.ProjectOpened += WorkflowProject_Openned;
            ProjectManager.ProjectClosed += WorkflowProject_Closed;

            ProjectManager.RegisterSourceControlProvider(_projectBrowser);
            _projectBrowser.ProjectUpdated += ProjectUpdated;
        }

        /// <summary>
        /// Re-points open editors after a file or folder move. An editor whose path equals oldPath
        /// goes straight to newPath; an editor beneath a moved folder keeps its part below oldPath.
        /// For example, moving folder C:\P\Sub to C:\P\New takes C:\P\Sub\A\Main.xaml to C:\P\New
        /// plus the tail that GetPathRelativeTo returns, here A\Main.xaml.
        /// </summary>
        private void ProjectItemMoved(string oldPath, string newPath)
        {
            foreach (var document in Items)
            {
                var workflow = document as WorkflowViewModel;

                if (workflow == null)
                    continue;

                if (workflow.FilePath.IsPathEqual(oldPath))
                    workflow.MoveTo(newPath);
                else if (oldPath.IsPathBaseOf(workflow.FilePath))
                {
                    var pathChunk = workflow.FilePath.GetPathRelativeTo(oldPath);
                    var path = Path.Combine(newPath, pathChunk);
                    workflow.MoveTo(path);
                }
            }
        }

        /// <summary>
        /// Dispatches project operations onto open editors. Deleted, recycled or added items lose
        /// their editors through CloseItems. CheckIn and UndoCheckOut can change edit rights, so
        /// read-only flags are recomputed, locking project editors while a workflow runs. Moves
        /// re-point paths. Event arguments of an unexpected subclass are ignored, because each cast
        /// falls back to null.
        /// </summary>
        private void ProjectUpdated(object sender, ProjectOperationEventArgs e)
        {
            if (e.OperationType == OperationType.Delete ||
                e.OperationType == OperationType.Recycle ||
                e.OperationType == OperationType.Add)
            {
                var projectArgs = e as ProjectItemsEventArgs;

                if (projectArgs != null)
                    CloseItems(projectArgs.AffectedItems);
            }
            else if (e.OperationType == OperationType.CheckIn ||
                     e.OperationType == OperationType.UndoCheckOut)
                SetReadOnly(IsWorkflowRunning);
            else if (e.OperationType == OperationType.Move)
            {
                var pae = e as ProjectItemMovedEventArgs;
                if (pae != null)
                    ProjectItemMoved(pae.OldItem, pae.NewItem);
            }
        }

        /// <summary>
        /// Returns true when the project is open afterwards. If a project in a different directory
        /// is open, it is closed first, and a refusal there aborts the call; a project in the same
        /// directory is reopened without closing. Failures while opening are shown in an error
        /// dialog and reported as false.
        /// </summary>
        public bool OpenProject(WorkflowProject project)
        {
            if (project == null)
                return false;

            try
            {
                if (ProjectManager.CurrentProject != null && ProjectManager.CurrentProject.ProjectDirectory != project.ProjectDirectory)
                {
                    if (!TryCloseProject())
                        return false;
                }

                ProjectManager.Open(project);
                return true;
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error");
            }

            return false;
        }

        /// <summary>
        /// Closes the current project once the close strategy accepts all of its open editors;
        /// editors of files outside the project stay open. Returns true when no project was open or
        /// the close went through. Returns false when the strategy refused, in which case nothing
        /// is closed.
        /// </summary>
        public bool TryCloseProject()
        {
            if (!IsProjectOpen)
                return true;

            // ToList takes a snapshot because the loop below removes from Items. Only
            // WorkflowViewModel items pass the filter, which is what keeps the later cast from
            // yielding null.
            var workspaceSolutionDocuments = Items.Where(document =>
            {
                var workflow = document as WorkflowViewModel;
                if (workflow == null)
                    return false;

                return ProjectManager.IsFromProject(workflow.FilePath);
            }).ToList();
            if (!CanCloseWorkspace(workspaceSolutionDocuments))
                return false;

            foreach (var wsDocument in workspaceSolutionDocuments)
            {
                // Each editor is deactivated and removed from the conductor directly rather than
                // closed through it, because CanCloseWorkspace has already consulted the strategy.
                // Close is then called on the editor itself.
                wsDocument.DeactivateAsync(true);
                Items.Remove(wsDocument);
                (wsDocument as WorkflowViewModel).Close();
            }

            ProjectManager.Close();
            return true;
        }

        #endregion

        #region New Workflow

        /// <summary>
        /// Runs the new-workflow wizard for the template, saves the result, opens it and adds it to
        /// source control. Returns false only when the dialog is not confirmed. Failures while
        /// adding to source control or saving are swallowed, and the method still returns true.
        /// Opening sets ActiveWorkflow to the new editor through AddDocument, which is why the save
        /// below targets it.
        /// </summary>
        public bool AddNewWorkflow(WorkflowTemplate workflowTemplate)
        {
            var windowManager = new WindowManager();
            var ret = windowManager.ShowDialog(new NewWizardViewModel(workflowTemplate));
            if (!ret.Value)
                return false;

            var implementationTemplate = workflowTemplate as ImplementationWorkflowTemplate;
            // An implementation template without a display name takes the template's Name as its
            // display name.
            if (implementationTemplate != null && string.IsNullOrEmpty(implementationTemplate.Implementation.DisplayName))
                implementationTemplate.Implementation.DisplayName = workflowTemplate.Name;

            workflowTemplate.Save(null);

            OpenWorkflowInProject(workflowTemplate.WorkflowPath);

            try
            {
                // The provider lookup is typed to ProjectFileSystem, the provider registered in
                // InitProjectManagement.
                ProjectManager.GetRegisteredSourceControlProvider<ProjectFileSystem>().AddItem(workflowTemplate.WorkflowPath);
                ActiveWorkflow.Save();
            }
            catch { }

            return true;
        }

        #endregion

        #region Import Workflow

        /// <summary>
        /// Copies workflow files chosen in a dialog into destinationPath, then imports their
        /// screenshots. It needs an open project because it reads the current project directory.
        /// Only the first file's project is compared with the current one: picking from the same
        /// project throws ArgumentException with the resource message, while files from any other
        /// folder are copied.
        /// </summary>
        public static void ImportWorkflows(string destinationPath)
        {
            OpenFileDialog openFileDialog = FileDialogHelper.CreateSelectWorkflowFileDialog(true, true);
            bool? result = openFileDialog.ShowDialog();
            if (result != true || !openFileDialog.FileNames.Any())
                return;

            string[] workflowPaths = openFileDialog.FileNames;
            string projectPath = ProjectManager.GetProjectDirectory(workflowPaths[0]);
            string currentPath = ProjectManager.CurrentProject.ProjectDirectory;
            if (projectPath == currentPath)
                throw new ArgumentException(Resources.ImportWorkflowsSameProjectError);

            CopyWorkflows(workflowPaths, destinationPath);

            ScreenshotsHelper.ImportScreenshots(workflowPaths);
        }

        /// <summary>
        /// Every extension is checked before anything is copied, so one wrong file throws and
        /// leaves no partial import. The sequence is enumerated twice, so it must be re-readable,
        /// as the array passed by ImportWorkflows is.
        /// </summary>
        private static void CopyWorkflows(IEnumerable<string> workflows, string destPath)
        {
            foreach (var workflow in workflows)
            {
                if (Path.GetExtension(workflow) != Resources.WorkflowExtension)
                    throw new Exception(string.Format(Resources.ImportWorkflowsBadWorkflow, workflow));
            }

            foreach (var workflow in workflows)
            {
                // Only the file name is kept. Sources from different folders with the same name
                // still get distinct targets, because each copy is on disk before the next name is
                // checked by GetUniqueFilename.
                string destinationFile = Path.Combine(destPath, Path.GetFileName(workflow));
                destinationFile = GetUniqueFilename(destinationFile);
                File.Copy(workflow, destinationFile);
            }
        }

        /// <summary>
        /// Returns a path that does not exist yet by adding a suffix to the base name. Example: if
        /// Main with the workflow extension already exists in the folder, Main - Imported is tried
        /// next, then Main - Imported (2), (3) and so on, the counter rising by one each time. The
        /// result always carries the workflow extension from resources, whatever extension the
        /// input had.
        /// </summary>
        private static string GetUniqueFilename(string file)
        {
            var filePath = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
            var fileExtension = Resources.WorkflowExtension;
            // Handle duplicate names
            if (File.Exists(file)) file = filePath + " - Imported" + fileExtension;
            // Numbering starts at 2 because the plain " - Imported" name counts as the first copy.
            int counter = 2;
            while (File.Exists(file))
            {
                file = string.Format("{0} - Imported ({1}){2}", filePath, counter, fileExtension);
                counter++;
            }

            return file;
        }

        #endregion

        #region Open File

        /// <summary>
        /// Opens or activates an editor for filePath. A null path or a missing file throws before
        /// the try block, so the error reaches the caller instead of the error dialog. Project
        /// files go through OpenWorkflowInProject; a file outside the current project gets a
        /// read-only editor whose menu offers only Open Workflow. An already open file is only
        /// activated. Returns false after showing any other error.
        /// </summary>
        public bool OpenWorkflow(string filePath, bool recovered = false)
        {
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath), "Workflow File Path is null");

            if (!File.Exists(filePath))
                throw new FileNotFoundException("Workflow file not found.", filePath);

            try
            {
                // The wait cursor covers the whole open and is cleared in finally, including on
                // the early return for an already open file.
                Mouse.OverrideCursor = Cursors.Wait;

                if (CheckToActivate(filePath))
                    return true;

                // This may first open the file's folder as a project, which decides the
                // IsFromProject test that follows.
                CheckToOpenProject(filePath);

                if (ProjectManager.IsFromProject(filePath))
                {
                    OpenWorkflowInProject(filePath, recovered);
                }
                else
                {
                    var workflow = new WorkflowViewModel(filePath, _xamlLoadService, recovered) { ReadOnly = true };
                    // Each editor is registered as a search location under Documents, and its
                    // focus events activate its dock window.
                    ServiceLocator.Default.ResolveType<ISearchService>().AddLocation(workflow, "Documents");
                    workflow.FocusHandler += o => ChangeActiveItem(o as IScreen);
                    workflow.DesignerProxy.AddMenuItem("Open Workflow", OpenInvokedWorkflowCommand);
                    AddDocument(workflow);
                }

                return true;
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error");
                return false;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Opens a workflow of the current project, editable when allowed. Does nothing when no
        /// project is open, the path is null or the file is missing. A relative path, such as a
        /// bare file name, is resolved against the project directory. An already open file is only
        /// activated. Errors are shown in a dialog rather than thrown.
        /// </summary>
        public void OpenWorkflowInProject(string workflowPath, bool recovered = false)
        {
            if (ProjectManager.CurrentProject == null || workflowPath == null)
                return;

            // If workflowPath is only a filename (id est is not rooted), then look for the workflow in the workspace
            string fullPath = workflowPath;
            if (!Path.IsPathRooted(fullPath))
                fullPath = Path.Combine(ProjectManager.CurrentProject.ProjectDirectory, workflowPath);

            try
            {
                if (!File.Exists(fullPath))
                    return;

                Mouse.OverrideCursor = Cursors.Wait;

                if (CheckToActivate(fullPath))
                    return;

                // When a backup can be recovered, it is promoted and opened through OpenWorkflow,
                // flagged as recovered, before the editor for fullPath itself is created.
                CheckToRecover(fullPath);

                // Decided before the editor exists, since it may ask the user to check the file
                // out.
                var editable = CanOpenInEditingMode(fullPath);

                var workflow = new WorkflowViewModel(fullPath, _xamlLoadService, recovered);
                ServiceLocator.Default.ResolveType<ISearchService>().AddLocation(workflow, "Documents");
                workflow.FocusHandler += o => ChangeActiveItem(o as IScreen);
                AddDocument(workflow);
                // Set after AddDocument. Read-only mode during a run, or a refused or failed
                // check-out, leaves the new editor locked.
                workflow.ReadOnly = IsReadOnlyMode || !editable;
                workflow.DesignerProxy.AddMenuItem("Extract as Workflow", ExtractAsWorkflowCommand);
                workflow.DesignerProxy.AddMenuItem("Open Workflow", OpenInvokedWorkflowCommand);
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        #endregion

        #region Project

        /// <summary>
        /// On open, the recent-projects list is updated and every project editor's read-only flag
        /// is recomputed with no extra lock, so only read-only mode and version-control rights
        /// decide it.
        /// </summary>
        private void WorkflowProject_Openned(object sender, ProjectEventArgs args)
        {
            NotifyOfPropertyChange(() => IsProjectOpen);

            RecentWorkflowProjectsAdapter.Instance.SetRecentProject(args.Project);

            // When we check-out something we need to verify that the current opened 
            // project is writeable.
            SetReadOnly(false);
        }

        /// <summary>
        /// Only raises the computed IsProjectOpen notification; editors are closed by
        /// TryCloseProject, not here.
        /// </summary>
        private void WorkflowProject_Closed(object sender, ProjectEventArgs e)
        {
            NotifyOfPropertyChange(() => IsProjectOpen);
        }

        private void WorkflowProject_ItemMoved(string from, string to)
        {
            foreach (WorkflowViewModel workflow in Items.Where(document => { var vm = document as WorkflowViewModel; return vm != null && (vm.FilePath == from || from.IsPathBaseOf(vm.FilePath)); }).ToList())
            {
                if (workflow.FilePath == from)
                    workflow.MoveTo(to);
                else
                {
                    string file = workflow.FilePath.GetPathRelativeTo(from);
                    var filePath = Path.Combine(to, file);
                    workflow.MoveTo(filePath);
                }
            }
        }

        // We dont have a remove -> ask to save
        private void CloseItems(IEnumerable<string> paths)
        {
            // A null list is a no-op. For each path, editors of that exact file, or of any file
            // beneath that folder, are deactivated and removed without prompting. The workflow
            // path is lower-cased before the base-path test.
            if (paths == null)
                return;

            foreach (var itemFilePath in paths)
            {
                // ToList snapshots the matches because Items is changed inside the inner loop.
                var projWorkflows = Items.Where(document =>
                {
                    var workflow = document as WorkflowViewModel;

                    if (workflow == null)
                        return false;

                    return itemFilePath.IsPathEqual(workflow.FilePath) || itemFilePath.IsPathBaseOf(workflow.FilePath.ToLowerInvariant());
                }).ToList();
                foreach (var wsDocument in projWorkflows)
                {
                    wsDocument.DeactivateAsync(true);
                    Items.Remove(wsDocument);
                }
            }
        }

        #endregion

        #region Save

        /// <summary>
        /// Saves only modified editors whose file belongs to the current project; files outside the
        /// project and unmodified editors are skipped. Run and debug reach this through
        /// CanExecuteWorkflow, so the engine reads files that have just been saved.
        /// </summary>
        public void SaveProject()
        {
            foreach (var workflow in Items)
            {
                var vm = workflow as WorkflowViewModel;
                if (vm != null && vm.IsModified && ProjectManager.IsFromProject(vm.FilePath))
                    vm.Save();
            }
        }

        #endregion

        #region File Recovery

        /// <summary>
        /// Recovery decides whether a backup exists for filePath. PromoteBackupFile returns the
        /// path that is then opened as recovered.
        /// </summary>
        private void CheckToRecover(string filePath)
        {
            if (Recovery.CanRecoverFile(filePath))
            {
                var backupFile = Recovery.PromoteBackupFile(filePath);
                OpenWorkflow(backupFile, recovered: true);
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Makes sure a project surrounds filePath. Because &amp;&amp; binds tighter than ||, a
        /// project is created from the file's folder when no project is open, or when no documents
        /// are open and the file lies outside the current project. Any failure is ignored, and
        /// opening continues without a project change.
        /// </summary>
        private void CheckToOpenProject(string filePath)
        {
            try
            {
                if (!IsProjectOpen || Items.Count == 0 && !ProjectManager.IsFromProject(filePath))
                {
                    OpenProject(ProjectManager.CreateProject(Path.GetDirectoryName(filePath)));
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// When an editor for filePath is already open (compared case-insensitively), activates its
        /// dock window and returns true, so the callers skip opening a second editor.
        /// </summary>
        private bool CheckToActivate(string filePath)
        {
            var workflow = GetWorkflowFromItems(filePath);
            if (workflow != null)
            {
                ChangeActiveItem(workflow);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether the file is editable: never in read-only mode, always when there is no
        /// version control or the item can already be edited. Otherwise the user is asked to check
        /// it out, and the result is true only if they agree and EditItem succeeds.
        /// </summary>
        private bool CanOpenInEditingMode(string filePath)
        {
            if (IsReadOnlyMode)
                return false;
            if (ProjectManager.CurrentVersionControl == null)
                return true;
            if (ProjectManager.CurrentVersionControl.CanEditItem(filePath))
                return true;

            return NativeMessageBox.ShowQuestion($"Do you want to check out for edit {Path.GetFileName(filePath)}?", "Question") && ProjectManager.CurrentVersionControl.EditItem(filePath);
        }

        /// <summary>
        /// Loads every .xaml file under the project directory, subfolders included, and caches its
        /// activity metadata. The first file that fails stops the scan with an
        /// InvalidWorkflowException carrying its name without extension, which PackAndPush turns
        /// into a validation message. Requires an open project.
        /// </summary>
        private static void CheckProjectForErrors()
        {
            foreach (var workflow in Directory.GetFiles(ProjectManager.CurrentProject.ProjectDirectory, "*.xaml", SearchOption.AllDirectories))
            {
                try
                {
                    WorkflowInspectionServices.CacheMetadata(DesignerAddIn.LoadActivity(workflow));
                }
                catch
                {
                    throw new InvalidWorkflowException(Path.GetFileNameWithoutExtension(workflow));
                }
            }
        }

        #endregion

        #region Execution

        /// <summary>
        /// Runner and debugger share the start, log and completion handlers, and the sender tells
        /// them apart. Completion is marshalled to the UI thread because it touches editors and
        /// windows. For each of the three closing notifications, the member name of the expression
        /// is raised as the name of the changed property.
        /// </summary>
        private void InitExecution()
        {
            _workflowRunner.InvokeStarted += OnInvokeStarted;
            _workflowDebugger.InvokeStarted += OnInvokeStarted;
            _workflowRunner.InvokeCompleted += (s, e) => Execute.OnUIThread(() => Workflow_InvokeCompleted(s, e));
            _workflowDebugger.InvokeCompleted += (s, e) => Execute.OnUIThread(() => Workflow_InvokeCompleted(s, e));
            _workflowRunner.LogReceived += WorkflowRunner_LogReceived;
            _workflowDebugger.LogReceived += WorkflowRunner_LogReceived;
            _workflowDebugger.OnRecordReceived += Debug_OnRecordReceived;
            _workflowDebugger.SwitchWorkflow += Debugger_SwitchWorkflow;


            NotifyOfPropertyChange(() => _workflowDebugger.Options.HighlightActivity);
            NotifyOfPropertyChange(() => _workflowDebugger.Options.HighlightElements);
            NotifyOfPropertyChange(() => _workflowDebugger.Options.IsSlowExecution);
        }

        /// <summary>
        /// Starts a normal run of the active editor's file within the current project. When
        /// CanExecuteWorkflow refuses, Validate is run again on the active editor. When it accepts,
        /// the project has just been saved.
        /// </summary>
        private void RunWorkflow()
        {
            if (!CanExecuteWorkflow())
            {
                ActiveWorkflow.Validate();
                return;
            }

            _workflowRunner.Run(ActiveWorkflow.FilePath, ProjectManager.CurrentProject.Name);
        }

        /// <summary>
        /// The same command starts a debug session or, once one is paused, continues it, as
        /// CanDebugWorkflow's Debug/Continue label shows. Step mode is set before Run starts, so
        /// the first record is already seen with the requested mode.
        /// </summary>
        private void DebugWorkflow(bool isByStep = false)
        {
            // Starting a session goes through the same checks and save as a normal run, under a
            // wait cursor. When a session is already running but not paused, the call does
            // nothing.
            if (!_workflowDebugger.IsRunning)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    if (!CanExecuteWorkflow())
                    {
                        ActiveWorkflow.Validate();
                        return;
                    }

                    _workflowDebugger.Options.IsByStep = isByStep;
                    _workflowDebugger.Run(ActiveWorkflow.FilePath, ProjectManager.CurrentProject.Name);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
            else
            {
                if (CanContinue)
                {
                    _workflowDebugger.Continue();
                }
            }
        }

        /// <summary>
        /// Cancels both engines without checking which one is running.
        /// </summary>
        private void StopWorkflow()
        {
            _workflowRunner.CancelAsync();
            _workflowDebugger.CancelAsync();
        }

        /// <summary>
        /// Only a minimized main window is restored, to the state saved when the run started; any
        /// other window state is left unchanged.
        /// </summary>
        private void RestoreMainWindow()
        {
            if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
            {
                Application.Current.MainWindow.WindowState = _currentWindowState;
            }
        }

        /// <summary>
        /// Steps to the next activity in a live session; otherwise starts a new debug session in
        /// step mode.
        /// </summary>
        private void StepInto()
        {
            if (_workflowDebugger.IsRunning)
                _workflowDebugger.Next();
            else
                DebugWorkflow(true);
        }

        /// <summary>
        /// Both engines log through this one handler into the shared output logger.
        /// </summary>
        private void WorkflowRunner_LogReceived(object sender, LogEventArgs message)
        {
            Logging.OutputLogger.WriteMessage(message);
        }

        /// <summary>
        /// Toggles a breakpoint on the selected activity. When the selection is an InvokeWorkflow
        /// activity, the breakpoint goes into the invoked file instead: its literal
        /// WorkflowFileName is resolved against the project directory, that workflow is opened and
        /// its root selected, and the method calls itself once the designer reports a selection.
        /// Any failure, such as a file name given by a non-literal expression, is swallowed and
        /// nothing is toggled.
        /// </summary>
        private void ToggleBreakpointExecuted()
        {
            var breakpointActivity = ActiveWorkflow.DesignerProxy.SelectedItem();
            // The test on the type name uses Contains, so any activity type whose name includes
            // InvokeWorkflow takes this path.
            if (breakpointActivity != null && breakpointActivity.ItemType.Name.Contains("InvokeWorkflow"))
            {
                // Inject the workflow
                try
                {
                    var path = breakpointActivity.Properties["WorkflowFileName"].ComputedValue as InArgument<string>;
                    if (path == null)
                        return;

                    // The cast assumes a literal expression; any other expression yields null, the
                    // access to Value throws, and control lands in the empty catch.
                    var filepath = (path.Expression as Literal<string>).Value;
                    if (!Path.IsPathRooted(filepath))
                        filepath = Path.Combine(ProjectManager.CurrentProject.ProjectDirectory, filepath);

                    if (string.IsNullOrWhiteSpace(filepath))
                        return;

                    // Switch the current designer with the invoked one
                    SwitchWorkflow(filepath, false);

                    // Select the sequence
                    ActiveWorkflow.DesignerProxy.SelectRoot();

                    // Set the new breakpoint
                    AllowUIToUpdate();
                    // The recursive call runs against the new active editor, whose selection is
                    // now its root.
                    ToggleBreakpointExecuted();
                }
                catch { }
            }
            else
            {
                ActiveWorkflow.DesignerProxy.ToggleBreakpoint();
            }
        }

        private void RemoveBreakpointsExecuted()
        {
            ActiveWorkflow.DesignerProxy.RemoveAllBreakpoints();
        }

        /// <summary>
        /// Runs a nested dispatcher loop so layout and rendering continue while the caller waits.
        /// It returns only once the active designer has a selected item. A callback queued at
        /// Render priority starts a 100 ms timer. Each tick checks the selection on the UI
        /// dispatcher; when one exists, it stops and disposes the timer and ends the frame, which
        /// lets PushFrame return.
        /// </summary>
        private void AllowUIToUpdate()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Render,
                new DispatcherOperationCallback(parameter =>
                {
                    Timer timer = new Timer(100);
                    timer.Elapsed += (s, e) =>
                    {
                        // Timer ticks arrive on a thread-pool thread, so the check runs through
                        // the application dispatcher, where the designer can be read.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (ActiveWorkflow.DesignerProxy.SelectedItem() != null)
                            {
                                timer.Enabled = false;
                                timer.Stop();
                                timer.Dispose();
                                frame.Continue = false;
                            }
                        });
                    };
                    timer.Start();

                    return null;
                }),
                null);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Refuses while either engine is running or the active workflow is invalid. On success it
        /// also saves modified project workflows, so a true result means the save has happened.
        /// </summary>
        private bool CanExecuteWorkflow()
        {
            if (_workflowDebugger.IsRunning || _workflowRunner.IsRunning)
                return false;

            if (!IsWorkflowValid())
                return false;

            SaveProject();
            return true;
        }

        /// <summary>
        /// On failure, shows the first validation error wrapped in an InvalidWorkflowException and
        /// returns false.
        /// </summary>
        private bool IsWorkflowValid()
        {
            if (!ActiveWorkflow.Validate())
            {
                ExceptionHelper.ShowError(new InvalidWorkflowException(Resources.InvalidWorkflowException, new ValidationException(ActiveWorkflow.GetFirstValidationError().Message)), "UiPath Studio Validation Error", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears run state when an engine finishes. After a debug session, every editor marked as
        /// debugging is unmarked and its highlight removed, except after a fault, so the failing
        /// activity stays marked. Resetting IsReadOnlyMode recomputes the project editors'
        /// read-only flags. Clearing _runningWorkflow makes IsWorkflowRunning false, which enables
        /// the run commands again.
        /// </summary>
        public void RemoveRunningWorkflow(bool isDebug, bool isFaulted)
        {
            if (isDebug)
            {
                foreach (var item in Items)
                {
                    var workflow = item as WorkflowViewModel;
                    if (workflow != null && workflow.IsDebugging)
                    {
                        workflow.IsDebugging = false;
                        if (!isFaulted)
                            workflow.DesignerProxy.RemoveHighlight();
                    }
                }
            }

            IsReadOnlyMode = false;
            _runningWorkflow = null;
        }

        #endregion

        #region Logging

        /// <summary>
        /// Runs on the UI thread for both engines. The window is restored and run state cleared
        /// first, so editors are editable again before any dialog appears. A cancel shows an info
        /// message. An error opens the faulted file if known, waits for the designer to have a
        /// selection, reports the error and focuses the faulted activity. Exceptions raised while
        /// handling this are only traced, and the debug-target table is emptied in every case.
        /// </summary>
        private void Workflow_InvokeCompleted(object sender, InvokeCompletedArgs e)
        {
            try
            {
                RestoreMainWindow();

                // We need to remove current debugger running highlight only in case of debug
                RemoveRunningWorkflow(sender == _workflowDebugger, e.State == ActivityInstanceState.Faulted);

                // Handle results messages.
                if (e.State == ActivityInstanceState.Canceled)
                {
                    // Inform that the workflow was stopped.
                    NativeMessageBox.ShowInfo(Resources.WorkflowCancel);
                }
                else if (e.Error != null && e.Error.Message != null)
                {
                    // We need to open the workflow with faulted activity
                    if (e.FaultedWorkflowFile != null)
                    {
                        OpenWorkflow(e.FaultedWorkflowFile);
                        // Waits in a nested loop until the newly opened designer reports a
                        // selection, before the faulted activity is focused.
                        AllowUIToUpdate();
                    }

                    // Inform that the workflow faulted.
                    ExceptionHelper.HandleInvokerException(e.Error, e.WorkflowFile);

                    // Focus activity
                    if (e.FaultedActivityId != null)
                        ActiveWorkflow.DesignerProxy.FocusActivity(e.FaultedActivityId);
                }

                RestoreOutputPanel();
                CloseLocalsPanel();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
            finally
            {
                _debugWorkflowTargets.Clear();
            }
        }

        /// <summary>
        /// Prepares the UI for a run of the active editor: clears old highlights, shows and clears
        /// the output, marks the running editor and switches on read-only mode. A normal run saves
        /// the window state and minimizes the main window; a debug session opens the locals panel
        /// and registers the editor as a debug target. Every item in Items is cast to
        /// WorkflowViewModel here.
        /// </summary>
        private void OnInvokeStarted(object sender, EventArgs e)
        {
            foreach(var item in Items)
            {
                ((WorkflowViewModel)item).DesignerProxy.RemoveHighlight();
            }

            ShowOutputPanel();

            WorkflowOutput.Clear();

            _runningWorkflow = ActiveWorkflow;
            // Whether this is a debug session is read from the debugger's IsRunning, not from the
            // sender.
            _runningWorkflow.IsDebugging = _workflowDebugger.IsRunning;
            IsReadOnlyMode = true;

            if (!_runningWorkflow.IsDebugging)
            {
                _currentWindowState = Application.Current.MainWindow.WindowState;
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }
            else
            {
                OpenLocalsPanel();
                AddDebugTarget(_runningWorkflow);
            }
        }


        /// <summary>
        /// Raised by the debugger when execution enters another workflow file. A missing file
        /// throws on the caller's thread; otherwise the switch runs on the UI thread.
        /// </summary>
        private void Debugger_SwitchWorkflow(object sender, string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException();
            }
            Execute.OnUIThread(() => SwitchWorkflow(filePath));
        }

        /// <summary>
        /// Handles one tracking record from the debugger and returns whether it hits a breakpoint.
        /// On the UI thread, the running editor's locals are replaced with the record's. If the
        /// record's file is a registered target and its activity id maps to a designer location,
        /// the designer answers the breakpoint question using the HighlightActivity option;
        /// otherwise that target's highlight is removed. OnUIThread blocks until the lambda
        /// finishes, so the captured flag is set before it is returned. A null record gives false.
        /// </summary>
        private bool Debug_OnRecordReceived(TrackRecord record)
        {
            if (record == null)
                return false;
            var isBreakpointSet = false; 

            Execute.OnUIThread(() =>
            {
                if (_runningWorkflow != null)
                {
                    _runningWorkflow.DebugLocals.Clear();
                    var locals = record.Locals;
                    if (locals != null)
                    {
                        foreach (var local in locals)
                            _runningWorkflow.DebugLocals.Add(local);
                    }
                }

                // The lookup is by exact path string, so the record's path must match the key
                // stored by AddDebugTarget.
                if (_debugWorkflowTargets.ContainsKey(record.WorkflowFilePath))
                {
                    DebugTarget target = _debugWorkflowTargets[record.WorkflowFilePath];

                    var location = target.GetActivityLocation(record.ActivityId);
                    if (location != null)
                    {
                        isBreakpointSet = target.WorkflowModel.DesignerProxy.IsBreakpointSet(location, _workflowDebugger.Options.HighlightActivity);
                        return;
                    }
                    target.WorkflowModel.DesignerProxy.RemoveHighlight();
                }
            });

            return isBreakpointSet;
        }

        /// <summary>
        /// Registers a workflow once per run, keyed by its FilePath. Null workflows and already
        /// registered paths are ignored.
        /// </summary>
        public void AddDebugTarget(WorkflowViewModel workflow)
        {
            if (workflow == null)
                return;
            if (_debugWorkflowTargets.ContainsKey(workflow.FilePath))
                return;
            var target = new DebugTarget(workflow);
            _debugWorkflowTargets.Add(workflow.FilePath, target);
        }

        /// <summary>
        /// Opens or activates filePath. While debugging, that editor also becomes the running
        /// editor, and the active editor is added as a debug target so later records from that file
        /// are matched. With isDebugging false, as when placing a breakpoint in an invoked file,
        /// only the opening happens.
        /// </summary>
        public void SwitchWorkflow(string filePath, bool isDebugging = true)
        {
            OpenWorkflow(filePath);
            if (!isDebugging)
                return;

            var workflow = GetWorkflowFromItems(filePath);
            _runningWorkflow = workflow;
            _runningWorkflow.IsDebugging = true;
            AddDebugTarget(ActiveWorkflow);
        }
        #endregion

        #region Highlight the object and activity

        /// <summary>
        /// The debugger options are the only storage for these switches. Each setter writes through
        /// to the options and raises the change for this view model's property.
        /// </summary>
        public bool HighlightElements
        {
            get
            {
                return _workflowDebugger.Options.HighlightElements;
            }
            set
            {
                _workflowDebugger.Options.HighlightElements = value;
                NotifyOfPropertyChange(() => HighlightElements);
            }
        }

        public bool IsSlow
        {
            get
            {
                return _workflowDebugger.Options.IsSlowExecution;
            }
            set
            {
                _workflowDebugger.Options.IsSlowExecution = value;
                NotifyOfPropertyChange(() => IsSlow);
            }
        }

        public bool HighlightActivity
        {
            get
            {
                return _workflowDebugger.Options.HighlightActivity;
            }
            set
            {
                _workflowDebugger.Options.HighlightActivity = value;
                NotifyOfPropertyChange(() => HighlightActivity);
            }
        }

        public bool LogActivities
        {
            get
            {
                return _workflowDebugger.Options.LogActivities;
            }
            set
            {
                _workflowDebugger.Options.LogActivities = value;
                NotifyOfPropertyChange(() => LogActivities);
            }
        }

        private bool _showStartScreen;
        public bool ShowStartScreen
        {
            get
            {
                return _showStartScreen;
            }
            set
            {
                _showStartScreen = value;
                NotifyOfPropertyChange(() => ShowStartScreen);
            }
        }

        /// <summary>
        /// Set as a side effect of reading CanDebugWorkflow, which switches it between Debug and
        /// Continue.
        /// </summary>
        public string DebugLabel
        {
            get => _debugLabel;
            set
            {
                _debugLabel = value;
                NotifyOfPropertyChange(() => DebugLabel);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Every command below is created on first read and cached in its field, so each property
        /// always returns the same instance. RegisterCommands and UnregisterCommands depend on that
        /// to pass matching objects.
        /// </summary>
        private ICommand _focusSearchBarCommand;
        public ICommand FocusSearchBarCommand
        {
            get
            {
                return _focusSearchBarCommand ?? (_focusSearchBarCommand = new RelayCommand(param => FocusSearchBarExecuted()));
            }
        }

        private ICommand _runWorkflowCommand;
        public ICommand RunWorkflowCommand
        {
            get
            {
                // CanRunWorkflow only requires an active editor and no run in progress; validity
                // and the save are checked when the command executes.
                return _runWorkflowCommand ?? (_runWorkflowCommand = new RelayCommand(param => RunWorkflow(), param => CanRunWorkflow));
            }
        }

        private ICommand _stopWorkflowCommand;
        public ICommand StopWorkflowCommand
        {
            get
            {
                return _stopWorkflowCommand ?? (_stopWorkflowCommand = new RelayCommand(param => StopWorkflow(), param => CanStop));
            }
        }

        private ICommand _debugWorkflowCommand;
        public ICommand DebugWorkflowCommand
        {
            get
            {
                // The parameter must be the string true or false; bool.Parse throws on anything
                // else, including null. The decorator in RegisterCommands is built with "false".
                return _debugWorkflowCommand ?? (_debugWorkflowCommand = new RelayCommand(param => DebugWorkflow(bool.Parse(param as string)), param => CanDebugWorkflow));
            }
        }
        private ICommand _slowDebugCommand;
        public ICommand SlowDebugCommand
        {
            get
            {
                // Toggles slow execution through the IsSlow property. It is enabled whenever an
                // editor is active, even during a run.
                return _slowDebugCommand ?? (_slowDebugCommand = new RelayCommand(param => IsSlow = !IsSlow, param => ActiveWorkflow != null));

            }
        }
        private ICommand _highlightElementCommand;
        public ICommand HighlightElementCommand
        {
            get
            {
                return _highlightElementCommand ?? (_highlightElementCommand = new RelayCommand(param => HighlightElements = !HighlightElements, param => CanRunWorkflow));
            }
        }
        private ICommand _highlightActivityCommand;
        public ICommand HighlightActivityCommand
        {
            get
            {
                return _highlightActivityCommand ?? (_highlightActivityCommand = new RelayCommand(param => HighlightActivity = !HighlightActivity, param => ActiveWorkflow != null));
            }
        }
        private ICommand _logActivitiesCommand;
        public ICommand LogActivitiesCommand
        {
            get
            {
                return _logActivitiesCommand ?? (_logActivitiesCommand = new RelayCommand(param => LogActivities = !LogActivities, param => CanRunWorkflow));
            }
        }

        private ICommand _toggleBreakpointCommand;
        public ICommand ToggleBreakpointCommand
        {
            get
            {
                return _toggleBreakpointCommand ?? (_toggleBreakpointCommand = new RelayCommand(param => ToggleBreakpointExecuted(), param => ActiveWorkflow != null));
            }
        }

        private ICommand _removeAllBreakpoints;
        public ICommand RemoveAllBreakpoints
        {
            get
            {
                return _removeAllBreakpoints ?? (_removeAllBreakpoints = new RelayCommand(param => RemoveBreakpointsExecuted(), param => ActiveWorkflow != null));
            }
        }

        private ICommand _validateWorkflowCommand;
        public ICommand ValidateWorkflowCommand
        {
            get
            {
                return _validateWorkflowCommand ?? (_validateWorkflowCommand = new RelayCommand(param => ValidateActiveWorkflow(), param => ActiveWorkflow != null));
            }
        }

        private ICommand _breakCommand;
        public ICommand BreakCommand
        {
            get
            {
                return _breakCommand ?? (_breakCommand = new RelayCommand(param => _workflowDebugger.Break(), param => CanBreak));
            }
        }

        private ICommand _stepIntoCommand;
        public ICommand StepIntoCommand
        {
            get
            {
                return _stepIntoCommand ?? (_stepIntoCommand = new RelayCommand(param => StepInto(), param => CanStepInto));
            }
        }

        private ICommand _stepOverCommand;
        public ICommand StepOverCommand
        {
            get
            {
                // Step over is offered only when CanContinue holds, that is, in a paused session.
                return _stepOverCommand ?? (_stepOverCommand = new RelayCommand(param => _workflowDebugger.StepOver(), param => CanContinue));
            }
        }

        private ICommand _packAndPushCommand;
        public ICommand PackAndPushCommand
        {
            get
            {
                return _packAndPushCommand ?? (_packAndPushCommand = new RelayCommand(param => PackAndPush(), param => CanPublish));
            }
        }

        private ICommand _createVariableCommand;
        public ICommand CreateVariableCommand
        {
            get
            {
                // The parameter is a type label for CreateVariable, such as Text or Number.
                return _createVariableCommand ?? (_createVariableCommand = new RelayCommand(param => CreateVariable(param as string), param => ActiveWorkflow != null));
            }
        }

        private ICommand _saveCommand;
        public ICommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new RelayCommand(param => ActiveWorkflow.Save(), param => ActiveWorkflow != null));
            }
        }

        private ICommand _saveAllCommand;
        public ICommand SaveAllCommand
        {
            get
            {
                return _saveAllCommand ?? (_saveAllCommand = new RelayCommand(param => SaveProject(), param => ActiveWorkflow != null));
            }
        }

        private ICommand _saveAsWorkflowCommand;
        public ICommand SaveAsWorkflowCommand
        {
            get
            {
                // After a successful Save As, the editor's read-only flag is recomputed, locking
                // it when the new file lies outside the project.
                return _saveAsWorkflowCommand ?? (_saveAsWorkflowCommand = new RelayCommand(param =>
                {
                    if (ActiveWorkflow.SaveAs())
                    {
                        var isOutsideProject = !ProjectManager.IsFromProject(ActiveWorkflow.FilePath);
                        SetReadOnly(ActiveWorkflow, isOutsideProject);
                    }
                }, param => ActiveWorkflow != null));
            }
        }

        private ICommand _saveAsExcelCommand;
        public ICommand SaveAsExcelCommand
        {
            get
            {
                return _saveAsExcelCommand ?? (_saveAsExcelCommand = new RelayCommand(param => ActiveWorkflow.SaveAsExcel(), param => ActiveWorkflow != null));
            }
        }

        private ICommand _closeWorkspaceCommand;
        public ICommand CloseWorkspaceCommand
        {
            get
            {
                return _closeWorkspaceCommand ?? (_closeWorkspaceCommand = new RelayCommand(param => TryCloseProject(), param => !IsWorkflowRunning && IsProjectOpen));
            }
        }

        private ICommand _openActivityWizardCommand;
        public ICommand OpenActivityWizardCommand
        {
            get
            {
                // The string parameter names a specific wizard. newWorkflow is false, so the
                // wizard output goes into the active editor when that editor accepts inserts.
                return _openActivityWizardCommand ?? (_openActivityWizardCommand = new RelayCommand(param => OpenWizard(newWorkflow: false, wizard: param as string), param => !IsWorkflowRunning && IsProjectOpen));
            }
        }

        private ICommand _openRecordingCommand;
        public ICommand OpenRecordingCommand
        {
            get
            {
                // The parameter must be a RecordingProfile name; the decorators in
                // RegisterCommands supply them.
                return _openRecordingCommand ?? (_openRecordingCommand = new RelayCommand(param => OpenRecording(param as string), param => !IsWorkflowRunning && IsProjectOpen));
            }
        }

        private ICommand _openWorkflowCommand;
        public ICommand OpenWorkflowCommand
        {
            get
            {
                // Always enabled. OpenWorkflow throws for a null or missing path before its own
                // error handling applies.
                return _openWorkflowCommand ?? (_openWorkflowCommand = new RelayCommand(param => OpenWorkflow(param as string), param => true));
            }
        }

        private ICommand _extractAsWorkflowCommand;
        public ICommand ExtractAsWorkflowCommand
        {
            get
            {
                // Enabled outside read-only mode and only when the designer's
                // DisableActivityCommand can execute with a null parameter.
                return _extractAsWorkflowCommand ?? (_extractAsWorkflowCommand = new RelayCommand(param => ExtractAsWorkflow(), param => !IsReadOnlyMode && ActivityBuilderExtension.DisableActivityCommand.CanExecute(null)));
            }
        }

        private ICommand _openInvokedWorkflowCommand;
        public ICommand OpenInvokedWorkflowCommand
        {
            get
            {
                // Enabled only when the designer reports a non-blank invoked-workflow path for the
                // active editor.
                return _openInvokedWorkflowCommand ?? (_openInvokedWorkflowCommand = new RelayCommand(param => OpenInvokedWorkflow(), param => ActiveWorkflow != null && !string.IsNullOrWhiteSpace(ActiveWorkflow.DesignerProxy.GetInvokedWorkflow())));
            }
        }

        private ICommand _startProcess;
        public ICommand StartProcess
        {
            get
            {
                // The parameter is a command line that LaunchProcess splits at its first space.
                return _startProcess ?? (_startProcess = new RelayCommand(param => LaunchProcess(param as string), param => true));
            }
        }

        #endregion

        #region Docking

        /// <summary>
        /// Set from the main view in OnViewLoaded and null before that, so layout loading and
        /// document activation depend on that call.
        /// </summary>
        public DockSite DockSite { get; private set; }

        private DockSiteLayoutSerializer _serializer;

        /// <summary>
        /// Creates the load-error service that every editor shares, plus the output view model.
        /// Load errors are routed to NotifyXamlLoadErrors.
        /// </summary>
        private void InitOutput()
        {
            _xamlLoadService = new XamlLoadErrorService();
            WorkflowOutput = new OutputViewModel();
            _xamlLoadService.LoadErrorsEvent += NotifyXamlLoadErrors;
        }

        /// <summary>
        /// The explorers get this view model as Parent. Toolbox insert requests go to the active
        /// editor, and version-control changes re-route the ProjectUpdated subscriptions.
        /// </summary>
        private void InitTreePanels()
        {
            LibraryExplorer = new LibraryExplorerViewModel
            {
                Parent = this
            };

            WorkspaceExplorer = new WorkspaceExplorerViewModel
            {
                Parent = this,
            };

            Toolbox = new ToolboxViewModel();
            Toolbox.InsertInWorkflow += InsertInWorkflow;

            ProjectManager.CurrentVersionControlChanged += ProjectManager_CurrentVersionControlChanged;
        }

        /// <summary>
        /// Registers the three panels under their search categories; open editors are added later
        /// under Documents.
        /// </summary>
        private void InitUniversalSearch()
        {
            var searchService = ServiceLocator.Default.ResolveType<ISearchService>();
            searchService.AddLocation(Toolbox, "Activities");
            searchService.AddLocation(LibraryExplorer, "Library");
            searchService.AddLocation(WorkspaceExplorer, "Project");
        }

        /// <summary>
        /// Moves the ProjectUpdated subscription from the old provider to the new one, so the old
        /// provider's events stop arriving and the handler is not subscribed twice.
        /// </summary>
        private void ProjectManager_CurrentVersionControlChanged(object sender, CurrentVersionControlChangedEventArgs e)
        {
            if (e.OldValue != null)
                e.OldValue.ProjectUpdated -= ProjectUpdated;

            if (e.NewValue != null)
                e.NewValue.ProjectUpdated += ProjectUpdated;
        }

        /// <summary>
        /// Ignored when no editor is active.
        /// </summary>
        private void InsertInWorkflow(object sender, InsertInWorkflowEventArgs e)
        {
            ActiveWorkflow?.InsertActivity(e.ToInsert);
        }

        /// <summary>
        /// The dock site must be set before LoadLayout, which deserializes into it. A view of any
        /// other type leaves DockSite null.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            DockSite = (view as UiPath.Workflow.Views.MainView)?.dockSite;
            LoadLayout();
            base.OnViewLoaded(view);
        }

        /// <summary>
        /// Add the document to the parent and make it the active workflow.
        /// </summary>
        /// <param name="document">The document to be opened.</param>
        public void AddDocument(IScreen document)
        {
            Items.Add(document);
            // A screen that is not a WorkflowViewModel sets ActiveWorkflow to null.
            ActiveWorkflow = document as WorkflowViewModel;
        }

        /// <summary>
        /// Activates the document window of a given item.
        /// </summary>
        /// <param name="workflow">The workflow tab to be activated.</param>
        public void ChangeActiveItem(IScreen workflow)
        {
            // Only activates the dock window; ActiveWorkflow itself is not assigned here. Errors,
            // including a missing dock site, are ignored.
            if (workflow == null || ActiveWorkflow == workflow)
            {
                return;
            }

            try
            {
                var document = DockSite.Documents.FirstOrDefault(docWindow => (docWindow.Content as Screen) == workflow);
                document?.Activate();

            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Closes a document given an ActiproSoftware.Windows.Controls.Docking.DockingWindowsEventArgs args object.
        /// The function iterates over all DockingWindows open, checks if the content of any is an IScreen (should be WorkflowView)
        /// and if the IScreen is part of this item, it will be closed as a Document through the <see cref="IConductor"/>.
        /// </summary>
        /// <param name="args">The ActiproSoftware.Windows.Controls.Docking.DockingWindowsEventArgs object that will inform us which documents should be closed.</param>
        public void CloseDocument(DockingWindowsEventArgs args)
        {
            // Closing the running workflow is refused with a message, and the return ends
            // processing of the remaining windows. Otherwise the conductor closes the item through
            // its close strategy and Close is called on the editor. The dock window stays open
            // when the item is still in Items, meaning the strategy refused. Any exception cancels
            // the close and is shown.
            foreach (var dockWindow in args.Windows)
            {
                var content = dockWindow.Content as IScreen;

                if (Items.Contains(content))
                {
                    try
                    {
                        var wfModel = content as WorkflowViewModel;
                        if (wfModel != null && wfModel == _runningWorkflow)
                        {
                            NativeMessageBox.ShowInfo(Resources.StopBeforeClosingWorkflowMessage);
                            args.Cancel = true;
                            return;
                        }

                        ScreenExtensions.CloseItemAsync(this, content);
                        wfModel?.Close();
                        
                        args.Cancel = Items.Contains(content);
                    }
                    catch (Exception exception)
                    {
                        args.Cancel = true;
                        ExceptionHelper.ShowError(exception, "UiPath Studio Error");
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when a ActiproSoftware.Windows.Controls.Docking.DockingWindow is set as the selected DockingWindow, which makes it the active Document.
        /// </summary>
        /// <param name="eventArgs">The ActiproSoftware.Windows.Controls.Docking.DockingWindowEventArgs instance containing the event data.</param>
        public void PrimaryDocumentChanged(DockingWindowEventArgs eventArgs)
        {
            // A window whose content is not an editor, or no window at all, clears ActiveWorkflow,
            // which disables the commands that need an editor.
            if (eventArgs.Window != null)
                ActiveWorkflow = eventArgs.Window.Content as WorkflowViewModel;
            else
                ActiveWorkflow = null;
        }

        /// <summary>
        /// Loads the saved layout file named in user configuration, if present, into the dock site.
        /// A missing file keeps the default layout, and any error is only traced.
        /// </summary>
        private void LoadLayout()
        {
            try
            {
                var layoutFileName = UiPath.Configuration.UserConfiguration.LayoutFile;

                if (File.Exists(layoutFileName))
                {
                    string layout = File.ReadAllText(layoutFileName);
                    if (layout != null)
                        _serializer.LoadFromString(layout, DockSite);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Opens the variables tool window and, if it sits auto-hidden, pins it so the locals are
        /// visible while debugging. Failures are traced as warnings.
        /// </summary>
        private void OpenLocalsPanel()
        {
            try
            {

                var view = GetView() as UiPath.Workflow.Views.MainView;
                var localsWindow = view?.VariablesToolWindow;
                localsWindow?.Open();
                var dockingWindow = localsWindow?.ParentContainer;

                if (dockingWindow is ToolWindowContainer container && container.State == DockingWindowState.AutoHide)
                {
                    container.ToggleAutoHideCommand.Execute(null);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.ToString());
            }
        }

        private void CloseLocalsPanel()
        {
            try
            {
                if (!(GetView() is UiPath.Workflow.Views.MainView view) || view.VariablesToolWindow == null)
                    return;
                view.VariablesToolWindow.Close();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.ToString());
            }
        }

        /// <summary>
        /// Records the output panel's state before showing it, so RestoreOutputPanel can hide it
        /// again after the run. An auto-hidden panel is pinned open.
        /// </summary>
        private void ShowOutputPanel()
        {
            try
            {
                var view = GetView() as UiPath.Workflow.Views.MainView;
                if (view?.OutputToolWindow.ParentContainer is ToolWindowContainer container)
                {
                    _outputPanelState = container.State;
                    if (_outputPanelState == DockingWindowState.AutoHide)
                        container.ToggleAutoHideCommand.Execute(null);
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.ToString());
            }
        }

        /// <summary>
        /// Hides the output again only when it was auto-hidden at the last ShowOutputPanel call.
        /// Because the field keeps only the latest value, a call from NotifyXamlLoadErrors also
        /// changes what is restored.
        /// </summary>
        private void RestoreOutputPanel()
        {
            if (_outputPanelState == DockingWindowState.AutoHide)
            {
                var view = GetView() as UiPath.Workflow.Views.MainView;
                view?.OutputToolWindow.AutoHide();
            }
        }

        /// <summary>
        /// Brings the activities tool window into view, pinned and selected within its container,
        /// then focuses the toolbox search box.
        /// </summary>
        private void FocusSearchBarExecuted()
        {
            var view = GetView() as UiPath.Workflow.Views.MainView;
            try
            {
                // Show ToolWindow
                if (view?.ActivitiesToolWindow.ParentContainer is ToolWindowContainer container)
                {
                    if (container.State == DockingWindowState.AutoHide)
                        container.ToggleAutoHideCommand.Execute(null);

                    if (!Equals(container.SelectedWindow, view.ActivitiesToolWindow))
                        container.SelectedWindow = view.ActivitiesToolWindow;
                }

                (Toolbox.GetView() as ToolboxView)?.SearchControl.FocusTextBox();
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.ToString());
            }
        }

        /// <summary>
        /// Saves the specific layout to the specified file name.
        /// </summary>
        /// <param name="fileName">The file to save the layout to.</param>
        public void SaveLayout(string fileName)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName)); // just in case the file doesn't exist yet
                // Any failure while creating the directory, serializing or writing is traced, not
                // thrown.
                File.WriteAllText(fileName, _serializer.SaveToString(DockSite));
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        #endregion

        #region Panels

        public ToolboxViewModel Toolbox { get; private set; }
        public WorkspaceExplorerViewModel WorkspaceExplorer { get; private set; }
        public LibraryExplorerViewModel LibraryExplorer { get; private set; }
        public OutputViewModel WorkflowOutput { get; private set; }

        #endregion

        #region Workflows

        private WorkflowViewModel _activeWorkflow;
        /// <summary>
        /// Raises change notification only when the editor actually changes.
        /// </summary>
        public WorkflowViewModel ActiveWorkflow
        {
            get
            {
                return _activeWorkflow;
            }
            set
            {
                if (value != _activeWorkflow)
                {
                    _activeWorkflow = value;
                    NotifyOfPropertyChange(() => ActiveWorkflow);
                }
            }
        }

        private bool _isReadOnlyMode;

        /// <summary>
        /// Locks all project editors during a run. The field is set before SetReadOnly because the
        /// per-editor rule ORs it in. InvalidateRequerySuggested then asks WPF to re-query
        /// CanExecute on commands hooked to the CommandManager.
        /// </summary>
        public bool IsReadOnlyMode
        {
            get
            {
                return _isReadOnlyMode;
            }
            set
            {
                _isReadOnlyMode = value;

                SetReadOnly(_isReadOnlyMode);

                NotifyOfPropertyChange(() => IsReadOnlyMode);

                // Notify about CanExecute changes.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        #endregion

        #region Execution

        private WorkflowViewModel _runningWorkflow;

        /// <summary>
        /// True from OnInvokeStarted until RemoveRunningWorkflow; SwitchWorkflow may replace the
        /// running editor in between.
        /// </summary>
        public bool IsWorkflowRunning
        {
            get
            {
                return _runningWorkflow != null;
            }
        }

        /// <summary>
        /// Shows a confirmation only when validation passes; nothing happens when no editor is
        /// active.
        /// </summary>
        public void ValidateActiveWorkflow()
        {
            if (ActiveWorkflow == null)
                return;

            if (ActiveWorkflow.Validate())
            {
                NativeMessageBox.ShowInfo(Resources.ValidWorkflowMessage);
            }
        }

        /// <summary>
        /// Inserts wizard output at the end of the active workflow. A new recording workflow is
        /// created first when requested, when no editor is active, or when the active one cannot
        /// take inserts; if that creation is cancelled, the method returns false. A null activity
        /// from the wizard inserts nothing, but the method still returns true.
        /// </summary>
        public bool OpenWizard(bool newWorkflow, string wizard = null)
        {
            if (newWorkflow || ActiveWorkflow == null || !ActiveWorkflow.DesignerProxy.CanInsertActivity())
            {
                if (!AddNewWorkflow(WorkflowTemplateFactory.CreateRecordingTemplate()))
                    return false;
            }

            var activity = Record(wizard);
            if (activity != null)
            {
                ActiveWorkflow.DesignerProxy.InsertActivity(activity, wizard, newWorkflow, UiPath.Workflow.Designer.InsertType.Append);
            }

            return true;
        }

        /// <summary>
        /// Works like OpenWizard, but with a recording profile parsed from its name, and
        /// newWorkflow is set true only when a workflow had to be created. An unknown profile name
        /// makes Enum.Parse throw.
        /// </summary>
        private void OpenRecording(string profile)
        {
            bool newWorkflow = false;

            if (ActiveWorkflow == null || !ActiveWorkflow.DesignerProxy.CanInsertActivity())
            {
                if (!AddNewWorkflow(WorkflowTemplateFactory.CreateRecordingTemplate()))
                    return;

                newWorkflow = true;
            }

            var activity = Record(null, (RecordingProfile)Enum.Parse(typeof(RecordingProfile), profile));
            if (activity != null)
            {
                ActiveWorkflow.DesignerProxy.InsertActivity(activity, null, newWorkflow, UiPath.Workflow.Designer.InsertType.Append);
            }
        }

        /// <summary>
        /// Hides the main window around the wizard. Without a wizard name, the general wizards
        /// dialog is shown with the given profile and its result read; with a name, that specific
        /// wizard generates the activity. The main window is shown again on every path, and any
        /// exception gives null.
        /// </summary>
        private static Activity Record(string wizard, RecordingProfile profile = default(RecordingProfile))
        {
            NativeWindow.HideMain();
            try
            {
                Activity activity = null;

                var vm = new WizardViewModel(profile);

                if (wizard == null)
                {
                    var settings = new Dictionary<string, object> { { "Title", "UiPath Wizards" } };
                    WizardsWindowManager.Instance.ShowDialog(vm, null, settings);
                    NativeWindow.ShowMain();

                    Mouse.OverrideCursor = Cursors.Wait;
                    activity = vm.GetResult();
                    Mouse.OverrideCursor = null;
                }
                else
                {
                    activity = WizardViewModel.GenerateSpecificWizard(wizard);

                    // When we have a wizard, it means we already had the main window hidden, thus we need to show it again
                    NativeWindow.ShowMain();
                }

                return activity;
            }
            catch
            {
                NativeWindow.ShowMain();
                return null;
            }
        }

        /// <summary>
        /// Maps the label to a CLR type: Text to string, Number to int, True or False to bool, Date
        /// and Time to DateTime, and Table to DataTable; any other label leaves the type null for
        /// the dialog. The selected item, or the root when nothing is selected, scopes the
        /// variable, and the index after the designer's current one is passed. A global choice adds
        /// the variable with a null scope. Errors are shown in a dialog.
        /// </summary>
        private void CreateVariable(string param)
        {
            try
            {

                Type varType = null;
                switch (param)
                {
                    case "Text": varType = typeof(string); break;
                    case "Number": varType = typeof(int); break;
                    case "True or False": varType = typeof(bool); break;
                    case "Date and Time": varType = typeof(DateTime); break;
                    case "Table": varType = typeof(System.Data.DataTable); break;
                }

                var selection = ActiveWorkflow.DesignerProxy.SelectedItem() ?? ActiveWorkflow.DesignerProxy.GetRootActivity();
                var noSelection = ActiveWorkflow.DesignerProxy.SelectedActivity() == null;

                var window = new CreateVariableWindow(varType, selection, ActiveWorkflow.DesignerProxy.GetVariableIndex() + 1, noSelection, param) { Owner = Application.Current.MainWindow };
                if (window.ShowOkCancel())
                {
                    var variable = window.GetVariable();
                    if (window.IsGlobalVariable)
                    {
                        ActiveWorkflow.DesignerProxy.AddVariable(variable, null);
                    }
                    else
                    {
                        ActiveWorkflow.DesignerProxy.AddVariable(variable, selection);
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error");
            }
        }

        /// <summary>
        /// Moves the selected activity into a new workflow, and the variables in its scope are
        /// copied into the template. The parent editor is captured first because AddNewWorkflow
        /// makes the new file active. After creation, the parent designer is given the new file's
        /// name.
        /// </summary>
        private void ExtractAsWorkflow()
        {
            try
            {
                var parent = ActiveWorkflow;
                var template = new ExistingWorkflowTemplate(ActiveWorkflow.DesignerProxy.SelectedActivity() as Activity, "New Diagram", "Create a new diagram");
                template.Variables = ActiveWorkflow.DesignerProxy.GetVariablesInScope();
                if (AddNewWorkflow(template))
                {
                    parent.DesignerProxy.ExtractAsWorkflow(Path.GetFileName(template.WorkflowPath));
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error");
            }
        }

        /// <summary>
        /// Writes each load error to the output log at Error level, stamped with the current time,
        /// then brings the output panel into view.
        /// </summary>
        public void NotifyXamlLoadErrors(List<string> errors)
        {
            // Show all errors.
            errors.ForEach(error => Logging.OutputLogger.WriteMessage(new LogEventArgs(DateTime.Now, error, LogLevel.Error)));

            // Show the output panel.
            ShowOutputPanel();

        }

        /// <summary>
        /// Saves, then validates every project file before publishing. An invalid workflow is
        /// reported and stops the publish; any other validation exception is only traced, and
        /// publishing continues. Publish uses the timeout from settings, and the returned package's
        /// Id and Version fill the success message. Publish failures are shown with the resource
        /// message.
        /// </summary>
        private void PackAndPush()
        {
            SaveProject();
            try
            {
                CheckProjectForErrors();
            }
            catch (InvalidWorkflowException e)
            {
                ExceptionHelper.ShowError(new Exception(string.Format(Resources.ProjectValidationError, e.Message), e), "UiPath Studio Error");
                return;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                var package = ProjectManager.Publish(Properties.Settings.Default.PublishProjectTimeout);
                NativeMessageBox.ShowInfo(string.Format(Resources.PublishSuccess, package.Id, package.Version));
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(new Exception(string.Format(Resources.PublishError, e.Message), e), "UiPath Studio Error");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Splits the command at its first space: "tool input.txt" starts tool with the argument
        /// input.txt. The string must contain a space; with none, IndexOf returns -1 and Substring
        /// throws. With UseShellExecute the shell resolves the name, and disposing the Process
        /// object does not stop the started process.
        /// </summary>
        private static void LaunchProcess(string process)
        {
            int processNameLastCharIndex = process.IndexOf(" ");
            string processName = process.Substring(0, processNameLastCharIndex);
            string processArguments = process.Substring(processNameLastCharIndex + 1);

            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo()
                {
                    UseShellExecute = true,
                    FileName = processName,
                    Arguments = processArguments
                };

                p.Start();
            }
        }

        /// <summary>
        /// Applies the rule to project editors only; documents outside the project keep their
        /// current flag.
        /// </summary>
        private void SetReadOnly(bool value)
        {
            // When we are switching the RunningWorkflow the ReadOnly property of all workflows within the same project should be updated.
            foreach (var workflow in Items)
            {
                var vm = workflow as WorkflowViewModel;
                if (vm != null && ProjectManager.IsFromProject(vm.FilePath))
                    SetReadOnly(vm, value);
            }
        }

        /// <summary>
        /// Read-only when read-only mode or value is set; otherwise, when version control is
        /// present, read-only if the item cannot be edited. Example: with the mode off, value false
        /// and a file not checked out, the result is read-only true. With the mode on, the result
        /// is true without asking version control.
        /// </summary>
        private void SetReadOnly(WorkflowViewModel workflowModel, bool value)
        {
            var readOnly = _isReadOnlyMode || value;
            if (ProjectManager.CurrentVersionControl != null && !readOnly)
                readOnly = !ProjectManager.CurrentVersionControl.CanEditItem(workflowModel.FilePath);

            workflowModel.ReadOnly = readOnly;
        }

        /// <summary>
        /// Opens the file named by the selected invoke activity. A relative path is joined to the
        /// project directory and normalized by GetFullPath, so .. segments resolve. A missing file
        /// raises FileNotFoundException, which is shown in the error dialog.
        /// </summary>
        private void OpenInvokedWorkflow()
        {
            string path = ActiveWorkflow.DesignerProxy.GetInvokedWorkflow();
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                if (!Path.IsPathRooted(path))
                    path = Path.GetFullPath(Path.Combine(ProjectManager.CurrentProject.ProjectDirectory, path));

                if (!File.Exists(path))
                    throw new FileNotFoundException();

                OpenWorkflow(path);
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error");
            }
        }

        /// <summary>
        /// Runs on the timer's thread-pool thread and backs up the current text of each modified
        /// editor. Each write is marshalled to the UI thread, where the editor can be read. Any
        /// failure is ignored, so one bad file does not stop the others.
        /// </summary>
        private void SaveBackup(object sender, ElapsedEventArgs e)
        {
            lock (Items)
            {
                foreach (var doc in Items)
                {
                    if (doc is WorkflowViewModel workflow && workflow.IsModified)
                    {
                        try
                        {
                            Execute.OnUIThread(() =>
                            {
                                Recovery.SaveBackup(workflow.FilePath, workflow.WorkflowText);
                            });
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        #endregion

        #region Commands with CanExecute condition

        /// <summary>
        /// The debugger's CanBreak option separates a running session, which can be broken, from a
        /// paused one, which can continue or step.
        /// </summary>
        private bool CanBreak => _workflowDebugger.IsRunning && _workflowDebugger.Options.CanBreak;

        private bool CanContinue => _workflowDebugger.IsRunning && !_workflowDebugger.Options.CanBreak;

        /// <summary>
        /// Step into is offered when a session is paused or when a new run could start.
        /// </summary>
        private bool CanStepInto => CanContinue || CanRunWorkflow;

        private bool CanStop => IsWorkflowRunning;

        public bool CanRunWorkflow => ActiveWorkflow != null && !IsWorkflowRunning;

        /// <summary>
        /// Reading this getter sets DebugLabel: Debug when a new run can start, Continue when a
        /// session is paused.
        /// </summary>
        public bool CanDebugWorkflow
        {
            get
            {
                if (CanRunWorkflow)
                {
                    DebugLabel = "Debug";
                    return true;
                }
                else if (CanContinue)
                {
                    DebugLabel = "Continue";
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Publishing needs an open project and no run in progress.
        /// </summary>
        private bool CanRunCreateExe => ProjectManager.CurrentProject != null && !IsWorkflowRunning;

        private bool CanPublish => CanRunCreateExe;

        /// <summary>
        /// Runs the close strategy on just the given documents. canClose starts true and is set by
        /// the strategy's callback, so a strategy that never calls back counts as approval. With no
        /// open project, approval is immediate.
        /// </summary>
        private bool CanCloseWorkspace(IEnumerable<IScreen> workspaceDocuments)
        {
            if (ProjectManager.CurrentProject == null)
                return true;

            var canClose = true;

            ((Utilities.DefaultCloseStrategy<IScreen>)CloseStrategy).Execute(workspaceDocuments, (canCloseDocuments, results) => canClose = canCloseDocuments);

            return canClose;
        }
        #endregion

        #region Command Registration

        /// <summary>
        /// Registers the commands under shared names. The run, debug and recording commands are
        /// wrapped in CommandDecorator with a fixed parameter: false for run and debug, and the
        /// profile name for each recording command.
        /// </summary>
        public void RegisterCommands()
        {
            var commandManager = ServiceLocator.Default.ResolveType<ICommandManager>();
            commandManager.RegisterCommand("RemoveAllBreakpoints", RemoveAllBreakpoints);
            commandManager.RegisterCommand("SaveCommand", SaveCommand);
            commandManager.RegisterCommand("SaveAllCommand", SaveAllCommand);
            commandManager.RegisterCommand("RunWorkflowCommand", new CommandDecorator(RunWorkflowCommand, false));
            commandManager.RegisterCommand("DebugWorkflowCommand", new CommandDecorator(DebugWorkflowCommand, "false"));
            commandManager.RegisterCommand("ValidateWorkflowCommand", ValidateWorkflowCommand);
            commandManager.RegisterCommand("ToggleBreakpointCommand", ToggleBreakpointCommand);
            commandManager.RegisterCommand("StepOverCommand", StepOverCommand);
            commandManager.RegisterCommand("StepIntoCommand", StepIntoCommand);
            commandManager.RegisterCommand("BreakCommand", BreakCommand);
            commandManager.RegisterCommand("StopWorkflowCommand", StopWorkflowCommand);

            commandManager.RegisterCommand("RecordWeb", new CommandDecorator(OpenRecordingCommand, "Web"));
            commandManager.RegisterCommand("RecordBasic", new CommandDecorator(OpenRecordingCommand, "Basic"));
            commandManager.RegisterCommand("RecordCitrix", new CommandDecorator(OpenRecordingCommand, "Citrix"));
            commandManager.RegisterCommand("RecordDesktop", new CommandDecorator(OpenRecordingCommand, "Desktop"));

            commandManager.RegisterCommand("FocusSearchBarCommand", FocusSearchBarCommand);
        }

        /// <summary>
        /// Decorated commands are looked up in the command manager because the decorator objects
        /// were not kept; the other commands are passed as their cached instances.
        /// </summary>
        public void UnregisterCommands()
        {
            var commandManager = ServiceLocator.Default.ResolveType<ICommandManager>();
            commandManager.UnregisterCommand("RemoveAllBreakpoints", RemoveAllBreakpoints);
            commandManager.UnregisterCommand("SaveCommand", SaveCommand);
            commandManager.UnregisterCommand("SaveAllCommand", SaveAllCommand);
            commandManager.UnregisterCommand("RunWorkflowCommand", commandManager.GetCommand("RunWorkflowCommand"));
            commandManager.UnregisterCommand("DebugWorkflowCommand", commandManager.GetCommand("DebugWorkflowCommand"));
            commandManager.UnregisterCommand("ValidateWorkflowCommand", ValidateWorkflowCommand);
            commandManager.UnregisterCommand("ToggleBreakpointCommand", ToggleBreakpointCommand);
            commandManager.UnregisterCommand("StepOverCommand", StepOverCommand);
            commandManager.UnregisterCommand("StepIntoCommand", StepIntoCommand);
            commandManager.UnregisterCommand("BreakCommand", BreakCommand);
            commandManager.UnregisterCommand("StopWorkflowCommand", StopWorkflowCommand);

            commandManager.UnregisterCommand("RecordWeb", commandManager.GetCommand("RecordWeb"));
            commandManager.UnregisterCommand("RecordBasic", commandManager.GetCommand("RecordBasic"));
            commandManager.UnregisterCommand("RecordCitrix", commandManager.GetCommand("RecordCitrix"));
            commandManager.UnregisterCommand("RecordDesktop", commandManager.GetCommand("RecordDesktop"));

            commandManager.UnregisterCommand("FocusSearchBarCommand", FocusSearchBarCommand);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Finds an open editor by path, applying ToLower to both sides so case differences still
        /// match. Returns null when none matches.
        /// </summary>
        private WorkflowViewModel GetWorkflowFromItems(string filePath)
        {
            if (Items != null)
            {
                return Items.FirstOrDefault(x => (x as WorkflowViewModel)?.FilePath.ToLower() == filePath.ToLower()) as WorkflowViewModel;
            }
            return null;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Stops the backup timer so no further backups fire, then disposes the debugger.
        /// </summary>
        public void Dispose()
        {
            if (_saveBackupTimer != null)
            {
                _saveBackupTimer.Stop();
                _saveBackupTimer.Dispose();
            }

            if (_workflowDebugger != null)
            {
                _workflowDebugger.Dispose();
            }
        }

        #endregion


        /// <summary>
        /// Output panel state captured by ShowOutputPanel and read by RestoreOutputPanel.
        /// </summary>
        private DockingWindowState _outputPanelState;
    }
}
