/*
 * Declares an asynchronous store for robot passwords that can be checked, set and removed, plus
 * two parameter classes. VaultParameters names the robot for the existence check.
 * CredentialInputParameters carries the robot id, user, machine and password for writes and
 * removal.
 */
using System.Threading.Tasks;

namespace UiPath.Core.Services.CredentialProviders
{
    /// <summary>
    /// Where the robots' Windows passwords are kept.
    /// </summary>
    public interface ICredentialsProvider
    {
        Task<bool> HasCredentialAsync(VaultParameters parameters);

        Task SetCredentialAsync(CredentialInputParameters parameters);

        Task RemoveCredentialAsync(CredentialInputParameters parameters);
    }

    public class VaultParameters
    {
        /// <summary>
        /// The robot's id.
        /// </summary>
        public long Identifier { get; set; }

        public string UserName { get; set; }

        public string MachineName { get; set; }
    }

    public class CredentialInputParameters
    {
        public long RobotId { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string MachineName { get; set; }
    }
}
