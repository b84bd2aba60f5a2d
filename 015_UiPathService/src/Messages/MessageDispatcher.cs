/*
 * Runs message handlers on a single processing thread that a ThreadWithAffinityContext owns. Run
 * creates the shutdown cancellation source, the thread context and a TaskFactory bound to that
 * thread's scheduler. Stop cancels, drops the handlers and disposes the thread. Run must come
 * first, because DispatchMessage, RunOnProcessingThread and ShutdownSignal throw until it has been
 * called. DispatchMessage sends a message to every registered handler that accepts it and waits
 * for all of them. The RunOnProcessingThread overloads queue any other work onto the same thread.
 */
#define TRACE 

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Service.Core;

namespace UiPath.Service.Messages
{
    internal class MessageDispatcher : IMessageDispatcher
    {
        /// <summary>
        /// When true, a dispatch made from the processing thread itself runs the handlers directly
        /// instead of queueing them on that same thread again; the parameterless constructor sets
        /// it to true.
        /// </summary>
        public bool InlineTask { get; private set; }

        /// <summary>
        /// Static, so Run, Stop and IsRunning lock across every dispatcher instance, not only this
        /// one.
        /// </summary>
        private static object _syncObject = new object();

        private ThreadWithAffinityContext _threadContext;

        private CancellationTokenSource _cts;

        private TaskFactory _taskFactory;

        /// <summary>
        /// Handlers are the dictionary keys and the values are placeholders, so registering the
        /// same handler twice still leaves one entry.
        /// </summary>
        private ConcurrentDictionary<IMessageHandler, Object> _handlers = new ConcurrentDictionary<IMessageHandler, object>();

        public MessageDispatcher()
        {
            this.InlineTask = true;
        }

        public MessageDispatcher(bool inlineTaskExecution)
        {
            this.InlineTask = inlineTaskExecution;
        }

        public IMessageDispatcher RegisterHandler(IMessageHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            _handlers[handler] = new Object();

            return this;
        }

        public IMessageDispatcher RemoveHandler(IMessageHandler handler)
        {
            object value;

            // Removing a handler that was never registered is not an error; TryRemove just returns
            // false.
            _handlers.TryRemove(handler, out value);

            return this;
        }

        public async Task DispatchMessage(IMessage msg, CancellationToken ct = default(CancellationToken))
        {
            if (msg == null)
            {
                throw new ArgumentNullException("msg");
            }

            if (!this.IsRunning)
            {
                throw new NotSupportedException("Need to call Run before processing messages");
            }

            // The handler fan-out is built as a delegate so that it can either run inline or be
            // scheduled on the processing thread below.
            Func<Task> func = async delegate ()
            {
                CancellationTokenSource msgLinkedCts = null;

                // A linked source is made only when the caller passes its own distinct token, so
                // handlers stop on either shutdown or caller cancellation; otherwise the shutdown
                // token is used alone, and the using block accepts the null.
                if (ct != CancellationToken.None && ct != _cts.Token)
                {
                    msgLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, ct);
                }

                using (msgLinkedCts)
                {
                    var taskList = new List<Task>();

                    foreach (var handler in this._handlers)
                    {
                        if (handler.Key.HasMessage(msg))
                        {
                            try
                            {
                                var task = handler.Key.ProcessMessage(msg, msgLinkedCts == null ? _cts.Token : msgLinkedCts.Token);

                                taskList.Add(task);
                            }
                            catch (Exception ex)
                            {
                                Trace.TraceError(String.Format("ProcessMessage failed for handler : {0}, ex : {1}",
                                    handler.Key.GetType(), ex.ToString()));

                                var tcs = new TaskCompletionSource<Object>();

                                tcs.SetException(ex);

                                taskList.Add(tcs.Task);
                            }
                        }
                    }                    

                    // With no accepting handlers the list is empty and this completes at once;
                    // otherwise the first fault is rethrown here.
                    await Task.WhenAll(taskList);
                }
            };

