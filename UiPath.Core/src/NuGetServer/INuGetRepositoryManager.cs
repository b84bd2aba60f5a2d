using System.Threading.Tasks;

namespace UiPath.Core.NuGetServer
{
    /// <summary>
    /// The server's package feeds: where processes are kept and the URLs robots read them from.
    /// </summary>
    public interface INuGetRepositoryManager
    {
        /// <summary>
        /// The folder holding the processes' packages.
        /// </summary>
        string PackagesPath { get; }

        Task<string> GetPackagesFeedUrlAsync(string defaultUrl);

        string GetActivitiesFeedUrl(string defaultUrl);
    }
}
