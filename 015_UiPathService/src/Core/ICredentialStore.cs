/*
 * Contract that turns a user identity into a credential Guid, then uses that Guid to fetch the
 * PowerShell credential or erase it, reporting success as a bool.
 */
using System;
using System.Management.Automation;
using UiPath.Models;

namespace UiPath.Service.Core
{
    internal interface ICredentialStore
    {
        Guid ValidateAuthentication(UserIdentity identity);
        PSCredential GetCredential(Guid credentialId);
        bool EraseCredential(Guid credentialId);
    }
}
