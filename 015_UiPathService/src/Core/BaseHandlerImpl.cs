/*
 * Dispatches each message to a delegate chosen by the message's exact runtime type. Subclasses
 * supply the type-to-delegate map, which is built on first lookup and reused after that.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Service.Core
{
    /// <summary>
    /// A handler that routes each message type to one method; subclasses fill the routing table
    /// once, on first use.
    /// </summary>
    public abstract class BaseHandlerImpl : IMessageHandler
    {
        private Dictionary<Type, Func<IMessage, CancellationToken, Task>> _routingTable;

        private Dictionary<Type, Func<IMessage, CancellationToken, Task>> RoutingTable
        {
            get
            {
                if (_routingTable == null)
                {
                    var table = new Dictionary<Type, Func<IMessage, CancellationToken, Task>>();
                    CreateRoutingTable(table);
                    // The field is assigned only after CreateRoutingTable returns. A fill that
                    // throws leaves it null, so the next access tries again.
                    _routingTable = table;
                }
                return _routingTable;
            }
        }

        protected abstract void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable);

        public bool HasMessage(IMessage msg) => msg != null && RoutingTable.ContainsKey(msg.GetType());

        /// <summary>
        /// Lookup is by exact type, so a subtype of a registered message is not matched. A null or
        /// unregistered message throws here, while HasMessage reports the same match without
        /// throwing.
        /// </summary>
        public Task ProcessMessage(IMessage msg, CancellationToken ct) => RoutingTable[msg.GetType()](msg, ct);
    }
}
