// Stands in for the TFS client's Microsoft.TeamFoundation.VersionControl.Common assembly (not
// served); the studio imports its namespace and calls nothing in it.
namespace Microsoft.TeamFoundation.VersionControl.Common
{
    public static class VersionControlPath
    {
    }
}
