/*
 * Base view model for a workspace panel backed by an IVersionControl. It registers the provider
 * with ProjectManager, turns the provider's Connected, Disconnected and ProjectUpdated events into
 * property-change notices and its own status and content events, and exposes check-in, check-out,
 * get-latest, undo and add-item commands. Each can-execute check asks the provider for its live
 * connection and tracking state. Each execute method catches its errors and shows them in a dialog
 * instead of throwing. Rename and Delete route tracked paths through the provider and leave other
 * paths to the file-system base class.
 */
using System;
using System.IO;
using System.Windows.Input;

using UiPath.Project;
using UiPath.Workflow.Properties;
using UiPath.Project.SourceControl;
using System.Linq;
using System.Diagnostics;
using System.Windows;

namespace UiPath.Workflow.TreePanels.Workspace
{
    public abstract class VersionControlViewModel: FileSystemViewModel
    {
        /// <summary>
        /// Display name of the provider; ConnectionDetails puts it at the start of its text.
        /// </summary>
        public string Name { get; private set; }
        internal IVersionControl VersionControl { get; private set; }

        /// <summary>
        /// Starts with an empty handler, so the event always has at least one subscriber.
        /// </summary>
        public event EventHandler ConnectionStatusChanged = delegate { };

        /// <summary>
        /// The provider is registered with ProjectManager before its events are hooked, and
        /// subclasses pass the concrete provider in.
        /// </summary>
        protected VersionControlViewModel(IVersionControl versionControl, string name)
        {
            Name = name;
            VersionControl = versionControl;
           
            ProjectManager.RegisterSourceControlProvider(VersionControl);
            VersionControl.Connected += VersionControl_Connected;
            VersionControl.Disconnected += VersionControl_Disconnected;
            VersionControl.ProjectUpdated += VersionControl_ProjectUpdated;
        }

        /// <summary>
        /// Queried from the provider on every read and never cached, which is why operations call
        /// NotifyOfPropertyChange afterwards.
        /// </summary>
        public bool IsSourceControlConnected
        {
            get { return VersionControl.IsConnected(); }
        }

        /// <summary>
        /// Example: with Name "SVN" and provider details "repo", the result is "Connected to SVN"
        /// followed by a newline and "repo"; null or empty details are returned unchanged.
        /// </summary>
        public virtual string ConnectionDetails
        {
            get
            {
                var details = VersionControl.GetConnectionDetails();
                if (!string.IsNullOrEmpty(details))
                {
                    details = $"Connected to {Name}{Environment.NewLine}{details}";
                }
                return details;
            }
        }

        #region Commands

        private ICommand _checkInCommand;

        /// <summary>
        /// Each command is created on first access and reused; parameters are cast with "as", so an
        /// argument of the wrong type arrives as null.
        /// </summary>
        public ICommand CheckInCommand
        {
            get { return _checkInCommand ?? (_checkInCommand = new RelayCommand(param => CheckIn_Execute(param as string), param => CheckIn_CanExecute())); }
        }

        private ICommand _checkOutCommand;

        public ICommand CheckOutCommand
        {
            get { return _checkOutCommand ?? (_checkOutCommand = new RelayCommand(param => CheckOut_Execute(param as FileViewModel), param => CheckOut_CanExecute(param as FileViewModel))); }
        }

        private ICommand _getLatestVersionCommand;

        public ICommand GetLatestVersionCommand
        {
            get { return _getLatestVersionCommand ?? (_getLatestVersionCommand = new RelayCommand(param => GetLatest_Execute(param as string), param => GetLatestVersion_CanExecute(param as string))); }
        }

        private ICommand _undoCommand;

        public ICommand UndoCommand
        {
            get { return _undoCommand ?? (_undoCommand = new RelayCommand(param => Undo_Execute(param as string), param => Undo_CanExecute())); }
        }

        private ICommand _addItemCommand;

        public ICommand AddItemCommand
        {
            get { return _addItemCommand ?? (_addItemCommand = new RelayCommand(param => AddItem_Execute(param as string), param => AddItemCommand_CanExecute(param as string))); }
        }
        #endregion

