using System.Collections.Generic;

namespace UiPath.Project.SourceControl
{
    /// <summary>
    /// A source control sync that could be used to check git, git-tfs, tfs etc. 
    /// </summary>
    public interface ISourceControl
    {
        /// <summary>
        /// Used to establish the priority for a source control option.
        /// 0 - highest
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// This event should be raised when the source control has been succesfully connected to the project.
        /// </summary>
        event System.EventHandler Connected;

        /// <summary>
        /// This event should be raised when the source control has been succesfully disconnected from the project.
        /// </summary>
        event System.EventHandler Disconnected;

        /// <summary>
        /// This event should be raised whenever a project change has been completed.
        /// <remarks>
        /// This event is used by the latest workflows listener to identify loaded workflows that have been updated by a source control operation
        /// e.g. CheckIn, Move, Add, Delete.
        /// </remarks>
        /// </summary>
        event System.EventHandler<ProjectOperationEventArgs> ProjectUpdated;

        /// <summary>
        /// Connects to the current project path.
        /// </summary>
        /// <param name="projectPath">The path to the project.</param>
        void Connect(string projectPath);

        /// <summary>
        /// Disconnects from a project.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Determines if the current source control has been connected to the project.
        /// </summary>
        /// <returns>True if connected, false otherwise.</returns>
        bool IsConnected();

        /// <summary>
        /// Get the files that are part of the project.
        /// </summary>
        /// <returns>An IEnumerable with the files that are part of the project.</returns>
        IEnumerable<string> GetItems();

        /// <summary>
        /// Checks if a file could be editted by the source control.
        /// </summary>
        /// <param name="path">The path to the file.</param>
        /// <returns>True, if editting is possible, false otherwise.</returns>        
        bool CanEditItem(string path);

        /// <summary>
        /// Edits a file.
        /// </summary>
        /// <param name="path">The path to the file to be editted.</param>
        /// <returns>True, if the file could be editted, false otherwise.</returns>
        bool EditItem(string path);

        /// <summary>
        /// Adds a file to source control.
        /// </summary>
        /// <param name="path">The path to the file to be added.</param>
        /// <returns>True, if the file could be added, false otherwise.</returns>
        bool AddItem(string path);

        /// <summary>
        /// Deletes a file from source control.
        /// </summary>
        /// <param name="path">The path to a file to be deleted.</param>
        /// <returns>True, if the file could be deleted, false otherwise.</returns>
        bool DeleteItem(string path);

        /// <summary>
        /// Moves a file to a different location inside the project.
        /// </summary>
        /// <param name="oldPath">The old path of the file.</param>
        /// <param name="newPath">The new path of the file.</param>
        /// <returns>True, if the file could be moved, false otherwise.</returns>
        bool MoveItem(string oldPath, string newPath);

        /// <summary>
        /// Lets the source control react to a project change made outside its own methods.
        /// </summary>
        void OnProjectModified(ProjectOperationEventArgs eventArgs);
    }
}
