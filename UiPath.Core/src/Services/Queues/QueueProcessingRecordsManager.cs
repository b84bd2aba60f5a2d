/*
 * Gives the queues' processing records the shared entity manager operations, with no members of
 * its own.
 */
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.Queues;

namespace UiPath.Core.Services.Queues
{
    /// <summary>
    /// The queues' processing statistics.
    /// </summary>
    public class QueueProcessingRecordsManager : EntityManager<UiQueueProcessingRecord>
    {
        /// <summary>
        /// Takes the records' own repository interface and hands it to the base.
        /// </summary>
        public QueueProcessingRecordsManager(IQueueProcessingRecordsRepository repository)
            : base(repository)
        {
        }
    }
}
