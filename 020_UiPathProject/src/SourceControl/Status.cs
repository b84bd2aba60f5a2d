namespace UiPath.Project.SourceControl
{
    /// <summary>
    /// Enum representing the available modification states for source control.
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// The item is not tracked by source control.
        /// </summary>
        Not_Included,
        Unmodified,
        Added,
        Edited,
        Deleted,
        Renamed,
        Modified,
        Conflicted,
        None,
        CheckedIn,
        LockedForEdit,
        Clean,
        Unknown
    }
}
