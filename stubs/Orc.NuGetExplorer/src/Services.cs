// Stands in for Orc.NuGetExplorer (not served): no package explorer window and no package feed
// here, so the explorer shows nothing, no update is found and none is installed.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Orc.NuGetExplorer
{
    public enum PackageOperationType { Install, Uninstall, Update }

    public class PackageOperationBatchEventArgs : EventArgs
    {
        public PackageOperationBatchEventArgs(PackageOperationType operationType) => OperationType = operationType;

        public PackageOperationType OperationType { get; }
    }

    public interface IPackageOperationNotificationService
    {
        event EventHandler<PackageOperationBatchEventArgs> OperationsBatchFinished;
    }

    public class PackageOperationNotificationService : IPackageOperationNotificationService
    {
        public event EventHandler<PackageOperationBatchEventArgs> OperationsBatchFinished;

        public void NotifyOperationBatchFinished(PackageOperationType operationType) =>
            OperationsBatchFinished?.Invoke(this, new PackageOperationBatchEventArgs(operationType));
    }

    public interface IUpdateAllPackagesService
    {
        Task UpdateAll(CancellationToken cancellationToken, string packageType);
        Task<bool> CheckUpdatesAreAvailable(CancellationToken cancellationToken, string packageType);
    }

    public class UpdateAllPackagesService : IUpdateAllPackagesService
    {
        /// <summary>
        /// Both arguments are ignored and the returned task is already complete, so a caller
        /// awaiting it resumes at once, whereas the library's service updates packages from its
        /// feeds.
        /// </summary>
        public Task UpdateAll(CancellationToken cancellationToken, string packageType) => Task.CompletedTask;

        public Task<bool> CheckUpdatesAreAvailable(CancellationToken cancellationToken, string packageType) => Task.FromResult(false);
    }

    public interface IPackagesUIService
    {
        void ShowPackagesExplorer(string searchText = null);
    }

    public class PackagesUIService : IPackagesUIService
    {
        public void ShowPackagesExplorer(string searchText = null)
        {
        }
    }
}
