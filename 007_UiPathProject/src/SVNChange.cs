/*
 * Turns one SharpSvn status entry into an IChange that holds the path, a text description and the
 * mapped Status.
 */
using UiPath.Project.SourceControl;

namespace UiPath.Project
{
    public class SVNChange : IChange
    {
        public string Description { get; private set; }
        public string LocalItemPath { get; private set; }
        public Status Status { get; private set; }
        public SVNChange(string path, SharpSvn.SvnStatus status, bool locked = false)
        {
            LocalItemPath = path;
            Description = status.ToString();
            // A lock changes only the text: "Modified" becomes "Modified, Locked", while Status
            // stays Modified.
            if (locked)
            {
                Description = $"{Description}, Locked";
            }
            Status = StatusConverter.ConvertFrom(status);
        }
    }
}
