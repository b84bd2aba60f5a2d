/*
 * Adds feed listing and package publishing to the base package service contract. Publishing takes
 * a timeout in seconds and the caller's identity.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.Service.Core;

namespace UiPath.Service.Interfaces
{
    public interface INetFrameworkPackageService : IPackageService
    {
        Task<IReadOnlyCollection<NuGetFeed>> GetNuGetFeeds(CancellationToken ct = default);
        Task PublishPackage(string feedUrl, string packagePath, ImpersonableIdentity identity, IRobot robot, int timeoutSeconds, CancellationToken ct = default);
    }
}
