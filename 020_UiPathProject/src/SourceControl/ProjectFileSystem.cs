using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.IO;

namespace UiPath.Project.SourceControl
{
    /// <summary>
    /// This class is used to manage a project's content if there's no source control option.
    /// </summary>
    public class ProjectFileSystem : ISourceControl
    {
        /// <summary>
        /// The directory containing the project.
        /// </summary>
        private string _projectPath;

        /// <summary>
        /// Zero is the highest priority in ISourceControl.
        /// </summary>
        public int Priority { get; private set; }

        /// <summary>
        /// Empty default handlers let the events be raised without a null check.
        /// </summary>
        public event EventHandler Connected = (e, g) => { };
        public event EventHandler Disconnected = (e, g) => { };
        public event EventHandler<ProjectOperationEventArgs> ProjectUpdated = (e, g) => { };

        public ProjectFileSystem(int priority = 0)
        {
            Priority = priority;
        }

        /// <summary>
        /// Sets the project's path to the given value.
        /// </summary>
        /// <param name="projectPath">The project path.</param>
        public void Connect(string projectPath)
        {
            // No check is made that the path exists; IsConnected only tests for a non-blank value.
            _projectPath = projectPath;
            Connected(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the _projectPath to null.
        /// </summary>
        public void Disconnect()
        {
            _projectPath = null;
            Disconnected(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true if the _projectPath is different from null.
        /// </summary>
        public bool IsConnected()
        {
            return !string.IsNullOrWhiteSpace(_projectPath);
        }

        /// <summary>
        /// Noop operation; Returns true.
        /// </summary>
        /// <param name="path">Path of the item to be edited.</param>
        /// <returns>True.</returns>
        public bool EditItem(string path)
        {
            return true;
        }

        /// <summary>
        /// Noop operation,
        /// </summary>
        public bool CanEditItem(string path)
        {
            return true;
        }

        /// <summary>
        /// Notifies that an item was added; Returns true.
        /// </summary>
        /// <param name="path">Path to item to be added.</param>
        /// <returns>True</returns>
        public bool AddItem(string path)
        {
            // Only raises the notification; the file must already be in place on disk.
            ProjectUpdated(this, new ProjectItemsEventArgs(path, Project.SourceControl.OperationType.Add));
            return true;
        }

        /// <summary>
        /// Sends an item to the recycle bin.
        /// </summary>
        /// <param name="path">Path to item to be deleted.</param>
        /// <returns>True.</returns>
        public bool DeleteItem(string path)
        {
            // IsDirectory throws if the path does not exist, so nothing is deleted and no event is
            // raised.
            if (IsDirectory(path))
            {
                // Goes to the recycle bin, so the user can restore the item.
                FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            else
            {
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            // The Remove event is raised only after the delete call returns; a failing delete
            // throws before it.
            ProjectUpdated(this, new ProjectItemsEventArgs(path, Project.SourceControl.OperationType.Remove));
            return true;
        }

        /// <summary>
        /// Moves an item to a different path.
        /// </summary>
        /// <param name="oldPath">The item's original path.</param>
        /// <param name="newPath">The item's new path.</param>
        /// <returns>True.</returns>
        public bool MoveItem(string oldPath, string newPath)
        {
            if (IsDirectory(oldPath))
            {
                // Directory.Move and File.Move throw if the target already exists.
                Directory.Move(oldPath, newPath);
            }
            else
            {
                File.Move(oldPath, newPath);
            }
            ProjectUpdated(this, new ProjectItemMovedEventArgs(oldPath, newPath));
            return true;
        }

        private static bool IsDirectory(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
        }

        /// <returns>Returns a list of all the files in the project path.</returns>
        public IEnumerable<string> GetItems()
        {
            // Lists files only, across all subfolders; fails when not connected, because the path
            // is null.
            return Directory.EnumerateFiles(_projectPath, "*", System.IO.SearchOption.AllDirectories);
        }

        public void OnProjectModified(ProjectOperationEventArgs eventArgs)
        {
            // The plain file system has no extra state to update when the project changes.
            return;
        }
    }
}
