// Stands in for the TFS client's Microsoft.TeamFoundation.Client assembly (not served). No Team
// Foundation Server is reachable here: a collection can be named, but asking it for a service fails,
// and the project picker shows nothing and returns Cancel.
using System;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Server;

namespace Microsoft.TeamFoundation.Client
{
    public class TfsConnection
    {
        public TfsConnection(Uri uri) => Uri = uri;
        public Uri Uri { get; }

        public T GetService<T>() =>
            throw new InvalidOperationException($"The Team Foundation Server at {Uri} cannot be reached.");
    }

    public class TfsConfigurationServer : TfsConnection
    {
        public TfsConfigurationServer(Uri uri) : base(uri) { }
    }

    public class TfsTeamProjectCollection : TfsConnection
    {
        public TfsTeamProjectCollection(Uri uri) : base(uri) { }
        public bool IsHostedServer => Uri.Host.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase);
        public TfsConfigurationServer ConfigurationServer => new TfsConfigurationServer(new Uri(Uri, "/"));
    }

    public static class TfsTeamProjectCollectionFactory
    {
        public static TfsTeamProjectCollection GetTeamProjectCollection(Uri uri) => new TfsTeamProjectCollection(uri);
    }

    public enum TeamProjectPickerMode { NoProject, SingleProject, MultiProject }

    public class TeamProjectPicker : IDisposable
    {
        public TeamProjectPicker(TeamProjectPickerMode mode, bool disableCollectionChange) { }
        public string Text { get; set; }
        public TfsTeamProjectCollection SelectedTeamProjectCollection { get; private set; }
        public ProjectInfo[] SelectedProjects { get; private set; } = new ProjectInfo[0];
        public DialogResult ShowDialog() => DialogResult.Cancel;
        public void Dispose() { }
    }
}

namespace Microsoft.TeamFoundation.Server
{
    public class ProjectInfo
    {
        public string Name { get; set; }
    }
}
