using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Application.Dto;
using UiPath.Core.Model;

namespace UiPath.Application.Interfaces
{
    /// <summary>
    ///     Interface that holds available Robot Session methods.
    /// </summary>
    public interface ISessionsService : IApplicationService, ITransientDependency
    {
        /// <summary>
        ///     Saves Robot Session information to database.
        /// </summary>
        /// <param name="entity">Session info.</param>
        Task CreateAsync(SessionDto entity);

        /// <summary>
        ///     Removes Robot Session information from database.
        /// </summary>
        /// <param name="id">Session key.</param>
        Task DeleteAsync(long id);

        /// <summary>
        ///     Returns details about a specific Robot Session.
        /// </summary>
        /// <param name="id">Session key.</param>
        Task<SessionDto> GetInstanceAsync(long id);

        /// <summary>
        ///     Return a list of filtered sessions.
        /// </summary>
        /// <param name="queryOptions">encapsulates query information.</param>
        QueryResult<SessionDto> FindAll(Core.Model.Query.IQueryOptions<SessionDto, long> queryOptions);

        /// <summary>
        ///     Returns real-time Session statistics.
        /// </summary>
        Dictionary<string, int> GetSessionsStats();
    }
}
