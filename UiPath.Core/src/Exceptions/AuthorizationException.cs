using System;
using Abp.UI;

namespace UiPath.Core.Exceptions
{
    /// <summary>
    /// The user may not do this to this entity (e.g. another user's comment).
    /// </summary>
    [Serializable]
    public class AuthorizationException : UserFriendlyException
    {
        public AuthorizationException(string message, string details = null)
            : base(message, details)
        {
        }
    }
}
