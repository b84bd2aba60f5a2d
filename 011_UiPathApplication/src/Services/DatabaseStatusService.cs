/*
 * Reports status by handing the call to the status repository's connection test and returning its
 * task, so the caller awaits the database check itself.
 */
using System.Threading.Tasks;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Application.Interfaces;

namespace UiPath.Application.Services
{
    public class DatabaseStatusService : IStatusService
    {
        private readonly IStatusRepository _healthCheckRepository;

        public DatabaseStatusService(IStatusRepository repository)
        {
            _healthCheckRepository = repository;
        }

        public Task GetStatus()
        {
            return _healthCheckRepository.TestConnection();
        }
    }
}
