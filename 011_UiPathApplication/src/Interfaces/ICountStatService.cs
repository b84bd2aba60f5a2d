/*
 * Lets a service report a total count of its entities asynchronously.
 */
using System.Threading.Tasks;

namespace UiPath.Application.Interfaces
{
    public interface ICountStatService
    {
        Task<long> CountAsync();
    }
}
