/*
 * Chooses the command a robot receives from its job's state. Pending and running jobs get a start
 * command built from the release, its current version and the robot's stored password. Stopping
 * and terminating jobs get a stop command, and any other state gets a NoneCommand. The only state
 * held is the credential repository, and the result is computed synchronously.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Services;
using UiPath.Core.Enums;
using UiPath.Core.Extensions;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Commands;

namespace UiPath.Core.Services.Commands
{
    /// <summary>
    /// The command a job asks of its robot: start a pending or running job, stop one being
    /// stopped (soft) or terminated (kill).
    /// </summary>
    public class CommandsManager : DomainService
    {
        private readonly IUiPathRepository<UiRobotCredential> _credentialsRepository;

        public CommandsManager(IUiPathRepository<UiRobotCredential> credentialsRepository)
        {
            _credentialsRepository = credentialsRepository;
        }

        /// <summary>
        /// The job needs its release and robot loaded.
        /// </summary>
        public Task<CommandData> GetCommandAsync(UiJob job)
        {
            CommandData command;
            switch (job.State)
            {
                case JobState.Pending:
                case JobState.Running:
                    // Takes the first password stored for the job's robot, or null when there is
                    // none. The stored value is unprotected below only when one was found.
                    var password = _credentialsRepository.GetAll().Where(c => c.RobotId == job.RobotId).Select(c => c.Password).FirstOrDefault();
                    // PackageVersion is null when the release has no loaded version that is not
                    // deleted, because CurrentVersion then returns null.
                    command = new StartProcessCommand
                    {
                        ProcessKey = job.Release.Key,
                        PackageId = job.Release.ProcessKey,
                        PackageVersion = job.Release.CurrentVersion?.VersionNumber,
                        ProcessName = job.Release.Name,
                        Username = job.Robot?.UserName,
                        Password = password?.Unprotect(),
                        JobKey = job.Key
                    };
                    break;
                case JobState.Stopping:
                case JobState.Terminating:
                    // A terminating job maps to Kill, while a stopping job maps to SoftStop.
                    command = new StopProcessCommand
                    {
                        ProcessKey = job.Release.Key,
                        StopStrategy = job.State == JobState.Terminating ? StopStrategy.Kill : StopStrategy.SoftStop,
                        JobKey = job.Key
                    };
                    break;
                default:
                    // Any other state still yields a command object, so callers never get null.
                    command = new NoneCommand();
                    break;
            }

            // Nothing is awaited here, so the returned task is already complete.
            return Task.FromResult(command);
        }
    }
}
