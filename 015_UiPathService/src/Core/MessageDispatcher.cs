/*
 * Contracts for message passing. Every message has a Guid id and may add a Value input or a
 * Response output, and a sender reads that Response after DispatchMessage completes. A dispatcher
 * keeps registered handlers, dispatches messages and runs delegates on its processing thread,
 * exposing a shutdown token. RegisterHandler and RemoveHandler return the dispatcher, so calls can
 * be chained.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Service.Core
{
    public interface IMessage
    {
        Guid Id { get; }
    }

    public interface IValueMessage<TValue> : IMessage
    {
        TValue Value { get; }
    }

    /// <summary>
    /// The out modifier makes the interface covariant, so an IResponseMessage&lt;string&gt; can be
    /// used where an IResponseMessage&lt;object&gt; is expected.
    /// </summary>
    public interface IResponseMessage<out TResponse> : IMessage
    {
        TResponse Response { get; }
    }

    public interface IMessageDispatcher
    {
        IMessageDispatcher RegisterHandler(IMessageHandler handler);
        IMessageDispatcher RemoveHandler(IMessageHandler handler);

        Task DispatchMessage(IMessage msg, CancellationToken ct = default(CancellationToken));

        Task RunOnProcessingThread(Func<Task> func);
        Task<T> RunOnProcessingThread<T>(Func<Task<T>> func);
        Task RunOnProcessingThread(Action func);
        Task<T> RunOnProcessingThread<T>(Func<T> func);
        CancellationToken ShutdownSignal { get; }
    }

    public interface IMessageHandler
    {
        Task ProcessMessage(IMessage msg, CancellationToken ct);
        bool HasMessage(IMessage msg);
    }
}
