/*
 * Asynchronous status check that returns no value.
 */
using System.Threading.Tasks;

namespace UiPath.Application.Interfaces
{
    public interface IStatusService
    {
        Task GetStatus();
    }
}
