/*
 * Runs tasks on one dedicated thread. The constructor starts that thread, which installs an
 * AffinitySynchronizationContext and then drains a blocking queue, running each task through the
 * AffinityScheduler. The scheduler's QueueTask and the context's Post and Send all feed that same
 * queue, so continuations captured on the thread come back to it. Dispose stops further adds and
 * waits up to five seconds for the queued work to finish. Cancelling the constructor's token ends
 * the loop at once, and any tasks still queued then never run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Service.Core
{
    /// <summary>
    /// One dedicated thread that runs every task queued to its Scheduler; its synchronization
    /// context brings awaits in that code back to the same thread.
    /// </summary>
    internal sealed class ThreadWithAffinityContext : IDisposable
    {
        /// <summary>
        /// Filled by Queue from any thread and drained only by Run on the dedicated thread;
        /// CompleteAdding in Dispose ends the drain once it is empty.
        /// </summary>
        private readonly BlockingCollection<Task> _queue = new BlockingCollection<Task>();
        private readonly CancellationToken _ct;
        private readonly Thread _thread;

        public ThreadWithAffinityContext(CancellationToken ct, bool staThread, bool background)
        {
            _ct = ct;
            // Assigned before the thread starts, since Run casts Scheduler to execute each task it
            // takes.
            Scheduler = new AffinityScheduler(this);
            _thread = new Thread(Run) { IsBackground = background, Name = "Dispatcher" };
            if (staThread)
            {
                // Apartment state can only be set before Start, which is why this comes first.
                _thread.SetApartmentState(ApartmentState.STA);
            }
            _thread.Start();
        }

        public int ThreadId => _thread.ManagedThreadId;

        public TaskScheduler Scheduler { get; }

        private void Run()
        {
            // Installed only on this thread, so code here that awaits captures this context and
            // its continuations are posted back into the queue.
            SynchronizationContext.SetSynchronizationContext(new AffinitySynchronizationContext(this));
            try
            {
                // Blocks while the queue is empty. It ends normally after CompleteAdding once the
                // queue is drained, or throws OperationCanceledException when _ct is cancelled;
                // the catch swallows that so the thread exits quietly.
                foreach (var task in _queue.GetConsumingEnumerable(_ct))
                {
                    ((AffinityScheduler)Scheduler).Execute(task);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void Queue(Task task)
        {
            try
            {
                _queue.Add(task);
            }
            catch (InvalidOperationException)
            {
                // Added after Dispose: the thread is gone, so the task never runs.
            }
        }

        public void Dispose()
        {
            // Lets Run finish the tasks already queued and then leave its loop.
            _queue.CompleteAdding();
            // Joining from the dispatcher thread would wait on itself, so a Dispose called from a
            // task running there returns at once.
            if (Thread.CurrentThread != _thread)
            {
                _thread.Join(TimeSpan.FromSeconds(5));
            }
        }

        private sealed class AffinityScheduler : TaskScheduler
        {
            private readonly ThreadWithAffinityContext _owner;

            public AffinityScheduler(ThreadWithAffinityContext owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Tells the task framework that tasks under this scheduler never run in parallel.
            /// </summary>
            public override int MaximumConcurrencyLevel => 1;

            public void Execute(Task task) => TryExecuteTask(task);

            protected override void QueueTask(Task task) => _owner.Queue(task);

            /// <summary>
            /// Inlining is allowed only on the dedicated thread; elsewhere returning false leaves
            /// the task to run from the queue.
            /// </summary>
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
                => Thread.CurrentThread == _owner._thread && TryExecuteTask(task);

            /// <summary>
            /// A snapshot of the tasks Run has not yet taken, for debugger views.
            /// </summary>
            protected override IEnumerable<Task> GetScheduledTasks() => _owner._queue.ToArray();
        }

        private sealed class AffinitySynchronizationContext : SynchronizationContext
        {
            private readonly ThreadWithAffinityContext _owner;

            public AffinitySynchronizationContext(ThreadWithAffinityContext owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// The callback becomes a task on the scheduler, so it lands in the queue and runs
            /// later on the dedicated thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
                => Task.Factory.StartNew(() => d(state), CancellationToken.None, TaskCreationOptions.None, _owner.Scheduler);

            public override void Send(SendOrPostCallback d, object state)
            {
                // On the dedicated thread the callback runs inline, because waiting for a queued
                // task there would block the only thread that could run it.
                if (Thread.CurrentThread == _owner._thread)
                    d(state);
                else
                    Task.Factory.StartNew(() => d(state), CancellationToken.None, TaskCreationOptions.None, _owner.Scheduler).Wait();
            }

            /// <summary>
            /// Returns the same instance, since every copy would target the same thread anyway.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
