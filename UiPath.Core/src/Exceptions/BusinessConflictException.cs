using System;
using Abp.UI;

namespace UiPath.Core.Exceptions
{
    /// <summary>
    /// The request conflicts with the state of the data (a busy robot, a stale copy...).
    /// </summary>
    [Serializable]
    public class BusinessConflictException : BusinessFaultException
    {
        public BusinessConflictException(string message, string details = null)
            : base(message, details)
        {
        }

        public BusinessConflictException(ErrorCode code, string message, string details = null)
            : base(code, message, details)
        {
        }

        /// <summary>
        /// The entities in conflict travel with the error.
        /// </summary>
        public BusinessConflictException(ErrorCode code, string message, object data)
            : base(code, message)
        {
            ConflictData = data;
        }

        public object ConflictData { get; }

        /// <summary>The ids of the entities in conflict, when those are what travel with the error.</summary>
        public System.Collections.Generic.IEnumerable<long> ResourceIds => ConflictData as System.Collections.Generic.IEnumerable<long>;
    }
}
