/*
 * Backs the workspace tree in plain file-system mode. Delete and rename go through lazily built
 * commands, which are enabled only for paths that CanModifyItem accepts. The work is delegated to
 * the ProjectFileSystem provider registered with ProjectManager. The provider's ProjectUpdated
 * event is forwarded to listeners as ContentUpdated. Failures while executing a command are shown
 * in an error dialog rather than thrown.
 */
using System;
using System.IO;
using System.Windows.Input;
using Caliburn.Micro;
using UiPath.Project;
using UiPath.Project.SourceControl;
using UiPath.Workflow.Properties;
using UiPath.Workflow.Views;

namespace UiPath.Workflow.TreePanels.Workspace
{
    public class FileSystemViewModel : Screen
    {
        /// <summary>
        /// Starts with an empty handler, so RaiseEvent can invoke it without a null check even when
        /// nobody has subscribed.
        /// </summary>
        public event EventHandler ContentUpdated = (d, e) => { };
        private ICommand _deleteCommand;

        public ICommand DeleteCommand
        {
            get
            {
                // Built on first access and then reused. The parameter is the item path; any
                // non-string parameter becomes null, which CanModifyItem rejects.
                return _deleteCommand ?? (_deleteCommand = new RelayCommand(
                    param => this.Delete_Execute(param as string),
                    param => CanModifyItem(param as string)));
            }
        }

        private ICommand _renameCommand;
        public ICommand RenameCommand
        {
            get
            {
                return _renameCommand ?? (_renameCommand = new RelayCommand(
                    param => this.Rename_Execute(param as string),
                    param => CanModifyItem(param as string)));
            }
        }

        /// <summary>
        /// Fetched during field initialisation, so it exists before the constructor subscribes to
        /// its ProjectUpdated event.
        /// </summary>
        private readonly ProjectFileSystem _fileSystemControl = ProjectManager.GetRegisteredSourceControlProvider<ProjectFileSystem>();

        public FileSystemViewModel()
        {
            _fileSystemControl.ProjectUpdated += ProjectUpdated;
        }

        private void ProjectUpdated(object sender, ProjectOperationEventArgs e)
        {
            RaiseContentUpdatedEvent(sender, e);
        }

        public virtual bool Rename(string oldPath, string newPath)
        {
            return _fileSystemControl.MoveItem(oldPath, newPath);
        }

        public virtual bool Delete(string path)
        {
            return _fileSystemControl.DeleteItem(path);
        }

        /// <summary>
        /// Rejects null and the project folder, screenshots folder and project file, compared as
        /// exact strings. It needs a current project whenever the path is not null.
        /// </summary>
        public static bool CanModifyItem(string path)
        {
            return path != null
                   && path != ProjectManager.CurrentProject.ProjectDirectory
                   && path != ProjectManager.CurrentProject.ScreenshotsFolder
                   && path != ProjectManager.CurrentProject.ProjectFilePath;
        }

        protected static void RaiseEvent(EventHandler handler, object sender, EventArgs e = null)
        {
            if (e == null)
            {
                // Handlers always receive a non-null EventArgs; a null argument is replaced by a
                // new empty instance.
                e = new EventArgs();
            }

            handler.Invoke(sender, e);
        }

        protected void RaiseContentUpdatedEvent(object sender, EventArgs e = null)
        {
            RaiseEvent(ContentUpdated, sender, e);
        }

        protected virtual void Delete_Execute(string path)
        {
            if (path == null)
            {
                return;
            }

            try
            {
                // The prompt shows the full path; declining leaves the item untouched.
                if (NativeMessageBox.ShowQuestion(string.Format(Resources.ConfirmDeleteMessage, path), "Question"))
                {
                    Delete(path);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex, "UiPath Studio Error");
            }
        }

        protected virtual void Rename_Execute(string path)
        {
            if (path == null)
            {
                return;
            }

            try
            {
                var d = new SetWorkspaceItemNameDialog(path, true);
                if (!d.ShowOkCancel())
                {
                    return;
                }

                // Only the entered name is checked. Throwing sends the rejection through the same
                // error dialog as any other failure.
                if (d.ItemName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new ArgumentException("Invalid name.");
                }

                // The item stays in its folder. For example, if ItemName is Flow and ItemExtension
                // is .xaml, C:\p\a\Main.xaml becomes C:\p\a\Flow.xaml.
                var destPath = Path.Combine(Path.GetDirectoryName(path), d.ItemName + d.ItemExtension);
                Rename(path, destPath);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex, "UiPath Studio Error");
            }
        }
    }
}
