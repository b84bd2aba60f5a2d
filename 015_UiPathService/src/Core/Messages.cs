using System;
using System.Security.Principal;

namespace UiPath.Service.Core
{
    /// <summary>
    /// A message carrying one value; every instance gets a fresh Id.
    /// </summary>
    public class ValueMessage<TValue> : IValueMessage<TValue>
    {
        public ValueMessage(TValue value)
        {
            Id = Guid.NewGuid();
            Value = value;
        }

        public Guid Id { get; private set; }

        public TValue Value { get; set; }
    }

    /// <summary>
    /// A message sent on behalf of a client; Identity is null when the caller's Windows identity
    /// is unknown.
    /// </summary>
    public class ClientMessage : IMessage
    {
        public ClientMessage(WindowsIdentity identity)
        {
            Id = Guid.NewGuid();
            Identity = identity;
        }

        public Guid Id { get; private set; }

        public WindowsIdentity Identity { get; private set; }
    }

    public class ClientValueMessage<TValue> : ValueMessage<TValue>
    {
        public ClientValueMessage(TValue value, WindowsIdentity identity) : base(value)
        {
            Identity = identity;
        }

        public WindowsIdentity Identity { get; private set; }
    }

    /// <summary>
    /// A message with no input; the handler fills Response.
    /// </summary>
    public class ResponseMessage<TResponse> : IResponseMessage<TResponse>
    {
        public ResponseMessage()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public TResponse Response { get; set; }
    }
}