        /// <summary>
        /// Connects using the project file path. A failure is shown to the user, and the finally
        /// block still refreshes the binding and raises the status event.
        /// </summary>
        public virtual void Connect()
        {
            try
            {
                VersionControl.Connect(ProjectManager.CurrentProject.ProjectFilePath);
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error", false);
            }
            finally
            {
                NotifyOfPropertyChange(() => IsSourceControlConnected);
                RaiseConnectionStatusChangedEvent(this);
            }
        }

        /// <summary>
        /// Paths the provider tracks are moved through it, and its result is returned; untracked
        /// paths fall back to a plain file-system rename.
        /// </summary>
        public override bool Rename(string oldPath, string newPath)
        {
            if (VersionControl.ContainsItem(oldPath))
            {
                return VersionControl.MoveItem(oldPath, newPath);
            }

            return base.Rename(oldPath, newPath);
        }

        /// <summary>
        /// Same routing as Rename: tracked paths are deleted through the provider, others through
        /// the base class.
        /// </summary>
        public override bool Delete(string path)
        {
            if (VersionControl.ContainsItem(path))
            {
                return VersionControl.DeleteItem(path);
            }

            return base.Delete(path);
        }

        public Status GetItemStatus(string path)
        {
            // Answers Unknown without asking the provider while disconnected.
            if (!IsSourceControlConnected)
                return Status.Unknown;
            
            return VersionControl.GetItemStatus(path);
        }

        public void Refresh()
        {
            // The state is captured before the refresh so that the status event is raised only
            // when the refresh actually changes it.
            var oldStatus = IsSourceControlConnected;
            try
            {
                VersionControl.Refresh(); // this operation may throw an exception if something is broken on the versioNcontrol side
            }
            catch (Exception ex)
            {
                // Refresh errors are only traced, so a broken provider does not interrupt the
                // caller.
                Trace.TraceWarning(ex.ToString());
            }
            NotifyOfPropertyChange(() => IsSourceControlConnected);
            if (IsSourceControlConnected != oldStatus)
                RaiseConnectionStatusChangedEvent(this);
        }

        private void VersionControl_Connected(object sender, EventArgs e)
        {
            // Starts the source-control monitor and refreshes both bound properties before the
            // events, so listeners read the new state.
            ProjectManager.EnableSourceControlMonitor(VersionControl);
            NotifyOfPropertyChange(() => IsSourceControlConnected);
            NotifyOfPropertyChange(() => ConnectionDetails);
            
            RaiseContentUpdatedEvent(this, new ProjectOperationEventArgs(OperationType.Connect));
            
            // The provider's original event args are passed on, unlike Connect and Refresh, which
            // pass none.
            RaiseConnectionStatusChangedEvent(this, e);
        }

        private void VersionControl_Disconnected(object sender, EventArgs e)
        {
            // Mirrors the connected handler, but stops the monitor; the content event uses the
            // same Connect operation type.
            ProjectManager.DisableSourceControlMonitor(VersionControl);
            NotifyOfPropertyChange(() => IsSourceControlConnected);
            NotifyOfPropertyChange(() => ConnectionDetails);

            RaiseContentUpdatedEvent(this, new ProjectOperationEventArgs(OperationType.Connect));
            
            RaiseConnectionStatusChangedEvent(this, e);
        }

        /// <summary>
        /// Relays provider updates to this panel's content listeners unchanged.
        /// </summary>
        protected void VersionControl_ProjectUpdated(object sender, ProjectOperationEventArgs e)
        {
            RaiseContentUpdatedEvent(this, e);
        }

        protected void RaiseConnectionStatusChangedEvent(object sender, EventArgs e = null)
        {
            RaiseEvent(ConnectionStatusChanged, sender, e);
        }

        protected virtual bool AddItemCommand_CanExecute(string path)
        {
            try
            {
                // Disabled for a blank path, a project without a directory, a disconnected
                // provider, or the project folder itself, compared case-insensitively. Example:
                // path "C:\Proj" with project directory "c:\proj" gives false.
                if (string.IsNullOrWhiteSpace(path) || ProjectManager.CurrentProject.ProjectDirectory == null || !VersionControl.IsConnected() || path.ToLowerInvariant() == ProjectManager.CurrentProject.ProjectDirectory.ToLowerInvariant())
                {
                    return false;
                }

                // Folders are always allowed; files only if not yet tracked. A missing path makes
                // GetAttributes throw, and the catch turns that into false.
                return (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory || !VersionControl.ContainsItem(path);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.ToString());

                return false;
            }
        }

