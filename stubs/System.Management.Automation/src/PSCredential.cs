// Stands in for System.Management.Automation.PSCredential (Windows PowerShell, not served for
// .NET Framework): a user name with its password.
using System;
using System.Security;

namespace System.Management.Automation
{
    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName ?? throw new ArgumentNullException(nameof(userName));
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }

        public string UserName { get; }

        public SecureString Password { get; }
    }
}
