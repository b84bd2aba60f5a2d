using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Sessions.Dto;

namespace UiPath.Sessions
{
    /// <summary>
    /// Exposes the current login information.
    /// </summary>
    public interface ISessionAppService : IApplicationService, ITransientDependency
    {
        /// <summary>
        ///     Gets current login information. Current user, tenant and application.
        /// </summary>
        Task<GetCurrentLoginInformationsOutput> GetCurrentLoginInformations();
    }
}
