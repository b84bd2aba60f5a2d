/*
 * Keeps one credential row per robot, matched on RobotId. HasCredentialAsync checks whether such a
 * row exists. SetCredentialAsync finds or creates the row and overwrites its password.
 * RemoveCredentialAsync deletes by robot id. The check reads VaultParameters.Identifier, while
 * writes and removal read CredentialInputParameters.RobotId; user and machine names play no part
 * here.
 */
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using UiPath.Core.Extensions;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;

namespace UiPath.Core.Services.CredentialProviders
{
    /// <summary>
    /// Keeps the robots' passwords encrypted in the database (RobotCredentials).
    /// </summary>
    public class DatabaseCredentialsProvider : ICredentialsProvider, ITransientDependency
    {
        private readonly IUiPathRepository<UiRobotCredential> _repository;

        public DatabaseCredentialsProvider(IUiPathRepository<UiRobotCredential> repository)
        {
            _repository = repository;
        }

        public Task<bool> HasCredentialAsync(VaultParameters parameters)
        {
            return _repository.GetAll().AnyAsync(c => c.RobotId == parameters.Identifier);
        }

        public async Task SetCredentialAsync(CredentialInputParameters parameters)
        {
            // If several rows share the robot id, FirstOrDefaultAsync takes one of them; if there
            // is none, a new row is built and InsertOrUpdateAsync inserts it.
            var credential = await _repository.GetAll().FirstOrDefaultAsync(c => c.RobotId == parameters.RobotId)
                             ?? new UiRobotCredential { RobotId = parameters.RobotId };
            // The stored password is whatever Protect() returns, never the input as given.
            credential.Password = parameters.Password.Protect();
            await _repository.InsertOrUpdateAsync(credential);
        }

        public async Task RemoveCredentialAsync(CredentialInputParameters parameters)
        {
            await _repository.DeleteAsync(c => c.RobotId == parameters.RobotId);
        }
    }
}
