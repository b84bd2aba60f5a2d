using System;
using Abp.UI;

namespace UiPath.Core.Exceptions
{
    /// <summary>
    /// The request was invalid: a message for the user and its details.
    /// </summary>
    [Serializable]
    public class BadRequestException : BusinessFaultException
    {
        public BadRequestException(string message, string details = null)
            : base(message, details)
        {
        }

        public BadRequestException(ErrorCode code, string message, string details = null)
            : base(code, message, details)
        {
        }
    }
}
