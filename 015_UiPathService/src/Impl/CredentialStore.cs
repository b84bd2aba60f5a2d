using System;
using System.Collections.Generic;
using System.Management.Automation;
using UiPath.Models;
using UiPath.Service.Core;
using UiPath.Service.Utils;

namespace UiPath.Service.Impl
{
    class CredentialStore : ICredentialStore
    {
        private Dictionary<Guid, PSCredential> _credentialsCache = new Dictionary<Guid, PSCredential>();

        /// <summary>
        /// validate given user identity and add to list
        /// </summary>
        public Guid ValidateAuthentication(UserIdentity identity)
        {
            // A supplied password always creates a new cache entry with a new id, even for a user
            // already cached.
            if (!string.IsNullOrWhiteSpace(identity.Password))
            {
                //user is given with password, add it to credential store
                return AddInternalCredential(identity);
            }
            else
            {
                //user is given without password, check credential store for a match
                System.Diagnostics.Trace.WriteLine("Empty Password");
                // Without a password, a cached credential id is used before the Windows credential
                // vault.
                if (identity.InternalCredId != Guid.Empty)
                {
                    //internal id is given, search from internal cred cache
                    var pscreds = this.GetCredential(identity.InternalCredId);
                    if (null == pscreds)
                    {
                        throw new Exception(Properties.Resources.CredentialsNeeded);
                    }
                    else
                    {
                        var idCred = new UserIdentity(pscreds.UserName);
                        // The cached or stored user must match the requested identity, otherwise
                        // the caller is refused rather than given another user's credential.
                        if (!identity.IsEqual(idCred))
                        {
                            throw new Exception(string.Format(Properties.Resources.DifferentUsername, identity.Name, idCred.Name));
                        }
                        return identity.InternalCredId;
                    }

                }
                else if (!string.IsNullOrEmpty(identity.CredentialTarget))
                {
                    // search from windows credential vault

                    var winCred = CredentialsHelper.RetrieveCredential(identity.Name, identity.CredentialTarget);
                    if (null == winCred)
                    {
                        throw new Exception(Properties.Resources.CredentialsNeeded);
                    }
                    else
                    {
                        var userName = new UserIdentity(winCred.Username);
                        if (!identity.IsEqual(userName))
                        {
                            throw new Exception(string.Format(Properties.Resources.DifferentUsername, identity.Name, userName.Name));
                        }
                        // The vault password is copied into the identity so it is cached under a
                        // new internal id like a directly supplied one.
                        identity.SetPassword(winCred.Password);
                        return AddInternalCredential(identity);

                    }
                }
                // Guid.Empty means no credential: no password, no internal id and no credential
                // target were given.
                return Guid.Empty;
            }

        }

        /// <summary>
        /// Returns the PSCredential object that corresponds to the given id
        /// </summary>
        /// <param name="credId">credential key for retrieving </param>
        public PSCredential GetCredential(Guid credId)
        {
            // Guid.Empty is never a cache key, so it is answered without a lookup.
            if (credId == Guid.Empty)
            {
                return null;
            }
            if (_credentialsCache.ContainsKey(credId))
            {
                return _credentialsCache[credId];
            }
            return null;
        }

        /// <summary>
        /// adds the new credentials into cache and returns the key
        /// </summary>
        private Guid AddInternalCredential(UserIdentity identity)
        {
            var id = Guid.NewGuid();
            _credentialsCache.Add(id, new PSCredential(identity.Name, CredentialsHelper.ConvertToSecureString(identity.Password)));
            return id;
        }

        /// <summary>
        /// Removes the credential from dictionary
        /// </summary>
        /// <param name="credentialId">key for cache</param>
        public bool EraseCredential(Guid credentialId)
        {
            return _credentialsCache.Remove(credentialId);
        }
    }
}
