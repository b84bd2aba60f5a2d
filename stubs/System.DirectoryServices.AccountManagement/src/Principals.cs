// Stand-in for System.DirectoryServices.AccountManagement (absent from Mono): the principal types
// the server names. No directory can be reached here: a domain context cannot be created and no
// principal is ever found.
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message)
            : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
            : this(contextType, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name)
        {
            // Every context type but Machine throws at once here, ApplicationDirectory included,
            // whatever name is given.
            if (contextType != ContextType.Machine)
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }

            ContextType = contextType;
            Name = name;
        }

        public ContextType ContextType { get; }

        public string Name { get; }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        public PrincipalContext Context { get; protected set; }

        public string Name { get; set; }

        public string SamAccountName { get; set; }

        public SecurityIdentifier Sid { get; protected set; }

        public void Dispose()
        {
        }
    }

    public class PrincipalSearchResult<T> : List<T>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        public string GivenName { get; set; }

        public string Surname { get; set; }

        public string EmailAddress { get; set; }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) => null;

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => null;
    }

    public class ComputerPrincipal : AuthenticablePrincipal
    {
        public static ComputerPrincipal FindByIdentity(PrincipalContext context, string identityValue) => null;

        public static ComputerPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => null;
    }

    public class GroupPrincipal : Principal
    {
        /// <summary>
        /// Both overloads return an empty list, and recursive is ignored; the library enumerates
        /// the group's members.
        /// </summary>
        public PrincipalSearchResult<Principal> GetMembers() => new PrincipalSearchResult<Principal>();

        public PrincipalSearchResult<Principal> GetMembers(bool recursive) => new PrincipalSearchResult<Principal>();

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) => null;

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => null;
    }
}
