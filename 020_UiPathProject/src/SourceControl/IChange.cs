namespace UiPath.Project.SourceControl
{
    /// <summary>
    /// One pending change in a version-controlled workspace.
    /// </summary>
    public interface IChange
    {
        /// <summary>
        /// The local path to the item that was changed.
        /// </summary>
        string LocalItemPath { get; }

        /// <summary>
        /// The description of the change. Human readable text.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// The type of change that was performed for the item.
        /// </summary>
        Status Status { get; }
    }
}
