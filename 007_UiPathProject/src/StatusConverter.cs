/*
 * Maps TFS pending changes and SVN statuses onto the shared Status values that the change classes
 * expose.
 */
using SharpSvn;
using Microsoft.TeamFoundation.VersionControl.Client;
using UiPath.Project.SourceControl;

namespace UiPath.Project
{
    internal static class StatusConverter
    {
        public static Status ConvertFrom(PendingChange change)
        {
            // Flags are checked in this order, so a change that is both an add and a rename
            // reports Added. A change that matches none of the flags falls back to Modified.
            if (change.IsAdd)
            {
                return Status.Added;
            }
            if (change.IsDelete)
            {
                return Status.Deleted;
            }
            if (change.IsRename)
            {
                return Status.Renamed;
            }
            return Status.Modified;
        }

        /// <summary>
        /// Declared as an extension method, so it can also be called as svnStatus.ConvertFrom().
        /// </summary>
        public static Status ConvertFrom(this SvnStatus status)
        {
            switch (status)
            {
                case SvnStatus.Added:
                    return Status.Added;
                case SvnStatus.Missing:
                case SvnStatus.Deleted:
                    return Status.Deleted;
                // Merged is grouped with Conflicted here, not with Modified.
                case SvnStatus.Merged:
                case SvnStatus.Conflicted:
                    return Status.Conflicted;
                case SvnStatus.Replaced:
                case SvnStatus.Modified:
                    return Status.Modified;
                // An unchanged versioned item is checked in.
                case SvnStatus.Normal:
                    return Status.CheckedIn;
                // Items outside version control map to None, not CheckedIn.
                case SvnStatus.NotVersioned:
                case SvnStatus.Ignored:
                case SvnStatus.External:
                    return Status.None;
                // Any SvnStatus value not listed above also maps to Conflicted.
                default:
                    return Status.Conflicted;
            }
        }
    }
}
