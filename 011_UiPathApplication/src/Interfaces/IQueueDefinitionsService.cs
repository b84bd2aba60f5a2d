/*
 * Queue definition contract: CRUD, paged queries, and lookup by queue name.
 */
using System.Threading.Tasks;
using UiPath.Application.Dto.Queues;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IQueueDefinitionsService : IAuditedService<long>, ICountStatService
    {
        QueryResult<QueueDefinitionDto> FindAll(IQueryOptions<QueueDefinitionDto, long> queryOptions);

        Task<QueueDefinitionDto> GetByNameAsync(string name);

        Task UpdateAsync(QueueDefinitionDto entity);

        Task<QueueDefinitionDto> CreateAsync(QueueDefinitionDto entity);

        Task DeleteAsync(long id);
    }
}