            // to avoid chaining calls on multiple thread chained stack on the processing thread
            // if we are controlling the message dispatching we are safe with an inline execution

            if (this.InlineTask && Thread.CurrentThread.ManagedThreadId == _threadContext.ThreadId)
            {
                await func();
            }
            else
            {
                // StartNew on an async delegate yields Task<Task>, and Unwrap waits for the
                // handlers rather than just their start. After shutdown is cancelled, the task is
                // cancelled instead of run.
                await Task.Factory.StartNew(func, _cts.Token, TaskCreationOptions.DenyChildAttach, this.Scheduler).Unwrap();
            }
        }

        public Task RunOnProcessingThread(Func<Task> func)
        {
            if (!this.IsRunning)
            {
                throw new NotSupportedException("Need to call Run before processing!");
            }

            // Unwrap is needed because func returns a Task; the Action and Func<T> overloads below
            // return the factory task directly.
            return _taskFactory.StartNew(func).Unwrap();
        }

        public Task<T> RunOnProcessingThread<T>(Func<Task<T>> func)
        {
            if (!this.IsRunning)
            {
                throw new NotSupportedException("Need to call Run before processing!");
            }

            return _taskFactory.StartNew(func).Unwrap();
        }

        public Task RunOnProcessingThread(Action func)
        {
            if (!this.IsRunning)
            {
                throw new NotSupportedException("Need to call Run before processing!");
            }

            return _taskFactory.StartNew(func);
        }

        public Task<T> RunOnProcessingThread<T>(Func<T> func)
        {
            if (!this.IsRunning)
            {
                throw new NotSupportedException("Need to call Run before processing!");
            }

            return _taskFactory.StartNew(func);
        }

        public CancellationToken ShutdownSignal
        {
            get
            {
                if (!this.IsRunning)
                {
                    throw new NotSupportedException("Need to call Run before calling this property!");
                }

                // Cancelled when Stop runs, so handlers and queued work can watch it to end early.
                return _cts.Token;
            }
        }

        public bool IsRunning
        {
            get
            {
                lock (_syncObject)
                {
                    return _threadContext != null;
                }
            }
        }

        public TaskScheduler Scheduler
        {
            // Null while not running. Run reads this when it builds the factory, so the thread
            // context must be created first.
            get { return this._threadContext?.Scheduler; }
        }

        public void Run()
        {
            lock (_syncObject)
            {
                if (_threadContext != null)
                {
                    throw new NotSupportedException("Dispatcher already started");
                }

                _cts = new CancellationTokenSource();

                _threadContext = new ThreadWithAffinityContext(_cts.Token, false, false);

                Trace.TraceInformation(string.Format("Dispatcher started on thread : {0}", _threadContext.ThreadId));

                // This is a process-wide static event, so Stop must unsubscribe it.
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                _taskFactory = new TaskFactory(_cts.Token, TaskCreationOptions.DenyChildAttach, TaskContinuationOptions.None, this.Scheduler);
            }
        }

        public void Stop()
        {
            lock (_syncObject)
            {
                if (_threadContext == null)
                {
                    throw new NotSupportedException("Dispatcher not starteed");
                }

                // Cancelling first signals pending and queued work before the thread context is
                // disposed.
                _cts.Cancel();

                _handlers = null;

                TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;

                _threadContext.Dispose();

                // Clearing this makes IsRunning false.
                _threadContext = null;

                Trace.TraceInformation("Dispatcher stopped");
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            StringBuilder sb = new StringBuilder("Unobserver task exception caught, details : ");

            // Flatten unwraps nested aggregates so that each inner exception is logged, separated
            // by " ; "; returning true for every one means Handle rethrows nothing.
            e.Exception.Flatten().Handle(ex =>
            {
                sb.Append(ex.ToString()).Append(" ; ");
                return true;
            });

            Trace.TraceWarning(sb.ToString());
        }
    }
}
