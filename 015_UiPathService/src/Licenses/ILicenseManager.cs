/*
 * Per-robot license contract keyed by robot Guid: asynchronous acquire, release and check of a
 * server license, a flag saying whether server licensing is in use, and registration of a process
 * id for release, which can be queried.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Service.Licenses
{
    public interface ILicenseManager
    {
        bool UseServerLicense { get; }
        Task AcquireServerLicense(Guid robotKey, CancellationToken ct);
        Task ReleaseServerLicense(Guid robotKey, CancellationToken ct);
        Task CheckLicense(Guid robotKey, CancellationToken ct);

        void RegisterProcForRelease(Guid robotKey, int autoReleaseProcessId);
        bool HasRegisteredProcForRelease(Guid robotKey);
    }
}
