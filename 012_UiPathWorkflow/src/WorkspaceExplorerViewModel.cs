/*
 * Backs the project tree panel. It keeps one root FolderViewModel for the open project's directory
 * in ProjectDirectories, rebuilds it whenever WorkspacePath or ShowAllFiles changes, and keeps
 * source-control overlay icons on its nodes current. ProjectManager's open and close events set or
 * clear WorkspacePath, and that drives RefreshTree. One of two source-control view models is
 * chosen as CurrentSourceControlModel, and its ContentUpdated event goes to
 * SourceControl_ContentUpdated, which picks the narrowest refresh for each operation type. Node
 * lookups by path, drag-and-drop moves, workflow opening, imports and search all work on that same
 * node tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Docking;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using UiPath.Project;
using UiPath.Project.SourceControl;
using UiPath.Workflow.Properties;
using UiPath.Workflow.Search;
using UiPath.Workflow.TreePanels.Workspace;
using UiPath.Workflow.Utilities;
using UiPath.Workflow.ViewModels;

namespace UiPath.Workflow
{
    public class WorkspaceExplorerViewModel : Screen, ISearchLocation
    {
        /// <summary>
        /// Backing field for ShowAllFiles. When true, the tree lists every file; when false, it
        /// lists only workflows and subfolders.
        /// </summary>
        private bool _showAllFiles;
        private string _workspacePath;
        private ICommand _openWorkflowCommand;
        private ICommand _importWorkflowsCommand;

        /// <summary>
        /// Re-entrancy guard for RemoveUnusedScreenshots, so a second invocation returns at once
        /// while a removal is still running.
        /// </summary>
        private bool _executingRemoveUnusedScreenshots;

        /// <summary>
        /// Roots bound to the project tree. RefreshTree clears this and adds at most one folder,
        /// the workspace directory; it is empty while no project is open.
        /// </summary>
        public BindableCollection<FolderViewModel> ProjectDirectories { get; private set; }

        /// <summary>
        /// Changing this rebuilds the whole tree with the other view type. Setting the same value
        /// again does nothing.
        /// </summary>
        public bool ShowAllFiles
        {
            get => _showAllFiles;
            set
            {
                // The equality check skips a costly RefreshTree when the value has not changed.
                // RefreshTree runs before the change notification, so bindings see the rebuilt
                // tree.
                if (_showAllFiles != value)
                {
                    _showAllFiles = value;
                    RefreshTree();
                    this.NotifyOfPropertyChange(() => ShowAllFiles);
                }
            }
        }

        public string WorkspacePath
        {
            get => _workspacePath;
            // Unlike ShowAllFiles, there is no equality check here, so every assignment rebuilds
            // the tree. Assigning null or whitespace empties ProjectDirectories through
            // RefreshTree's early return.
            private set
            {
                _workspacePath = value;
                RefreshTree();
                this.NotifyOfPropertyChange(() => WorkspacePath);
            }
        }

        public TFSViewModel TFSViewModel { get; private set; }

        public SVNViewModel SVNViewModel { get; private set; }

        /// <summary>
        /// Always one of TFSViewModel or SVNViewModel after construction. SetCurrentSourceControl
        /// reassigns it and moves the ContentUpdated subscription along with it.
        /// </summary>
        public VersionControlViewModel CurrentSourceControlModel { get; private set; }

        /// <summary>
        ///     Gets the command which invokes the OpenWorkflow method.
        /// </summary>
        public ICommand OpenWorkflowCommand =>
            _openWorkflowCommand ?? (_openWorkflowCommand = new RelayCommand(param => OpenWorkflow(param as FileViewModel), param => param is FileViewModel && ((FileViewModel) param).IsWorkflow));

        /// <summary>
        ///     Gets the command which invokes the ImportWorkflows method.
        /// </summary>
        public ICommand ImportWorkflowsCommand =>
            _importWorkflowsCommand ?? (_importWorkflowsCommand = new RelayCommand(async param => await ImportWorkflows(param as FolderViewModel), ImportWorkflows_CanExecute));


        /// <summary>
        /// Drag-and-drop handlers exposed for binding. Only the drop handler's DropCompleted event
        /// is handled in this class, by DropHandler_DropCompleted.
        /// </summary>
        public WorkspaceDropHandler DropHandler { get; private set; }
        public WorkspaceDragHandler DragHandler { get; private set; }

        public string Name { get; } = "Project";

        #region Constructor

        /// <summary>
        /// The source-control models are created before SetCurrentSourceControl runs, because that
        /// method compares their VersionControl values and subscribes to one of them.
        /// ProjectManager's events are static, so this instance stays subscribed for as long as
        /// ProjectManager holds the handlers.
        /// </summary>
        public WorkspaceExplorerViewModel()
        {
            ProjectDirectories = new BindableCollection<FolderViewModel>();

            DropHandler = new WorkspaceDropHandler();
            DropHandler.DropCompleted += DropHandler_DropCompleted;

            DragHandler = new WorkspaceDragHandler();

            ProjectManager.ProjectOpened += Project_ProjectOpened;
            ProjectManager.ProjectClosed += Project_ProjectClosed;

            TFSViewModel = new TFSViewModel { Parent = this };
            SVNViewModel = new SVNViewModel { Parent = this };

            // Runs once now to pick the initial model. After that it runs again each time
            // ProjectManager reports a change of version control.
            SetCurrentSourceControl();
            ProjectManager.CurrentVersionControlChanged += ProjectManager_CurrentVersionControlChanged;

            TFSViewModel.ConnectionStatusChanged += SourceControl_ConnectionStatusChanged;
            SVNViewModel.ConnectionStatusChanged += SourceControl_ConnectionStatusChanged;
        }

        #endregion

        #region Event Handlers


        private void ProjectManager_CurrentVersionControlChanged(object sender, CurrentVersionControlChangedEventArgs e)
        {
            SetCurrentSourceControl();
        }

        /// <summary>
        /// Selects the tree item under a right-click so that context-menu commands act on it. Any
        /// other argument type is ignored.
        /// </summary>
        public static void MouseRightButtonDown(object item)
        {
            if (item is WorkspaceTreeItem treeItem)
            {
                treeItem.IsSelected = true;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Detaching from the previous model first keeps ContentUpdated from being handled twice
        /// after repeated switches. If ProjectManager's current version control matches neither
        /// model, TFSViewModel is used as the fallback.
        /// </summary>
        public void SetCurrentSourceControl()
        {
            if (CurrentSourceControlModel != null)
                CurrentSourceControlModel.ContentUpdated -= SourceControl_ContentUpdated;

            if (ProjectManager.CurrentVersionControl == SVNViewModel.VersionControl)
            {
                CurrentSourceControlModel = SVNViewModel;
            }
            else if (ProjectManager.CurrentVersionControl == TFSViewModel.VersionControl)
            {
                CurrentSourceControlModel = TFSViewModel;
            }
            else
            {
                CurrentSourceControlModel = TFSViewModel;
            }

            CurrentSourceControlModel.ContentUpdated += SourceControl_ContentUpdated;
            NotifyOfPropertyChange(() => CurrentSourceControlModel);

            // A connected source control forces ShowAllFiles on, which rebuilds the tree when it
            // was off. Overlays are then refreshed either way, since the new model may report
            // different statuses.
            if (CurrentSourceControlModel.IsSourceControlConnected)
            {
                ShowAllFiles = true;
            }

            UpdateTreeStatusAndOverlay();
        }

        /// <summary>
        /// Refreshes the source-control model's state first, so that the overlays computed during
        /// RefreshTree use the updated statuses.
        /// </summary>
        public void RefreshProject()
        {
            CurrentSourceControlModel.Refresh();

            RefreshTree();
        }

        /// <summary>
        ///     Refreshes all the project nodes in the tree.
        /// </summary>
        private void RefreshTree()
        {
            // No open project means no tree. This branch is also what empties the tree when
            // ProjectClosed sets WorkspacePath to null.
            if (string.IsNullOrWhiteSpace(WorkspacePath))
            {
                ProjectDirectories.Clear();
                return;
            }

            try
            {
                // The wait cursor is reset in finally, so a failure while building the folder
                // model does not leave it stuck.
                Mouse.OverrideCursor = Cursors.Wait;

                ProjectDirectories.Clear();

                var viewType = ShowAllFiles ? ExplorerViewType.ShowAllFilesAndSubfolders : ExplorerViewType.ShowOnlyWorkflowsAndSubfolders;
                // The root is created expanded, so the first level of the project is visible right
                // after opening.
                var projectDir = new FolderViewModel(_workspacePath, new ExplorerViewOptions(viewType, null), null)
                {
                    IsExpanded = true
                };

                ProjectDirectories.Add(projectDir);

                // update status icons, overlays, etc..
                UpdateTreeStatusAndOverlay();
            }
            catch (Exception exception)
            {
                ExceptionHelper.ShowError(exception, "UiPath Studio Error", false);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        ///     Collapses all folders in the project tree.
        /// </summary>
        public void CollapseAll()
        {
            // Both of these walk only the roots; each root's CollapseAll or ExpandAll handles its
            // own descendants.
            if (ProjectDirectories == null || ProjectDirectories.Count == 0)
                return;

            foreach (var projectDir in ProjectDirectories)
                projectDir.CollapseAll();
        }

        /// <summary>
        ///     Expands all folders in the project tree.
        /// </summary>
        public void ExpandAll()
        {
            if (ProjectDirectories == null || ProjectDirectories.Count == 0)
                return;

            foreach (var projectDir in ProjectDirectories)
                projectDir.ExpandAll();
        }

        public void FileClicked(FileViewModel fileModel, MouseButtonEventArgs e)
        {
            try
            {
                // Only a double click, or a faster multi-click, opens the file. OpenWorkflow
                // itself ignores non-workflow files.
                if (e.ClickCount >= 2)
                {
                    OpenWorkflow(fileModel);
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.ShowError(exception, "UiPath Studio Error", false);
            }
        }

        public void OpenWorkspaceFolder()
        {
            // Starts explorer.exe from the Windows folder with the workspace path in quotes, so a
            // path that contains spaces is passed as a single argument.
            Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), string.Format("\"{0}\"", WorkspacePath));
        }

        /// <summary>
        ///     Remove screenshots that are not used by Workflows.
        /// </summary>
        public async Task RemoveUnusedScreenshots()
        {
            // The flag is cleared on both the success and the caught-error paths, because every
            // exception is handled inside the try.
            if (_executingRemoveUnusedScreenshots)
                return;

            _executingRemoveUnusedScreenshots = true;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                ((MainViewModel)Parent).SaveProject();

                await Task.Run(() => ScreenshotsHelper.RemoveUnusedScreenshots());

                Mouse.OverrideCursor = null;

                NativeMessageBox.ShowInfo(Resources.ScreenshotsRemovedMessage, "Info");
            }
            catch (Exception exception)
            {
                Mouse.OverrideCursor = null;
                NativeMessageBox.ShowError(exception.Message, "Error");
            }

            _executingRemoveUnusedScreenshots = false;
        }

        /// <summary>
        /// Opens the button's own context menu below the button, as for a drop-down button. A null
        /// button or a button without a menu is ignored.
        /// </summary>
        public static void ShowContextMenu(Button source)
        {
            if (source == null || source.ContextMenu == null)
            {
                return;
            }

            source.ContextMenu.PlacementTarget = source;
            source.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            source.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Gathers matches from each root folder into one list and skips roots that return null.
        /// With no project open, the result is an empty list, not null.
        /// </summary>
        public IEnumerable<ISearchResult> GetSearchResults(string text, SearchOptions option)
        {
            var result = new List<ISearchResult>();
            foreach (var folder in ProjectDirectories)
            {
                var subResult = folder.GetSearchResults(text, option);
                if (subResult != null)
                    result.AddRange(subResult);
            }

            return result;
        }

        /// <summary>
        /// When the view is hidden, this walks from the view's parent ContentControl up to its
        /// ToolWindow, docks the window's container and activates it. Any failure along that chain,
        /// such as an unexpected parent type, is swallowed and the focus attempt is skipped.
        /// </summary>
        public void Focus()
        {
            try
            {
                var view = GetView() as WorkspaceExplorerView;

                if (view != null && !view.IsVisible)
                {
                    // Navigate upwards through the tree to find the parent Toolwindow (projecttoolwindow) and the container it's in
                    var dockingWindow = (view.Parent as ContentControl).Parent as ToolWindow;
                    (dockingWindow.ParentContainer as ToolWindowContainer).Dock();
                    dockingWindow.Activate(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collapses everything, then re-expands each root, so the tree falls back to showing only
        /// the project's first level after a search highlight is removed.
        /// </summary>
        public void RemoveFocus()
        {
            CollapseAll();

            foreach (var folderViewModel in ProjectDirectories)
            {
                folderViewModel.IsExpanded = true;
            }
        }

        /// <summary>
        /// The direct cast means only TreeItemSearchResult&lt;WorkspaceTreeItem&gt; results are
        /// accepted; any other type throws InvalidCastException. The panel is shown first so the
        /// focused item can be seen.
        /// </summary>
        public void FocusResult(ISearchResult result)
        {
            var treeResult = (TreeItemSearchResult<WorkspaceTreeItem>)result;
            Focus();
            treeResult.Focus();
        }

        /// <summary>
        /// This runs in the reverse order of FocusResult: the item's highlight is cleared first,
        /// then the tree collapses back to its roots.
        /// </summary>
        public void RemoveFocusResult(ISearchResult result)
        {
            ((TreeItemSearchResult<WorkspaceTreeItem>)result).RemoveFocus();
            RemoveFocus();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The handler is attached to the tree itself, so Expanded events from any nested
        /// TreeViewItem reach TreeViewItemExpanded. A missing or differently typed view is only
        /// traced, not shown to the user.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);

            try
            {
                (GetView() as WorkspaceExplorerView).WorkspaceTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(TreeViewItemExpanded));
            }
            catch (Exception exception)
            {
                Trace.TraceError(exception.ToString());
            }
        }

        /// <summary>
        /// The import runs off the UI thread. After the await, only the target folder node is
        /// refreshed, not the whole tree. A null folder does nothing.
        /// </summary>
        private async Task ImportWorkflows(FolderViewModel treeItem)
        {
            if (treeItem == null)
                return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                await Task.Run(() => MainViewModel.ImportWorkflows(treeItem.Path));

                RefreshFolderNode(treeItem);
                Mouse.OverrideCursor = null;
            }
            catch (Exception exception)
            {
                Mouse.OverrideCursor = null;
                NativeMessageBox.ShowError(exception.Message, "Error");
            }
        }

        /// <summary>
        ///     Gets a value indicating whether the ImportWorkflows command can execute for the provided FolderViewModel object.
        /// </summary>
        /// <param name="param">The FolderViewModel associated with the command.</param>
        /// <returns>True if the command can execute; False otherwise.</returns>
        private bool ImportWorkflows_CanExecute(object param)
        {
            var folderViewModel = param as FolderViewModel;
            // Disabled for anything that is not a folder, and for the project's screenshots
            // folder.
            return folderViewModel != null && folderViewModel.Path != ProjectManager.CurrentProject.ScreenshotsFolder;
        }

        /// <summary>
        ///     Opens the selected workflow from the treeview.
        /// </summary>
        /// <param name="treeItem">The FileViewModel associated with the selected workflow.</param>
        private void OpenWorkflow(FileViewModel treeItem)
        {
            // Guards direct calls, such as from FileClicked, that skip the command's can-execute
            // check. Opening is delegated to the MainViewModel parent.
            if (treeItem == null || !treeItem.IsWorkflow)
                return;

            try
            {
                ((MainViewModel)Parent).OpenWorkflow(treeItem.Path, false);

            }
            catch (Exception exception)
            {
                ExceptionHelper.ShowError(exception, "UiPath Studio Error", false);
            }
        }

        /// <summary>
        /// Recomputes overlays for the expanded folder and everything beneath it. Events whose
        /// source is not a TreeViewItem, or whose data is not a FolderViewModel, are ignored, and
        /// any error is swallowed.
        /// </summary>
        private void TreeViewItemExpanded(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((e.OriginalSource as TreeViewItem).DataContext is FolderViewModel node)
                    UpdateItemStatusAndOverlay(node);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles refresh of the nodes in project tree after source control operations
        /// </summary>
        private void SourceControl_ContentUpdated(object sender, EventArgs e)
        {
            // Events without operation details fall back to a full rebuild.
            ProjectOperationEventArgs operationArgs = e as ProjectOperationEventArgs;
            if (operationArgs == null)
            {
                RefreshTree();
                return;
            }

            ProjectItemsEventArgs itemArgs = operationArgs as ProjectItemsEventArgs;
            // Every case except AfterMove needs a non-empty AffectedItems list; without one the
            // tree is rebuilt. This check also guarantees that itemArgs is non-null in the cases
            // below that read it.
            if (operationArgs.OperationType != OperationType.AfterMove && (itemArgs == null || itemArgs.AffectedItems == null || itemArgs.AffectedItems.Count() == 0))
            {
                RefreshTree();
                return;
            }

            switch (operationArgs.OperationType)
            {
                case OperationType.AfterUpdate:
                    {
                        // if operation is related to the current sourcecontrol,
                        // just update the status/overlay of the nodes
                        if (sender == CurrentSourceControlModel)
                        {
                            foreach (var item in itemArgs.AffectedItems)
                            {
                                RefreshNodeStatus(item);
                            }
                        }
                        else
                        {
                            // if operation is made through non-current sourcecontrol (offline operation),
                            // refresh the content of the folder
                            var parentPath = GetParentDirectory(itemArgs.AffectedItems);
                            RefreshFolderContent(parentPath);
                        }
                        break;
                    }
                // Resolve operations re-evaluate overlays across the whole tree rather than only
                // for the affected items.
                case OperationType.AfterResolve:
                    {
                        UpdateTreeStatusAndOverlay();
                        break;
                    }
                case OperationType.AfterCheckin:
                    {
                        // update statuses of the nodes
                        foreach (var item in itemArgs.AffectedItems)
                        {
                            RefreshNodeStatus(item);
                        }
                        break;
                    }
                // Checkout and add can change which items exist in a folder, so the common
                // parent's children are reloaded rather than just the overlays.
                case OperationType.AfterCheckout:
                case OperationType.AfterAdd:
                    {
                        // refresh the content of the parent folder
                        var parentPath = GetParentDirectory(itemArgs.AffectedItems);
                        RefreshFolderContent(parentPath);
                        break;
                    }
                // A move affects two folders. If one folder contains the other, only the outer one
                // is reloaded. For example, moving C:\P\a\x.xaml to C:\P\a\sub\x.xaml reloads only
                // C:\P\a, because that folder contains the new path.
                case OperationType.AfterMove:
                    {
                        var itemMovedArgs = operationArgs as ProjectItemMovedEventArgs;
                        if (itemMovedArgs != null)
                        {
                            var oldDirectory = Path.GetDirectoryName(itemMovedArgs.OldItem);
                            var newDirectory = Path.GetDirectoryName(itemMovedArgs.NewItem);

                            // if both the oldDir and newDir are parent/subfolder of each other
                            // refresh content of the more general folder
                            if (oldDirectory.IsPathBaseOf(itemMovedArgs.NewItem))
                                RefreshFolderContent(oldDirectory);
                            else if (newDirectory.IsPathBaseOf(itemMovedArgs.OldItem))
                                RefreshFolderContent(newDirectory);
                            else
                            {
                                RefreshFolderContent(oldDirectory);
                                RefreshFolderContent(newDirectory);
                            }
                        }
                        else
                        {
                            // A move event without old and new paths cannot be narrowed, so the
                            // whole tree is rebuilt.
                            RefreshTree();
                        }
                        break;
                    }
                // Deletes refresh the content of the parent folder so removed items disappear.
                case OperationType.AfterDelete:
                    {
                        var parentPath = GetParentDirectory(itemArgs.AffectedItems);
                        RefreshFolderContent(parentPath);
                        break;
                    }
                // Undo, remove and any unlisted operation rebuild the whole tree.
                case OperationType.AfterUndoChanges:
                case OperationType.AfterRemove:
                default:
                    // refresh whole tree - not precise, but failsafe for error operations
                    RefreshTree();
                    break;
            }
        }

        /// <summary>
        /// Handles updating the project tree when current (offline or not connected) source control is changed
        /// </summary>
        private void SourceControl_ConnectionStatusChanged(object sender, EventArgs e)
        {
            // Fires for either model, but only the current model's connection state is checked.
            if (CurrentSourceControlModel != null && CurrentSourceControlModel.IsSourceControlConnected)
            {
                ShowAllFiles = true;
            }
        }

        /// <summary>
        ///     Executes when Automation Project is closed.
        /// </summary>
        private void Project_ProjectClosed(object sender, ProjectEventArgs e)
        {
            // Setting the path to null already clears the tree through RefreshTree, so the Clear
            // below has no further effect on an empty collection.
            WorkspacePath = null;

            ProjectDirectories.Clear();
        }

        /// <summary>
        ///     Executes when Automation Project is opened.
        /// </summary>
        private void Project_ProjectOpened(object sender, ProjectEventArgs e)
        {
            // Assigning the path rebuilds the tree for the newly opened project.
            WorkspacePath = ProjectManager.CurrentProject.ProjectDirectory;
        }

        /// <summary>
        ///     Handles the DropCompleted event of WorkspaceDropHandler.
        /// </summary>
        private void DropHandler_DropCompleted(IDropInfo dropInfo)
        {
            // The drop is ignored when either end is not a tree node, or when the source path may
            // not be modified.
            var source = WorkspaceDropHandler.GetDraggedElem(dropInfo);
            var target = dropInfo.TargetItem as FolderViewModel;

            if (source == null || target == null || !FileSystemViewModel.CanModifyItem(source.Path))
                return;

            string newPath = Path.Combine(target.Path, Path.GetFileName(source.Path));

            try
            {
                // The rename always goes through TFSViewModel, whichever source control is
                // current. If it throws, the tree is left untouched and the error is shown.
                TFSViewModel.Rename(source.Path, newPath);

                source.Parent.Children.Remove(source);

                // A new node is added only when the target's children contain no dummy node and no
                // child already has the new path. While a dummy node is still present, no node is
                // added here.
                if (target.Children.FirstOrDefault(node => node.IsDummyNode()) == null)
                {
                    bool containsDuplicate = target.Children.FirstOrDefault(child => child.Path.IsPathEqual(newPath)) != null;

                    if (!containsDuplicate)
                    {
                        if (source is FileViewModel)
                        {
                            target.Children.Add(new FileViewModel(newPath, target));
                        }
                        else if (source is FolderViewModel)
                        {
                            // A moved folder gets a new FolderViewModel with the current view
                            // type, so its contents follow the ShowAllFiles setting.
                            var expViewType = ShowAllFiles == true ? ExplorerViewType.ShowAllFilesAndSubfolders : ExplorerViewType.ShowOnlyWorkflowsAndSubfolders;
                            target.Children.Add(new FolderViewModel(newPath, new ExplorerViewOptions(expViewType, null), target));
                        }
                    }
                }

                target.IsExpanded = true;
                // Re-parenting the source after adding the new node keeps source.Parent pointing
                // at the folder it now belongs to.
                source.Parent = target;
            }
            catch (Exception exception)
            {
                ExceptionHelper.ShowError(exception, "UiPath Studio Error", false);
            }
        }

        /// <summary>
        /// Updates status/overlay of a node and its children (if it's a folder)
        /// </summary>
        private void UpdateItemStatusAndOverlay(WorkspaceTreeItem node)
        {
            // Dummy nodes have no real path, so they receive no status lookup.
            if (node == null || node.IsDummyNode())
                return;

            // update status icon
            Status status = CurrentSourceControlModel.GetItemStatus(node.Path);
            // The status comes from the current model, so switching models through
            // SetCurrentSourceControl changes every overlay on the next update.
            node.OverlayIcon = WorkspaceIconManager.GetOverlayIcon(status);

            // recursively check child nodes, if exists
            foreach (var child in node.Children)
                UpdateItemStatusAndOverlay(child);
        }

        /// <summary>
        /// Updates status/overlay of each node in the tree
        /// </summary>
        private void UpdateTreeStatusAndOverlay()
        {
            // Walks every root recursively. The cost grows with the number of nodes already loaded
            // in the tree.
            foreach (var root in ProjectDirectories)
                UpdateItemStatusAndOverlay(root);
        }

        /// <summary>
        /// Updates status and overlay of a node in project tree
        /// </summary>
        /// <param name="path">Path of the node in project tree</param>
        private void RefreshNodeStatus(string path)
        {
            // A path that matches no loaded node is skipped silently.
            if (path == null)
                return;

            var node = GetNodeByPath(path);
            if (node != null)
                UpdateItemStatusAndOverlay(node);
        }

        /// <summary>
        /// Refreshes content of a folder in project tree
        /// </summary>
        /// <param name="path">Path of the node in project tree</param>
        private void RefreshFolderContent(string path)
        {
            if (path == null)
                return;

            // Paths of files, or of folders not yet loaded, resolve to null through the cast and
            // are ignored by RefreshFolderNode.
            RefreshFolderNode((GetNodeByPath(path) as FolderViewModel));
        }

        /// <summary>
        /// Refreshes content of a folder in project tree
        /// </summary>
        /// <param name="node">Folder node in project tree</param>
        private void RefreshFolderNode(FolderViewModel node)
        {
            if (node == null)
                return;

            // The folder is expanded before its children are reloaded, then overlays are
            // recomputed for the fresh child nodes.
            node.IsExpanded = true;
            node.RefreshChildren();
            UpdateItemStatusAndOverlay(node);
        }

        /// <summary>
        /// Searches for node with specified path in project tree
        /// </summary>
        private WorkspaceTreeItem GetNodeByPath(string path)
        {
            // Each root is checked by exact path first, then searched through the recursive
            // overload. The first match found wins.
            foreach (var root in ProjectDirectories)
            {
                // compare root path by fullpath
                if (root.Path.IsPathEqual(path))
                    return root;

                // return nested node, if exists, otherwise null
                WorkspaceTreeItem itemNode = GetNodeByPath(root, path);
                if (itemNode != null)
                    return itemNode;
            }

            // no node matching the path has been found
            return null;
        }

        /// <summary>
        /// Searches for node with specified path in project tree
        /// </summary>
        /// <param name="node">Folder node on which search is performed</param>
        private WorkspaceTreeItem GetNodeByPath(WorkspaceTreeItem node, string path)
        {
            // compare node path by fullpath
            if (node.Path.IsPathEqual(path))
                return node;

            // Stays null when no match is found; returning it tells the caller to try the next
            // sibling.
            WorkspaceTreeItem itemNode = null;

            // recursive search for each child node which might be an ancestor of the path
            if (!node.IsDummyNode() && node.Path.IsPathBaseOf(path))
            {
                foreach (var child in node.Children)
                {
                    itemNode = GetNodeByPath(child, path);
                    if (itemNode != null)
                        break;
                }
            }
            return itemNode;
        }

        /// <summary>
        /// Folds all paths into their deepest common ancestor. For example, C:\P\a\x.xaml and
        /// C:\P\b\y.xaml give C:\P. For a single folder path such as C:\P\a, the common path equals
        /// that folder, so its parent C:\P is returned instead.
        /// </summary>
        private string GetParentDirectory(IEnumerable<string> paths)
        {
            if (paths == null || paths.Count() == 0)
                return null;

            string parentDir = paths.First();
            foreach (var path in paths)
            {
                parentDir = GetCommonPath(parentDir, path);
            }
            // in case of folder operations, the common path might be the folder one
            // get upper directory, as it also meets the requirement of returning a directory path
            if (paths.FirstOrDefault(path => path.IsPathEqual(parentDir)) != null)
                parentDir = Path.GetDirectoryName(parentDir);

            return parentDir;
        }

        /// <summary>
        /// Walks the first path upward one directory at a time until it equals or contains the
        /// second path. For example, C:\P\a\x.xaml against C:\P\b\y.xaml steps through C:\P\a and
        /// stops at C:\P.
        /// </summary>
        private string GetCommonPath(string firstPath, string secondPath)
        {
            if (firstPath.IsPathEqual(secondPath) || firstPath.IsPathBaseOf(secondPath))
                return firstPath;
            else
                return GetCommonPath(Path.GetDirectoryName(firstPath), secondPath);
        }
        #endregion
    }
}
