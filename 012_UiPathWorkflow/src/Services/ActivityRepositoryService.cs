using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Catel;
using Catel.Configuration;
using Orc.NuGetExplorer;
using UiPath.Configuration;
using UiPath.Project;
using UiPath.Workflow.Services.Interfaces;

namespace UiPath.Workflow.Services
{
    /// <summary>
    /// Keeps the cache of loaded activity types, raises add/remove notifications, and tracks busy
    /// and package-update state.
    /// </summary>
    public class ActivityRepositoryService : IActivityRepositoryService
    {
        private readonly List<Type> _activitiesCache = new List<Type>();
        private readonly Lazy<Task> _initializeTask;
        private readonly IConfigurationService _configurationService;
        private readonly IUpdateAllPackagesService _updateAllPackagesServices;

        private bool _isBusy;
        private bool _packagesUpdated;
        private bool _packagesUpdatesAvailable;

        public ActivityRepositoryService(IConfigurationService configurationService, IPackageOperationNotificationService packageNotificationService, IUpdateAllPackagesService updateAllPackagesService)
        {
            Argument.IsNotNull(() => configurationService);
            Argument.IsNotNull(() => packageNotificationService);
            Argument.IsNotNull(() => updateAllPackagesService);

            _configurationService = configurationService;            
            // Lazy wrapping means the startup sequence runs once, however often Initialize is
            // called, and every caller awaits the same task.
            _initializeTask = new Lazy<Task>(() => Task.Run(() => RunStartupSequence()));
            _updateAllPackagesServices = updateAllPackagesService;

            // Subscribe to notification service.
            packageNotificationService.OperationsBatchFinished += PackageNotificationService_OperationsBatchFinished;
        }

        private async void PackageNotificationService_OperationsBatchFinished(object sender, PackageOperationBatchEventArgs e)
        {
            if (e.OperationType == PackageOperationType.Update)
            {
                // Only update batches set PackagesUpdated, but every batch reloads the activities.
                PackagesUpdated = true;
            }

            ActivityPackageManager.Instance.RefreshInstalledAssembliesList();
            await LoadActivitiesAsync();
        }

        public event EventHandler<ActivitiesChangedArgs> ActivitiesChanged;
        public event EventHandler BusyChanged;
        public event EventHandler PackagesUpdatedChanged;
        public event EventHandler PackagesUpdatesAvailableChanged;

