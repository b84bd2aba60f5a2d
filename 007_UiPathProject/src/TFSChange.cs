/*
 * Wraps a TFS PendingChange as an IChange. It keeps the original on the Change property and
 * derives the path, the text and the Status from it.
 */
using Microsoft.TeamFoundation.VersionControl.Client;
using UiPath.Project.SourceControl;

namespace UiPath.Project
{
    internal class TFSChange : IChange
    {
        public string Description { get; private set; }
        public string LocalItemPath { get; private set; }
        public PendingChange Change { get; private set; }
        public Status Status { get; private set; }

        public TFSChange(PendingChange change)
        {
            Change = change;
            LocalItemPath = change.LocalItem;
            // When the change has no local item, only the file name is used, so LocalItemPath may
            // not be a full path.
            if (LocalItemPath == null)
            {
                LocalItemPath = change.FileName;
            }
            // ChangeType is a flags value, so this text can name several kinds of change while
            // Status holds only one.
            Description = change.ChangeType.ToString();
            Status = StatusConverter.ConvertFrom(change);
        }
    }
}
