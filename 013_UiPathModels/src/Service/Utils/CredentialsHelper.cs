using System.Security;
using CredentialManagement;

namespace UiPath.Service.Utils
{
    public class CredentialWrapper
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Reads and writes the robot users' passwords in the credential manager; a user's own entry
    /// has the user name as its target.
    /// </summary>
    public static class CredentialsHelper
    {
        public static void StorePlainCredential(string userName, string password)
        {
            using (var credential = new Credential(userName, password, userName, CredentialType.Generic) { PersistanceType = PersistanceType.LocalComputer })
            {
                credential.Save();
            }
        }

        /// <summary>
        /// Null when the target holds no credential.
        /// </summary>
        public static CredentialWrapper RetrieveCredential(string userName, string target)
        {
            using (var credential = new Credential { Target = target ?? userName })
            {
                if (!credential.Load())
                    return null;
                return new CredentialWrapper { Username = credential.Username, Password = credential.Password };
            }
        }

        public static SecureString ConvertToSecureString(string password)
        {
            var secure = new SecureString();
            foreach (var c in password ?? string.Empty)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
    }
}
