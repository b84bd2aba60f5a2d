/*
 * Binds a local project folder to a Team Foundation Server workspace and exposes source control
 * operations on it: pending add, edit, delete and rename, get latest, check-in and undo. Connect
 * and ConnectToProject fill the shared fields _versionControl, _workspace and _workspacePath.
 * IsConnected needs all three plus a live mapping, and Disconnect clears them and raises
 * Disconnected. Add, delete, edit, move, check-in and undo run through TFSWorkspaceAction, which
 * checks the connection, opens a fresh TFSOperation that the NonFatalError handler fills, and
 * turns any collected errors into an exception. Workspace items are built lazily from the server
 * listing plus pending changes, cached in _items until a pending-change event or a disconnect
 * clears them, and changes reach listeners through ProjectUpdated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.VersionControl.Common;
using System.Windows.Forms;
using UiPath.Project;
using System.Windows;
using TfsApi.Administration;
using TfsApi.Contracts;
using Catel.IoC;
using Catel.Services;
using UiPath.SourceControl.Properties;

namespace UiPath.Project.SourceControl
{
    /// <summary>
    /// Implements both interfaces on top of one TFS workspace at a time; Priority is only the value
    /// handed to the constructor.
    /// </summary>
    public class TFSSourceControl : IVersionControl, ISourceControl
    {
        public int Priority { get; private set; }

        private Workspace _workspace;
        private VersionControlServer _versionControl;
        /// <summary>
        /// Collects non-fatal errors for the action in progress; TFSWorkspaceAction replaces it
        /// before each action and reads it afterwards, and the server event handlers create one
        /// whenever it is null.
        /// </summary>
        private TFSOperation _currentTFSOperation;
        private string _workspacePath;
        private IPleaseWaitService _pleaseWaitService;
        /// <summary>
        /// Workspace name built from machine and user name, e.g. machine HOST and user USER give
        /// HOST_USER; used when a workspace is created, and looked up by this name in
        /// ConnectToProject and DeleteCurrentWorkspace.
        /// </summary>
        private static string s_workspaceName = $"{Environment.MachineName}_{Environment.UserName}";
        /// <summary>
        /// Cache behind WorkspaceItems; null means stale, and the list is rebuilt on the next read
        /// while connected.
        /// </summary>
        private IEnumerable<TFSItem> _items;

        public event EventHandler Connected = delegate { };
        public event EventHandler Disconnected = delegate { };
        public event EventHandler<ProjectOperationEventArgs> ProjectUpdated = delegate { };

        /// <summary>
        /// Returns null whenever disconnected and also drops the cache then, so a later reconnect
        /// never serves items from an earlier workspace; otherwise it builds the list once and
        /// reuses it.
        /// </summary>
        public IEnumerable<TFSItem> WorkspaceItems
        {
            get
            {
                if (!IsConnected())
                {
                    _items = null;
                }
                else if (_items == null)
                {
                    _items = GetWorkspaceItems();
                }
                return _items;
            }
        }

        /// <summary>
        /// Resolves the wait service from the Catel service locator; the long-running calls below
        /// each wrap their work in its WaitingScope.
        /// </summary>
        public TFSSourceControl(int priority = 0)
        {
            Priority = priority;
            _pleaseWaitService = ServiceLocator.Default.ResolveType<IPleaseWaitService>();
        }

        /// <summary>
        /// Reports whether the path lies in a workspace known to the local workstation cache; any
        /// exception counts as not mapped.
        /// </summary>
        public static bool IsPathMapped(string path)
        {
            try
            {
                return Workstation.Current.GetLocalWorkspaceInfo(path) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reuses an existing local mapping: it finds the workspace info for projectPath, connects
        /// to that server and opens the workspace by name and owner, creating a server workspace
        /// named s_workspaceName when the lookup throws. If the path is not mapped, no server call
        /// is made and no event fires. Any failure is swallowed and turns into Disconnect, so
        /// callers see only the Disconnected event.
        /// </summary>
        public void Connect(string projectPath)
        {
            using(_pleaseWaitService.WaitingScope())
            {
                try
                {
                    // Set before the lookup; if anything below fails, Disconnect resets it to
                    // null.
                    _workspacePath = projectPath;
                    var localWorkspaceInfo = Workstation.Current.GetLocalWorkspaceInfo(projectPath);
                    if (localWorkspaceInfo != null)
                    {
                        var teamProjectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(localWorkspaceInfo.ServerUri);

                        _versionControl = teamProjectCollection.GetService<VersionControlServer>();

                        // Subscribes to error and pending-change events before the workspace is
                        // opened, so errors are collected from then on.
                        AttachEvents();

                        try
                        {
                            _workspace = _versionControl.GetWorkspace(localWorkspaceInfo.Name, localWorkspaceInfo.OwnerName);
                        }
                        catch
                        {
                            var createWorkspaceParameters = new CreateWorkspaceParameters(s_workspaceName)
                            {
                                Location = WorkspaceLocation.Server,
                                OwnerName = _versionControl.AuthorizedUser
                            };

                            _workspace = _versionControl.CreateWorkspace(createWorkspaceParameters);
                        }

                        // Clears the cache so WorkspaceItems rebuilds it for this workspace on the
                        // next read.
                        _items = null;

                        Connected?.Invoke(this, new EventArgs());
                    }
                }
                catch
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Shows the team project picker; on OK with a collection chosen, it drops the existing
        /// mapping of projectPath from the held workspace, then connects and maps the chosen
        /// project to the same local folder. Cancel leaves the state untouched, and any failure
        /// disconnects and rethrows.
        /// </summary>
        public void SelectProject(string projectPath)
        {
            try
            {
                using (var teamProjectPicker = new TeamProjectPicker(TeamProjectPickerMode.SingleProject, false))
                {
                    if (teamProjectPicker.ShowDialog() == DialogResult.OK)
                    {
                        var teamProjectCollection = teamProjectPicker.SelectedTeamProjectCollection;

                        if (teamProjectCollection == null)
                            return;

                        if (_workspace != null)
                        {
                            //remove previous mappings first
                            RemoveMappings(projectPath);
                        }

                        // The picker runs in single project mode, so the first selected project is
                        // the one that gets mapped.
                        var tfsProjectName = teamProjectPicker.SelectedProjects.FirstOrDefault().Name;

                        _versionControl = teamProjectCollection.GetService<VersionControlServer>();

                        ConnectToProject(projectPath, tfsProjectName, teamProjectCollection);
                    }
                }
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Entry point for a collection URI that is already known; resolves it and hands off to the
        /// private overload, disconnecting and rethrowing on failure.
        /// </summary>
        public void ConnectToProject(string localProjectPath, string projectName, Uri teamProjectCollectionUri)
        {
            try
            {
                var teamProjectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(teamProjectCollectionUri);

                ConnectToProject(localProjectPath, projectName, teamProjectCollection);
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Opens or creates the workspace named s_workspaceName for the authorized user, maps the
        /// team project root to the local folder unless that folder is already mapped, then gets
        /// the latest version before raising Connected. The get comes after _workspacePath is set
        /// because GetServerFiles calls CheckConnection, which needs that field and the mapping.
        /// The finally block refreshes the connection state on both success and failure.
        /// </summary>
        private void ConnectToProject(string localProjectPath, string tfsProjectName, TfsTeamProjectCollection teamProjectCollection)
        {
            using (_pleaseWaitService.WaitingScope())
            {
                try
                {
                    _versionControl = teamProjectCollection.GetService<VersionControlServer>();

                    AttachEvents();

                    // Server path of the team project root, e.g. project Sales gives $/Sales.
                    var serverPath = "$/" + tfsProjectName;

                    try
                    {
                        _workspace = _versionControl.GetWorkspace(s_workspaceName, _versionControl.AuthorizedUser);
                    }
                    catch (Exception)
                    {
                        var createWorkspaceParameters = new CreateWorkspaceParameters(s_workspaceName)
                        {
                            Location = WorkspaceLocation.Server,
                            OwnerName = _versionControl.AuthorizedUser
                        };

                        _workspace = _versionControl.CreateWorkspace(createWorkspaceParameters);
                    }

                    // Skipping Map for an already mapped folder lets a reconnect to the same
                    // folder pass without remapping.
                    if (!_workspace.IsLocalPathMapped(localProjectPath))
                    {
                        // Map the TFS folder.
                        _workspace.Map(serverPath, localProjectPath);
                    }

                    _workspacePath = localProjectPath;

                    GetLatest(localProjectPath);

                    Connected?.Invoke(this, new EventArgs());
                }
                catch
                {
                    Disconnect();
                    throw;
                }
                finally
                {
                    UpdateConnectionStatus();
                }
            }
        }

        /// <summary>
        /// Unsubscribes from the server before dropping it, so the released server no longer calls
        /// into this instance. It then clears every connection field and the cache, and raises
        /// Disconnected even when nothing was connected.
        /// </summary>
        public void Disconnect()
        {
            DeattachEvents();
            _versionControl = null;
            _workspace = null;
            _workspacePath = null;
            _items = null;

            Disconnected.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Connected means a path is set, a workspace is held and that workspace still maps the
        /// path; a failing mapping check is logged and treated as disconnected.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                return _workspacePath != null && _workspace != null && _workspace.IsLocalPathMapped(_workspacePath);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Refreshes the workspace and compares the connection state before and after. Only a
        /// change leads to action: becoming connected raises Connected, and becoming disconnected
        /// calls Disconnect, which clears all fields and raises Disconnected. A refresh failure is
        /// only logged, so the second check still decides.
        /// </summary>
        public void UpdateConnectionStatus()
        {
            using (_pleaseWaitService.WaitingScope())
            {
                var oldConnectionStatus = IsConnected();

                try
                {
                    if (_workspace != null)
                        _workspace.Refresh();
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }

                var newConnectionStatus = IsConnected();

                if (oldConnectionStatus == newConnectionStatus)
                    return;

                if (newConnectionStatus == true && Connected != null)
                {
                    Connected.Invoke(this, new EventArgs());
                    return;
                }

                if (newConnectionStatus == false)
                    Disconnect();
            }
        }

        /// <summary>
        /// Returns three lines (collection URI, team project name and user), or null when not
        /// connected or when the project lookup throws.
        /// </summary>
        public string GetConnectionDetails()
        {
            UpdateConnectionStatus();

            if (!IsConnected())
                return null;

            try
            {
                var teamProject = _workspace.GetTeamProjectForLocalPath(_workspacePath);
                return teamProject.TeamProjectCollection.Uri + Environment.NewLine +
                       "Team Project : " + teamProject.Name + Environment.NewLine +
                       "Connected as : " + _versionControl.AuthorizedUser;
            }
            catch (Exception)
            {
                //ignore
            }

            return null;
        }

        /// <summary>
        /// Shows the picker without project selection and returns only the chosen collection URI;
        /// cancel, no selection or any exception gives null.
        /// </summary>
        public static Uri SelectTeamProjectCollection()
        {
            try
            {
                using (var dialog = new TeamProjectPicker(TeamProjectPickerMode.NoProject, false))
                {
                    dialog.Text = "Select a Team Project Collection";

                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        return dialog.SelectedTeamProjectCollection != null ? dialog.SelectedTeamProjectCollection.Uri : null;
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// For a hosted collection it opens the configuration server URI with the shell and returns
        /// null, so nothing is created here. Otherwise it lists the process templates in a dialog
        /// and creates the project with the chosen name, description and template. It returns the
        /// new name, or null when the dialog is cancelled. A failed creation logs the returned
        /// markup and throws, and the connection status is refreshed in every case.
        /// </summary>
        public string CreateNewTeamProject(Uri teamProjectCollectionUri)
        {
            string newTeamProjectName = null;
            try
            {
                var tfCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(teamProjectCollectionUri);

                if (tfCollection == null)
                    throw new Exception("Team project collection not found.");

                if (tfCollection.IsHostedServer)
                {
                    using (var prc = new Process())
                    {
                        prc.StartInfo = new ProcessStartInfo
                        {
                            UseShellExecute = true,
                            FileName = tfCollection.ConfigurationServer.Uri.ToString() // url to collection admin page
                        };
                        prc.Start();
                        return null;
                    }
                }
                else
                {
                    using (var processTemplateManager = ProcessTemplateFactory.CreateProcessTemplateMananger(tfCollection.Uri))
                    {
                        var window = new NewTeamProjectWindow(processTemplateManager.ListProcessTemplates()) { Owner = System.Windows.Application.Current.MainWindow };                        
                        bool? result = window.ShowDialog();

                        if (result.HasValue && result.Value)
                        {
                            string codeMarkup = null;
                            string selectedTemplate = window.SelectedTemplate;

                            using(_pleaseWaitService.WaitingScope())
                            {
                                using (var teamProjectManager = TeamProjectFactory.CreateTeamProjectMananger(tfCollection.Uri))
                                {
                                    if (teamProjectManager.CreateTeamProject(window.ProjectName, window.ProjectDescription, selectedTemplate, false, false, out codeMarkup))
                                    {
                                        newTeamProjectName = window.ProjectName;
                                    }
                                    else
                                    {
                                        Trace.TraceError(codeMarkup);
                                        throw new Exception("Creating new team project failed. For more information please check the logs.");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                UpdateConnectionStatus();
            }

            return newTeamProjectName;
        }

        /// <summary>
        /// Deletes the held workspace or, when none is held, the one named s_workspaceName for the
        /// authorized user on the held server. On success the instance disconnects; otherwise the
        /// status is refreshed. Exceptions are logged and yield false.
        /// </summary>
        public bool DeleteCurrentWorkspace()
        {
            var result = false;

            try
            {
                if (_workspace == null)
                {
                    _workspace = _versionControl.GetWorkspace(s_workspaceName, _versionControl.AuthorizedUser);
                }

                result = _workspace != null && _workspace.Delete();

                if (result)
                {
                    Disconnect();
                }
                else
                {
                    UpdateConnectionStatus();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Pends an add that is recursive when the path is a directory; File.GetAttributes throws
        /// if the path does not exist. Listeners get a New event only when TFS reports at least one
        /// pended change.
        /// </summary>
        public bool AddItem(string path)
        {
            bool recursive = (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
            var result = TFSWorkspaceAction(() => _workspace.PendAdd(path, recursive)) > 0;

            if(result)
            {
                ProjectUpdated.Invoke(this, new ProjectItemsEventArgs(path, OperationType.New));
            }

            return result;
        }

        /// <summary>
        /// Pends a delete of the path with full recursion; a Delete event goes out only when the
        /// returned count is positive.
        /// </summary>
        public bool DeleteItem(string path)
        {
            var result = TFSWorkspaceAction(() => _workspace.PendDelete(new string[] { path }, RecursionType.Full, LockLevel.CheckOut, true)) > 0;

            if(result)
            {
                ProjectUpdated.Invoke(this, new ProjectItemsEventArgs(path, OperationType.Delete));
            }

            return result;
        }

        /// <summary>
        /// Checks out a file, or everything under a directory with full recursion. A directory with
        /// no files directly in it throws the resource message before anything is pended, since
        /// Directory.GetFiles lists only the top level.
        /// </summary>
        public bool EditItem(string path)
        {
            var recursionType = RecursionType.None;

            if((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
            {
                var files = Directory.GetFiles(path);

                if (files == null || files.Count() == 0)
                {
                    throw new Exception(string.Format(Resources.EditItemError, path));
                }

                recursionType = RecursionType.Full;
            }

            // Gets the latest version before pending the edit; GetServerFiles throws on any get
            // failure, which stops the edit before it is pended.
            GetLatest(path);

            var result = TFSWorkspaceAction(() => _workspace.PendEdit(new string[] { path }, recursionType, string.Empty, LockLevel.CheckOut)) > 0;

            if (result)
            {
                ProjectUpdated.Invoke(this, new ProjectItemsEventArgs(path, OperationType.Edit));
            }

            return result;
        }

        /// <summary>
        /// Pends a rename from oldPath to newPath and raises a moved event carrying both paths when
        /// TFS reports a change.
        /// </summary>
        public bool MoveItem(string oldPath, string newPath)
        {
            var result = TFSWorkspaceAction(() => _workspace.PendRename(oldPath, newPath, LockLevel.CheckOut, true, true)) > 0;

            if (result)
            {
                ProjectUpdated.Invoke(this, new ProjectItemMovedEventArgs(oldPath, newPath));
            }

            return result;
        }

        /// <summary>
        /// GetAll requests every file under the path, not only those the server considers out of
        /// date.
        /// </summary>
        public bool GetLatest(string path)
        {
            return GetServerFiles(path, GetOptions.GetAll);
        }

        /// <summary>
        /// Gets the whole mapped folder; Overwrite also replaces writable local files that
        /// conflict.
        /// </summary>
        public bool GetAllServerFiles()
        {
            return GetServerFiles(_workspacePath, GetOptions.Overwrite | GetOptions.GetAll);
        }

        /// <summary>
        /// Wraps each pending change of the whole workspace in a TFSChange; the sequence is lazy,
        /// so the wrapping happens when it is enumerated.
        /// </summary>
        public IEnumerable<IChange> GetChanges()
        {
            CheckConnection();

            return _workspace.GetPendingChanges().Select((PendingChange change) => new TFSChange(change));
        }

        /// <summary>
        /// <para>
        /// Checks into source control changes from the working directory (if specified default changed files are going
        /// to be checked in).
        /// </para>
        /// </summary>
        /// <param name="commitMessage">a commit message</param>
        /// <param name="changedItems">the list of changed files</param>
        public long CheckIn(IEnumerable<IChange> changedItems, string commitMessage)
        {
            CheckConnection();

            // The changes are expected to be TFSChange instances from GetChanges; the cast unwraps
            // the underlying pending change.
            var selectedChanges = changedItems.Select((IChange change) => (change as TFSChange).Change);
            // CheckIn returns the new changeset id; zero means nothing was checked in, and the
            // next step turns that into an exception.
            int changesetId = TFSWorkspaceAction(() => _workspace.CheckIn(selectedChanges.ToArray(), commitMessage));

            if (changesetId == 0)
                throw new Exception("No files checked in.");

            // Collects each distinct local path touched and skips changes without a local item,
            // e.g. three changes on two local files give two paths.
            var affectedPaths = selectedChanges.Select((PendingChange change) => change.LocalItem).
                                                Where((string path) => path != null).
                                                Distinct();
            ProjectUpdated.Invoke(this, new ProjectItemsEventArgs(affectedPaths, OperationType.CheckIn));

            return changesetId;
        }

        /// <summary>
        /// <para>
        /// Undo changes in source control.
        /// </para>
        /// </summary>
        /// <param name="changedItems">the list of changed files</param>
        public bool UndoChanges(IEnumerable<IChange> changedItems)
        {
            CheckConnection();

            var selectedChanges = changedItems.Select((IChange change) => (change as TFSChange).Change);
            try
            {
                // Undo returns the number of changes undone; zero or less is treated as failure.
                if (TFSWorkspaceAction(() => _workspace.Undo(selectedChanges.ToArray())) <= 0)
                {
                    throw new Exception("Unable to perform undo changes.");
                }

                var affectedPaths = selectedChanges.Select((PendingChange change) => change.LocalItem).
                                                    Where((string path) => path != null).
                                                    Distinct();
                ProjectUpdated.Invoke(this, new ProjectItemsEventArgs(affectedPaths, OperationType.UndoChanges));

                return true;
            }
            catch (Exception)
            {
                // On any failure listeners get a ServerFiles event with no paths before the
                // exception is rethrown.
                ProjectUpdated.Invoke(this, new ProjectItemsEventArgs(OperationType.ServerFiles));
                throw;
            }
        }

        /// <summary>
        /// <para>
        /// Inform the source control of a modified project file.
        /// </para>
        /// </summary>
        /// <param name="eventArgs">the project operation and its affected paths</param>
        public void OnProjectModified(ProjectOperationEventArgs eventArgs)
        {
            // Mirrors a project change into TFS: a move becomes a rename, an edit a checkout and a
            // delete a pending delete, each using only the first affected path. Other operation
            // types are ignored, and edit and delete are skipped when the arguments are not
            // ProjectItemsEventArgs.
            var items = eventArgs as ProjectItemsEventArgs;
            switch (eventArgs.OperationType)
            {
                case OperationType.Move:
                    var movedArgs = eventArgs as ProjectItemMovedEventArgs;
                    if (movedArgs != null)
                    {
                        MoveItem(movedArgs.OldItem, movedArgs.NewItem);
                    }
                    break;
                case OperationType.Edit:
                    if (items != null)
                    {
                        EditItem(items.AffectedItems.ElementAt(0));
                    }
                    break;
                case OperationType.Delete:
                    if(items != null)
                    {
                        DeleteItem(items.AffectedItems.ElementAt(0));
                    }
                    break;

            }
        }

        /// <summary>
        /// Items outside TFS, any disconnected state and any exception allow editing. A tracked
        /// item is editable only while it has a pending add, edit or lock, that is, after it has
        /// been added or checked out.
        /// </summary>
        public bool CanEditItem(string path)
        {
            try
            {
                UpdateConnectionStatus();

                if (!IsConnected() || !ContainsItem(path))
                {
                    return true;
                }

                _currentTFSOperation = new TFSOperation();
                return _workspace.GetPendingChanges(path).Any(change => change.IsAdd || change.IsEdit || change.IsLock);
            }
            catch
            {
                return true;
            }
        }

        public IEnumerable<string> GetItems()
        {
            return null;
        }

        /// <summary>
        /// Compares the path with the cached workspace item list, which may be built on this first
        /// call; errors are logged and count as not contained.
        /// </summary>
        public bool ContainsItem(string path)
        {
            try
            {
                if (WorkspaceItems == null)
                    return false;

                return WorkspaceItems.Any(item => path.IsPathEqual(item.LocalItem));
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns the status computed by the matching TFSItem, or None when disconnected,
        /// untracked or on error.
        /// </summary>
        public Status GetItemStatus(string path)
        {
            try
            {
                if (!IsConnected())
                    return Status.None;

                if (!ContainsItem(path) || WorkspaceItems == null)
                    return Status.None;

                var item = WorkspaceItems.FirstOrDefault(i => path.IsPathEqual(i.LocalItem));

                if (item != null)
                    return item.GetStatus();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            return Status.None;
        }

        /// <summary>
        /// Rebuilds the cache at once instead of waiting for the next read of WorkspaceItems.
        /// </summary>
        public void Refresh()
        {
            UpdateConnectionStatus();

            if (IsConnected())
            {
                _items = GetWorkspaceItems();
            }
        }

        /// <summary>
        /// Subscribed only for the duration of a get; each local file the get replaces or deletes
        /// is reported as ServerChanges.
        /// </summary>
        private void VersionControl_Getting(object sender, GettingEventArgs e)
        {
            if (e.Status == OperationStatus.Replacing || e.Status == OperationStatus.Deleting)
            {
                ProjectUpdated.Invoke(this, new ProjectItemsEventArgs(e.SourceLocalItem, OperationType.ServerChanges));
            }
        }

        /// <summary>
        /// Refreshes first, so a workspace removed on the server is noticed; throws the resource
        /// message when not connected, which makes the calling operation stop before touching the
        /// workspace.
        /// </summary>
        private void CheckConnection()
        {
            UpdateConnectionStatus();

            if (!IsConnected())
            {
                throw new Exception(Resources.WorkspaceConnectionError);
            }
        }

        /// <summary>
        /// Gets the latest version of path and everything below it. The Getting handler is attached
        /// only around this call, so its events come from this get. Any failure throws one message
        /// listing every failure. Returns true only when files were transferred, e.g. a get with
        /// NumFiles 3 gives true and an up-to-date get gives false.
        /// </summary>
        private bool GetServerFiles(string path, GetOptions options)
        {
            CheckConnection();

            using (_pleaseWaitService.WaitingScope())
            {
                var request = new GetRequest(path, RecursionType.Full, VersionSpec.Latest);

                _versionControl.Getting += VersionControl_Getting;
                var result = _workspace.Get(request, options);
                _versionControl.Getting -= VersionControl_Getting;

                if (result.NumFailures > 0)
                {
                    var message = Resources.GetLatesChangesError + Environment.NewLine;
                    var failures = result.GetFailures();
                    throw new Exception(message + string.Join(" ", failures.Select((Failure f) => f.GetFormattedMessage())));
                }

                bool serverFilesReceived = !result.NoActionNeeded && result.NumFiles > 0;
                // ServerFiles is raised only when path is a directory. A get on a single file, or
                // on a path the get removed, returns the flag but sends no event.
                if (serverFilesReceived && Directory.Exists(path))
                {
                    ProjectUpdated.Invoke(this, new ProjectItemsEventArgs(path, OperationType.ServerFiles));
                }
                return serverFilesReceived;
            }
        }

        /// <summary>
        /// Deletes the working folder mapping that covers path, then disconnects, because the held
        /// workspace no longer maps the project; does nothing when not connected.
        /// </summary>
        private void RemoveMappings(string path)
        {
            if (!IsConnected())
                return;

            var previousWorkingFolder = _workspace.GetWorkingFolderForLocalItem(path);
            _workspace.DeleteMapping(previousWorkingFolder);

            Disconnect();
        }

        /// <summary>
        /// Builds the item list in two passes. First, every non-deleted server item under the
        /// workspace path that maps to a local path becomes an item. Then each pending change with
        /// a local item is applied: deletes remove items, adds append one, renames move items, and
        /// every item at the change's local path records the change. Returns null when not
        /// connected.
        /// </summary>
        private IEnumerable<TFSItem> GetWorkspaceItems()
        {
            if (!IsConnected())
                return null;

            var items = new List<TFSItem>();

            using (_pleaseWaitService.WaitingScope())
            {
                // Queried at the latest server version with deleted items excluded, so only items
                // that exist on the server enter the first pass.
                var remoteItems = _workspace.VersionControlServer.GetItems(_workspacePath, VersionSpec.Latest, RecursionType.Full, DeletedState.NonDeleted, ItemType.Any);

                //server items
                foreach (Item item in remoteItems.Items)
                {
                    if (item.ServerItem == null)
                        continue;

                    var localItem = _workspace.TryGetLocalItemForServerItem(item.ServerItem);

                    if (localItem != null)
                        items.Add(new TFSItem(localItem));
                }

                var pendingChanges = _workspace.GetPendingChanges();

                //pending changes
                foreach (PendingChange change in pendingChanges)
                {
                    if (change.LocalItem == null)
                        continue;

                    // Order matters: a delete removes the item before the loop below could attach
                    // the change to it, and an add creates the item that the loop then updates.
                    ApplyDeleteItemChange(ref items, change);

                    ApplyAddItemChange(ref items, change);

                    ApplyRenameItemChange(ref items, change);

                    foreach (TFSItem item in items)
                    {
                        if (item.LocalItem != null && item.LocalItem.IsPathEqual(change.LocalItem))
                        {
                            item.SetChange(change);
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Removes items equal to the deleted local path or lying under it according to
        /// IsPathBaseOf; an empty list, a non-delete change or a missing local item leaves the list
        /// unchanged.
        /// </summary>
        private static void ApplyDeleteItemChange(ref List<TFSItem> tfsItems, PendingChange change)
        {
            var numOfTfsItems = tfsItems.Count();

            if (numOfTfsItems == 0 || change == null || !change.IsDelete || change.LocalItem == null)
                return;

            tfsItems.RemoveAll((TFSItem item) => change.LocalItem.IsPathEqual(item.LocalItem) || change.LocalItem.IsPathBaseOf((item.LocalItem)));
        }

        /// <summary>
        /// Pending adds are not on the server yet, so they enter the list only through this step,
        /// even when the list is empty.
        /// </summary>
        private static void ApplyAddItemChange(ref List<TFSItem> tfsItems, PendingChange change)
        {
            if (change == null || !change.IsAdd || change.LocalItem == null)
                return;

            tfsItems.Add(new TFSItem(change.LocalItem, change));
        }

        /// <summary>
        /// Finds the local path that the rename's source server item maps to and moves matching
        /// items to the new path, attaching the rename. Example: the source maps to C:\p\old and
        /// the change's local item is C:\p\new, so C:\p\old becomes C:\p\new and C:\p\old\x.xaml
        /// becomes C:\p\new\x.xaml.
        /// </summary>
        private void ApplyRenameItemChange(ref List<TFSItem> tfsItems, PendingChange change)
        {
            var numOfTfsItems = tfsItems.Count();

            if (numOfTfsItems == 0 || change == null || !change.IsRename || change.SourceServerItem == null)
                return;

            var initialLocalItem = _workspace.TryGetLocalItemForServerItem(change.SourceServerItem);

            if (initialLocalItem == null)
                return;

            foreach (TFSItem item in tfsItems)
            {
                if (item.LocalItem != null)
                {
                    if (initialLocalItem.IsPathEqual(item.LocalItem))
                    {
                        item.LocalItem = change.LocalItem;
                        item.SetChange(change);
                    }
                    else if (initialLocalItem.IsPathBaseOf(item.LocalItem))
                    {
                        item.LocalItem = item.LocalItem.Replace(initialLocalItem, change.LocalItem);
                        item.SetChange(change);
                    }
                }
            }
        }

        /// <summary>
        /// A workaround for TFS's weird behaviour - pending changes throw exceptions
        /// when the workspace CheckIn()/Undo() methods are called
        /// </summary>
        private int TFSWorkspaceAction(Func<int> workspaceAction)
        {
            // Checks the connection, starts a fresh TFSOperation so that errors from earlier
            // actions are dropped, and then runs the action. If the NonFatalError handler recorded
            // anything, it throws a message with every exception and failure; otherwise it returns
            // the action's count.
            using (_pleaseWaitService.WaitingScope())
            {
                CheckConnection();

                _currentTFSOperation = new TFSOperation();
                int res = workspaceAction.Invoke();

                if (_currentTFSOperation.HasErrors)
                    throw new Exception(_currentTFSOperation.GetErrorMessage());

                return res;
            }
        }

        /// <summary>
        /// Subscribes four handlers; DeattachEvents removes the same set, so the two lists must
        /// change together.
        /// </summary>
        private void AttachEvents()
        {
            if (_versionControl == null)
                return;

            _versionControl.NonFatalError += VersionControl_NonFatalError;
            _versionControl.OperationStarting += VersionControl_OperationStarting;
            _versionControl.OperationFinished += VersionControl_OperationFinished;
            _versionControl.PendingChangesChanged += VersionControl_PendingChangesChanged;
        }

        private void DeattachEvents()
        {
            if (_versionControl == null)
                return;

            _versionControl.NonFatalError -= VersionControl_NonFatalError;
            _versionControl.OperationStarting -= VersionControl_OperationStarting;
            _versionControl.OperationFinished -= VersionControl_OperationFinished;
            _versionControl.PendingChangesChanged -= VersionControl_PendingChangesChanged;
        }

        /// <summary>
        /// Any pending change in the workspace makes the item cache stale, and WorkspaceItems
        /// rebuilds it on the next read.
        /// </summary>
        private void VersionControl_PendingChangesChanged(object sender, WorkspaceEventArgs e)
        {
            _items = null;
        }

        /// <summary>
        /// Only makes sure an operation object exists, so that a NonFatalError raised outside
        /// TFSWorkspaceAction still has somewhere to be recorded.
        /// </summary>
        private void VersionControl_OperationFinished(object sender, OperationEventArgs e)
        {
            if (_currentTFSOperation == null)
                _currentTFSOperation = new TFSOperation();
        }

        /// <summary>
        /// Same guard as OperationFinished, run at the start of each server operation.
        /// </summary>
        private void VersionControl_OperationStarting(object sender, OperationEventArgs e)
        {
            if (_currentTFSOperation == null)
                _currentTFSOperation = new TFSOperation();
        }

        /// <summary>
        /// Records the exception and the failure of a non-fatal error, each only when present, into
        /// the current operation for TFSWorkspaceAction to report.
        /// </summary>
        private void VersionControl_NonFatalError(object sender, ExceptionEventArgs e)
        {
            if (_currentTFSOperation == null)
                _currentTFSOperation = new TFSOperation();

            if (e.Exception != null)
                _currentTFSOperation.Exceptions.Add(e.Exception);

            if (e.Failure != null)
                _currentTFSOperation.Failures.Add(e.Failure);
        }

        /// <summary>
        /// Error collector for one workspace action; HasErrors is true as soon as either list holds
        /// an entry.
        /// </summary>
        private class TFSOperation
        {
            public bool HasErrors
            {
                get
                {
                    return Exceptions.Count() != 0 || Failures.Count() != 0;
                }
            }

            public TFSOperation()
            {
                Exceptions = new List<Exception>();
                Failures = new List<Failure>();
            }

            public List<Exception> Exceptions { get; private set; }

            public List<Failure> Failures { get; private set; }

            /// <summary>
            /// Concatenates type and message of each exception, then code and message of each
            /// failure, with no separator between entries; returns null when nothing was recorded.
            /// </summary>
            public string GetErrorMessage()
            {
                if (!HasErrors)
                    return null;

                var message = "";

                foreach (var exception in Exceptions)
                    message += exception.GetType() + " " + exception.Message;

                foreach (var failure in Failures)
                    message += failure.Code + " " + failure.GetFormattedMessage();

                return message;
            }
        }
    }
}
