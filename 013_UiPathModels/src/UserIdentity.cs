/*
 * Windows identity built from a user name string, normalized so that different spellings of one
 * account compare equal. GetInfo splits an optional domain prefix, upper-cases both parts, drops
 * any @ suffix and forgets a domain equal to the local machine name; Name then joins domain and
 * user with a backslash.
 */
using System;
using System.Security.Principal;

namespace UiPath.Models
{
    public class UserIdentity : IIdentity
    {
        private string username;

        public string Name => DomainName != null ? $@"{DomainName}\{username}" : username;
        private string DomainName;

        public string Password { get; private set; }

        public Guid InternalCredId { get; private set; }
        public string CredentialTarget { get; private set; }

        public IntPtr UserToken { get; private set; }

        public bool IsEmpty => string.IsNullOrEmpty(username);

        public string AuthenticationType => "Windows";

        public bool IsAuthenticated => true;

        public UserIdentity(string upnUsername)
        {
            GetInfo(upnUsername);
        }

        public void SetPassword(string password)
        {
            Password = password;
        }

        private void GetInfo(string upnUsername)
        {
            // A null name leaves user and domain null, so IsEmpty is true and Name is null.
            if (upnUsername == null)
                return;

            // Only a backslash after the first character counts as a separator; with one at index
            // 0 the whole text, backslash included, becomes the user name.
            var index = upnUsername.IndexOf(@"\");
            if (index > 0)
            {
                username = upnUsername.Substring(index + 1).ToUpper();
                DomainName = upnUsername.Substring(0, index).ToUpper();
            }
            else
            {
                username = upnUsername.ToUpper();
            }

            if (username.Contains("@"))
            {
                username = username.Substring(0, username.IndexOf("@"));
            }

            if (DomainName == Environment.MachineName.ToUpper())
                DomainName = null;
        }

        public UserIdentity(string username, string domain)
        {
            if (domain == null)
                GetInfo(username);
            else
                GetInfo(domain + @"\" + username);
        }

        public UserIdentity(string upnUsername, string password, Guid internalCredId, string credTarget, IntPtr userToken) : this(upnUsername)
        {
            Password = password;
            InternalCredId = internalCredId;
            CredentialTarget = credTarget;
            UserToken = userToken;
        }

        /// <summary>
        /// IsEqual(string) normalizes its argument the same way, so "user1" matches an identity
        /// built from "USER1".
        /// </summary>
        public bool IsEqual(UserIdentity user) => user.Name == Name && user.DomainName == DomainName;
        public bool IsEqual(string username) => IsEqual(new UserIdentity(username));
    }
}
