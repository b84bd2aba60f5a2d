using System.Data.Entity;
using System.Threading.Tasks;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.Queues;

namespace UiPath.Core.Services.Queues
{
    /// <summary>
    /// The queues' definitions.
    /// </summary>
    public class QueueDefinitionsManager : EntityManager<UiQueueDefinition>
    {
        public QueueDefinitionsManager(IUiPathRepository<UiQueueDefinition> repository)
            : base(repository)
        {
        }

        /// <summary>
        /// The queue of that name, or null.
        /// </summary>
        public Task<UiQueueDefinition> GetByNameAsync(string name)
        {
            return FindAll().FirstOrDefaultAsync(q => q.Name == name);
        }
    }
}
