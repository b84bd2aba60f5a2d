using System;
using Abp.UI;

namespace UiPath.Core.Exceptions
{
    /// <summary>
    /// The request conflicts with the state of the data (a busy robot, a stale copy...).
    /// </summary>
    [Serializable]
    public class BusinessConflictException : UserFriendlyException
    {
        public BusinessConflictException(string message, string details = null)
            : base(message, details)
        {
        }

        public BusinessConflictException(ErrorCode code, string message, string details = null)
            : base((int)code, message, details)
        {
        }

        /// <summary>
        /// The entities in conflict travel with the error.
        /// </summary>
        public BusinessConflictException(ErrorCode code, string message, object data)
            : base((int)code, message)
        {
            ConflictData = data;
        }

        public object ConflictData { get; }
    }
}