        /// <summary>
        /// Gets the collection of currently known activities.
        /// </summary>
        public IEnumerable<Type> Activities
        {
            get
            {
                lock (_activitiesCache)
                {
                    // Returns a copy taken under the lock so callers can enumerate while a reload
                    // changes the cache.
                    var result = new List<Type>(_activitiesCache);
                    return result;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is busy. When busy, this indicates that UiStudio is 
        /// currently processing the installed activities and no user input should be required.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                // While suppressed, the backing field is left untouched, so the final assignment
                // after suppression ends is what gets broadcast.
                if (_suppressBusyChanged)
                {
                    return;
                }

                if (value == _isBusy)
                {
                    return;
                }

                _isBusy = value;
                BusyChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets a value indicating whether packages for which an update was available have been updated.
        /// </summary>
        /// <value><c>true</c> if package updates are available; otherwise, <c>false</c>.</value>
        public bool PackagesUpdated
        {
            get { return _packagesUpdated; }
            set
            {
                if (_packagesUpdated != value)
                {
                    _packagesUpdated = value;
                    PackagesUpdatedChanged?.Invoke(this, EventArgs.Empty);
                }

                // Once packages are updated there are no pending updates, so the flag is cleared
                // even if PackagesUpdated was already true.
                if (value)
                {
                    PackagesUpdatesAvailable = false;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether packages that can be updated are available.
        /// </summary>
        /// <value><c>true</c> if package updates are available; otherwise, <c>false</c>.</value>
        public bool PackagesUpdatesAvailable
        {
            get { return _packagesUpdatesAvailable; }
            set
            {
                if (_packagesUpdatesAvailable != value)
                {
                    _packagesUpdatesAvailable = value;
                    PackagesUpdatesAvailableChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public async Task CheckForUpdatesAsync(CancellationToken cancellationToken)
        {
            const string packageType = "activities";

            // Local setting "AutoUpdate", false when missing: when on, activity packages are
            // updated right away; otherwise only availability is reported.
            var autoUpdate = _configurationService.GetValue(ConfigurationContainer.Local, "AutoUpdate", false);
            if (autoUpdate)
            {
                await _updateAllPackagesServices.UpdateAll(cancellationToken, packageType);
            }
            else
            {
                PackagesUpdatesAvailable = await _updateAllPackagesServices.CheckUpdatesAreAvailable(cancellationToken, packageType);
            }
        }

        public Task Initialize()
        {
            return _initializeTask.Value;
        }

        public async Task LoadActivitiesAsync()
        {
            IsBusy = true;
            try
            {
                // Metadata is registered before types are loaded.
                await ActivityPackageManager.Instance.RegisterMetadata();

                // Save previously installed types
                var initialTypes = new List<Type>();

                // Clear activities cache
                lock (_activitiesCache)
                {
                    initialTypes.AddRange(_activitiesCache);
                    // The cache is emptied so each callback below rebuilds it; readers may see a
                    // partial list while loading runs.
                    _activitiesCache.Clear();
                }

                // Update activities
                await ActivityPackageManager.Instance.LoadActivityTypesAsync(collection =>
                {
                    // Each callback is assumed to hold types of a single assembly, identified by its
                    // first item.
                    if (!collection.Any())
                    {
                        return;
                    }

                    var oldAndNewTypes = new List<Type>();
                    var newOnlyTypes = new List<Type>();

                    // Do not assume that all we got is new, maybe it was just updated, use old ones if also present
                    oldAndNewTypes.AddRange(initialTypes);

                    var existingTypesForAssembly = oldAndNewTypes.GroupBy(p => p.Assembly.FullName).Where(group => collection.First().Assembly.FullName == group.Key).FirstOrDefault();

                    if (existingTypesForAssembly != null)
                    {
                        // Delete all old entires (compare just the name because the code can be changed), ignore all other changes, ex: property, constructor etc, just take the old type as is
                        var typesToUseFromDiskForAnAssembly = collection.Where(newType => existingTypesForAssembly.Any(oldType => oldType.FullName == newType.FullName));

                        // Get new types not present in the file system description
                        var newTypesThatCameForAnExistingAssembly = collection.Except(typesToUseFromDiskForAnAssembly);

                        newOnlyTypes.AddRange(newTypesThatCameForAnExistingAssembly);
                    }
                    else
                    {
                        // Get all new types because there are none in the file system description
                        newOnlyTypes.AddRange(collection);
                    }

                    lock (_activitiesCache)
                    {
                        // Every received type goes into the cache; only the ones not seen before are
                        // announced as added.
                        _activitiesCache.AddRange(collection);
                    }

                    if (newOnlyTypes.Any())
                    {
                        ActivitiesChanged?.Invoke(this, new ActivitiesChangedArgs(
                            newOnlyTypes,
                            NotifyCollectionChangedAction.Add));
                    }
                });

                // Determine whether activities are removed and notify
                IEnumerable<Type> removedTypes = null;

                lock (_activitiesCache)
                {
                    // A type counts as removed only if no loaded type has both the same full name and
                    // assembly name; for example an assembly moving from version 1.0 to 2.0 removes
                    // all its old types here while adding none, since added types compare by name
                    // only.
                    removedTypes = initialTypes.Where(
                        oldType => !_activitiesCache.Any(
                            newType => ((newType.FullName == oldType.FullName) && (newType.Assembly.FullName == oldType.Assembly.FullName)))).ToList();
                }
                // Evaluated inside the lock above; initialTypes is local so only the
                // cache read needs care.
                if (removedTypes != null && removedTypes.Any())
                {
                    ActivitiesChanged?.Invoke(this, new ActivitiesChangedArgs(removedTypes, NotifyCollectionChangedAction.Remove));
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task RunStartupSequence()
        {
            IsBusy = true;
            // Keeps LoadActivitiesAsync from toggling busy during startup, so the panel sees one
            // busy period for the whole sequence.
            _suppressBusyChanged = true; // This is needed to avoid that LoadActivities broadcasts busy status
            try
            {
                await Task.Run(() =>
                {
                    // Install packages required by Studio.
                    ActivityPackageManager.Instance.InstallStudioPackages(MachineConfiguration.DeployedPackages);
                });

                // Load all activity types.
                await LoadActivitiesAsync();

                // Failures anywhere in startup are only traced; the finally block still clears
                // busy.
                await CheckForUpdatesAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
            finally
            {
                // Suppression ends before the assignment so the false state is actually stored and
                // broadcast.
                _suppressBusyChanged = false;
                IsBusy = false; // Broadcast the latest IsBusy status
            }
        }

        private volatile bool _suppressBusyChanged; // prevent race condition because of the Task.Run USED TO INSTALL PACKAGES FROM FILE SYSTEM AND CLEAR INVALID ONES
    }
}
