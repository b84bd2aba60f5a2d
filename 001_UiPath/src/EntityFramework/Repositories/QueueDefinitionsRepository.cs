using System.Data.Entity;
using System.Threading.Tasks;
using Abp.EntityFramework;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.Queues;

namespace UiPath.EntityFramework.Repositories
{
	public class QueueDefinitionsRepository : UiPathRepositoryBase<UiQueueDefinition>, IQueueDefinitionsRepository
	{
		public QueueDefinitionsRepository(IDbContextProvider<UiPathDbContext> dbContextProvider) 
			: base(dbContextProvider)
		{
		}

		/// <summary>
		/// We have a shared space of queue items and queue metrics, so updating only queue definition properties should not impact the queue items/metrics
		/// by creating a new instance (which also creates new instances of queue metrics and queue items).
		/// That's why we only update the fields we need for a queue definition.
		/// </summary>
		/// <param name="entity">The queue defitnition.</param>
		/// <returns>The modified queue definition.</returns>
		public override async Task<UiQueueDefinition> UpdateAsync(UiQueueDefinition entity)
		{
			// Attaching marks the entity as unchanged, so only the description flagged below is
			// written, and other fields on the passed object are ignored.
			Context.QueueDefinitions.Attach(entity);
			Context.Entry(entity).Property(x => x.Description).IsModified = true;

			await Context.SaveChangesAsync();

			return entity;
		}
	}
}
