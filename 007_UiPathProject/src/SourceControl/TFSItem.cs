/*
 * Pairs a local path with an optional TFS pending change and derives the shared Status from that
 * change.
 */
using Microsoft.TeamFoundation.VersionControl.Client;

namespace UiPath.Project.SourceControl
{
    public class TFSItem
    {
        public string LocalItem { get; set; }
        public PendingChange Change { get; private set; }

        public TFSItem(string item)
        {
            LocalItem = item;
        }
        public TFSItem(string item, PendingChange change) : this(item)
        {
            SetChange(change);
        }

        public void SetChange(PendingChange change)
        {
            Change = change;
        }
        /// <summary>
        /// Checks add, then rename, then edit, so a change that is both renamed and edited reports
        /// Renamed; no change or any other kind reports CheckedIn.
        /// </summary>
        public Status GetStatus()
        {
            if (Change == null) return Status.CheckedIn;
            if (Change.IsAdd) return Status.Added;
            if (Change.IsRename) return Status.Renamed;
            if (Change.IsEdit) return Status.LockedForEdit;

            return Status.CheckedIn;
        }
    }
}
