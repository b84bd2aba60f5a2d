/*
 * Contract for the source of activity types. It initializes and loads the activities
 * asynchronously, and it checks for package updates under a cancellation token. Each state
 * property (Activities, IsBusy, PackagesUpdated, PackagesUpdatesAvailable) has a matching event
 * that announces its change.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Workflow.Services.Interfaces
{
    public interface IActivityRepositoryService
    {
        event EventHandler<ActivitiesChangedArgs> ActivitiesChanged;
        event EventHandler BusyChanged;
        event EventHandler PackagesUpdatedChanged;
        event EventHandler PackagesUpdatesAvailableChanged;
        IEnumerable<Type> Activities { get; }
        bool IsBusy { get; }
        bool PackagesUpdated { get; }
        bool PackagesUpdatesAvailable { get; }
        Task CheckForUpdatesAsync(CancellationToken cancellationToken);
        Task Initialize();
        Task LoadActivitiesAsync();
    }
}