        protected virtual bool CheckIn_CanExecute()
        {
            return VersionControl.IsConnected();
        }

        protected virtual bool CheckOut_CanExecute(FileViewModel fileViewModel)
        {
            // A null parameter also covers a parameter that was not a FileViewModel, since the
            // command casts with "as".
            if (fileViewModel == null)
            {
                return false;
            }

            return VersionControl.IsConnected() && VersionControl.ContainsItem(fileViewModel.Path);
        }

        protected virtual bool GetLatestVersion_CanExecute(string path)
        {
            return VersionControl.IsConnected() && VersionControl.ContainsItem(path);
        }

        protected virtual bool Undo_CanExecute()
        {
            return VersionControl.IsConnected();
        }

        protected virtual void AddItem_Execute(string path)
        {
            if (path == null)
            {
                return;
            }

            try
            {
                // A false result is turned into an exception so that it reaches the same error
                // dialog as a thrown one.
                if (!VersionControl.AddItem(path))
                {
                    throw new Exception(string.Format(Resources.AddFailedMessage, path));
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex);
            }
        }

        protected virtual void GetLatest_Execute(string path)
        {
            if (path == null)
            {
                return;
            }

            try
            {
                VersionControl.GetLatest(path);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex);
            }
        }

        protected virtual void CheckIn_Execute(string path)
        {
            try
            {
                // When there are no changes, the user is told so and no dialog opens.
                var changes = VersionControl.GetChanges();
                if (changes == null || changes.Count() == 0)
                {
                    NativeMessageBox.ShowInfo(Resources.ProjectHasNoChanges);
                    return;
                }

                // All changes by default inside "path"
                var fromPath = changes.Where(change => change != null && (path.IsPathEqual(change.LocalItemPath) || path.IsPathBaseOf(change.LocalItemPath)));
                // The changes at or under the given path are passed as the preselected subset; the
                // user may change the selection in the window.
                var changesWindow = new ChangesWindow(changes, fromPath);
                changesWindow.Owner = Application.Current.MainWindow;
                if (changesWindow.ShowDialog() != true)
                {
                    return;
                }

                // The success message appears only when the provider reports more than zero items
                // checked in.
                if (VersionControl.CheckIn(changesWindow.GetSelectedChanges(), changesWindow.CommitMessage) > 0)
                {
                    NativeMessageBox.ShowInfo(Resources.CheckInSuccessMessage);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex);
            }
        }

        protected virtual void Undo_Execute(string path)
        {
            try
            {
                var changes = VersionControl.GetChanges();
                if (changes == null || changes.Count() == 0)
                {
                    NativeMessageBox.ShowInfo(Resources.ProjectHasNoChanges);
                    return;
                }
                // All changes by default inside "path"
                var fromPath = changes.Where(change => change != null && (path.IsPathEqual(change.LocalItemPath) || path.IsPathBaseOf(change.LocalItemPath)));
                var changesWindow = new ChangesWindow(changes, fromPath, false);
                changesWindow.Owner = Application.Current.MainWindow;
                if (changesWindow.ShowDialog() != true)
                {
                    return;
                }

                // The user's selection replaces the preselected subset; an empty selection throws
                // so the catch shows the NoChangesSelected text.
                fromPath = changesWindow.GetSelectedChanges();
                if (fromPath == null || fromPath.Count() == 0)
                {
                    throw new Exception(Resources.NoChangesSelected);
                }

                if (VersionControl.UndoChanges(fromPath))
                {
                    NativeMessageBox.ShowInfo(Resources.UndoSuccessMessage);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex);
            }
        }

        protected virtual void CheckOut_Execute(FileViewModel fileViewModel)
        {
            try
            {
                if (fileViewModel == null)
                {
                    return;
                }

                // A false result from EditItem becomes an error; on success the file is opened
                // through the parent explorer, which must be a WorkspaceExplorerViewModel.
                if (!VersionControl.EditItem(fileViewModel.Path))
                {
                    throw new Exception(string.Format(Resources.CheckOutFailedMessage, fileViewModel.Path));
                }

                ((WorkspaceExplorerViewModel)Parent).OpenWorkflowCommand.Execute(fileViewModel);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex);
            }
        }
    }
}
