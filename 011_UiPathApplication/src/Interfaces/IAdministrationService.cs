/*
 * Reloads service configuration and returns a dictionary that maps string keys to boolean results.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UiPath.Application.Interfaces
{
    public interface IAdministrationService
    {
        Task<Dictionary<string, bool>> ReloadServicesConfigurationAsync();
    }
}
