using System.Collections.Generic;

namespace UiPath.Project.SourceControl
{
    /// <summary>
    /// A source control syncrhonization for version control systems.
    /// </summary>
    public interface IVersionControl : ISourceControl
    {
        /// <summary>
        /// Update available changes for a project.
        /// </summary>
        void Refresh();

        /// <summary>
        /// Updates current connection status e.g. offline/online.
        /// </summary>
        void UpdateConnectionStatus();

        /// <summary>
        /// Returns a human readable connection description detail.
        /// </summary>
        /// <returns>The human readable text detail for the current connection.</returns>
        string GetConnectionDetails();

        /// <summary>
        /// A helper method that verifies if the local source control contains the item.
        /// </summary>
        /// <param name="path">The path to be checked. Could be a full path or a path relative to the workspace.</param>
        /// <returns>True if the item exists, False if it doesn't exist.</returns>
        bool ContainsItem(string path);

        /// <summary>
        /// Returns the source control status for a given path.
        /// </summary>
        /// <param name="path">The full path to the file.</param>
        /// <returns>The status of the file.</returns>        
        Status GetItemStatus(string path);

        /// <summary>
        /// Refreshes the target path to the latest version.
        /// </summary>
        /// <param name="path">The target path to be refreshed.</param>
        /// <returns>True if refresh was successful, false otherwise.</returns>
        bool GetLatest(string path);

        /// <summary>
        /// Returns the list of changes from the given workspace.
        /// </summary>
        /// <returns>The pending changes from the specified workspace.</returns>
        IEnumerable<IChange> GetChanges();

        /// <summary>
        /// Performs the commit operation for the given changes.
        /// </summary>
        /// <param name="changedItems">The source control changes to be checked in.</param>
        /// <param name="commitMessage">The commit message.</param>
        /// <returns>A long value representing the changeset after the operation was sucessful.</returns>
        long CheckIn(IEnumerable<IChange> changedItems, string commitMessage);

        /// <summary>
        /// Undo the changes for the given items.
        /// </summary>
        /// <param name="changedItems">The changes to be undone.</param>
        /// <returns>True of the given changes were undone successfully, false otherwise.</returns>
        bool UndoChanges(IEnumerable<IChange> changedItems);
    }
}
