/*
 * Immutable error payload holding a message, the error code as its integer value, and optional
 * related resource ids, which are null when omitted.
 */
using System.Collections.Generic;
using UiPath.Core.Exceptions;

namespace UiPath.WebApi.Results
{
    class ErrorResult
    {
        public ErrorResult(string message, ErrorCode errorCode, IEnumerable<long> resourceIds = null)
        {
            Message = message;
            ErrorCode = (int)errorCode;
            ResourceIds = resourceIds;
        }

        public string Message { get; }
        public int ErrorCode { get; }
        public IEnumerable<long> ResourceIds { get; }
    }
}
