/*
 * Reduces a SignalR connection's lifecycle to async initialization and shutdown.
 */
using System.Threading.Tasks;

namespace UiPath.Service.Orchestrator.Interfaces
{
    public interface ISignalRProvider
    {
        Task InitAsync();
        Task ShutdownAsync();
    }
}
