/*
 * Maps queue definition DTOs to entities through ModelFactory and delegates reads, writes, deletes
 * and counts to QueueDefinitionsManager. FindAll projects entities with the requested expansions
 * and normalizes creation times on the returned page. GetNamePropertyOfDto and CountAsync serve
 * the audited-service and count-statistics interfaces.
 */
namespace UiPath.Application.Services
{
    using System.Threading.Tasks;

    using Abp.Application.Services.Dto;
    using Abp.Timing;

    using AutoMapper.QueryableExtensions;

    using UiPath.Application.Dto;
    using UiPath.Application.Interfaces;
    using UiPath.Application.Dto.Factory;
    using UiPath.Application.Dto.Queues;
    using UiPath.Core.Helpers;
    using UiPath.Core.Model.Query;
    using UiPath.Core.Services.Queues;

    /// <summary>
    /// Implements application logic for queue definitions management. 
    /// </summary>
    public class QueueDefinitionsService : UiPathAppServiceBase, IQueueDefinitionsService, IAuditedService<long>, ICountStatService
    {
        private readonly QueueDefinitionsManager _queueDefinitionsManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueDefinitionsService"/> class.
        /// </summary>
        /// <param name="queueDefinitionsManager">Queue definition manager.</param>
        public QueueDefinitionsService(QueueDefinitionsManager queueDefinitionsManager)
        {
            this._queueDefinitionsManager = queueDefinitionsManager;
        }

        /// <inheritdoc/>
        public Core.Model.QueryResult<QueueDefinitionDto> FindAll(IQueryOptions<QueueDefinitionDto, long> queryOptions)
        {
            // Expand properties from the query options control which related data the projection
            // includes.
            var entityQuery = this._queueDefinitionsManager.FindAll().ProjectTo<QueueDefinitionDto>(null, queryOptions.GetExpandProperties());

            var dtos = queryOptions.GetList(entityQuery);

            // Creation times are normalized on the materialized DTOs only; the count query that
            // follows is not affected.
            dtos.ForEach(x => x.CreationTime = Clock.Normalize(x.CreationTime));

            var count = queryOptions.GetCount(entityQuery);

            return new Core.Model.QueryResult<QueueDefinitionDto>(dtos, count);
        }

        /// <inheritdoc/>
        public async Task<EntityDto<long>> GetInstanceAsync(long key)
        {
            var entity = await this._queueDefinitionsManager.GetInstanceAsync(key);

            return ModelFactory.CreateModelFor(entity);
        }

        /// <inheritdoc/>
        public async Task<QueueDefinitionDto> GetByNameAsync(string name)
        {
            var entity = await this._queueDefinitionsManager.GetByNameAsync(name);

            // The DTO is built from whatever entity the manager returns for the name; no lookup or
            // check happens here.
            return ModelFactory.CreateModelFor(entity);
        }

        /// <inheritdoc/>
        public async Task UpdateAsync(QueueDefinitionDto queueDefinitionDto)
        {
            var entity = await this._queueDefinitionsManager.GetInstanceAsync(queueDefinitionDto.Id);

            // Parse copies the DTO onto the loaded entity; the manager then updates the object
            // that Parse returns.
            var updateEntity = ModelFactory.Parse(queueDefinitionDto, entity);

            await this._queueDefinitionsManager.UpdateAsync(updateEntity);
        }

        /// <inheritdoc/>
        public async Task<QueueDefinitionDto> CreateAsync(QueueDefinitionDto queueDefinitionDto)
        {
            var entity = ModelFactory.Parse(queueDefinitionDto);

            // The entity the manager returns replaces the parsed one, so the DTO reflects what the
            // manager produced on creation.
            entity = await this._queueDefinitionsManager.CreateAsync(entity);

            return ModelFactory.CreateModelFor(entity);
        }

        /// <inheritdoc/>
        public async Task DeleteAsync(long id)
        {
            await this._queueDefinitionsManager.DeleteAsync(id);
        }

        /// <inheritdoc/>
        public async Task<long> CountAsync()
        {
            return await this._queueDefinitionsManager.CountAsync();
        }

        /// <inheritdoc/>
        public string GetNamePropertyOfDto()
        {
            // Audit entries label queue definitions by the Name property.
            return ExpressionHelpers.GetPropertyName<QueueDefinitionDto, string>(dto => dto.Name);
        }
    }
}
