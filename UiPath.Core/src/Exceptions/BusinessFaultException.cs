using System;
using Abp.UI;

namespace UiPath.Core.Exceptions
{
    /// <summary>
    /// A business rule refused the request; the error code travels to the client with the message.
    /// </summary>
    [Serializable]
    public class BusinessFaultException : UserFriendlyException
    {
        public BusinessFaultException(string message, string details = null)
            : base(message, details)
        {
        }

        public BusinessFaultException(ErrorCode code, string message, string details = null)
            : base((int)code, message, details)
        {
        }

        public new ErrorCode Code => (ErrorCode)base.Code;
    }
}
