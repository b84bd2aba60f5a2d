using System;
using Abp.UI;

namespace UiPath.Core.Exceptions
{
    /// <summary>
    /// The request was invalid: a message for the user and its details.
    /// </summary>
    [Serializable]
    public class BadRequestException : UserFriendlyException
    {
        public BadRequestException(string message, string details = null)
            : base(message, details)
        {
        }
    }
}
