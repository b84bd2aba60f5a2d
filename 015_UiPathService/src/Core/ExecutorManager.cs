/*
 * Runs one external executor process per job and routes what each process reports back to the
 * events target of its proxy. ExecutorManager creates an ExecutorProxy per id and keeps it in a
 * concurrent map until the process exits. The proxy launches the executable with the id and a
 * trace level as arguments. When the executor sends AvailableMsg, the manager attaches the
 * reported process id and callback channel, and the job model returned by the events target
 * becomes the reply. Completion and log reports are then matched to the proxy by executor id. The
 * events target must be set before the executor reports, because the manager's handlers
 * dereference it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models;
using static UiPath.Service.Messages.Executor;
using static UiPath.Service.Messages.Remote;

namespace UiPath.Service.Core
{
    /// <summary>
    /// One executor process. It is started with the executor id on its command line, connects back
    /// through the executor service and is reached afterwards through its callback channel.
    /// </summary>
    internal class ExecutorProxy : IExecutor
    {
        private readonly IMessageDispatcher _dispatcher;
        private readonly string _executable;
        private Process _process;
        private IExecutorContractCallback _callback;

        public ExecutorProxy(IMessageDispatcher dispatcher, string executable, Guid id)
        {
            _dispatcher = dispatcher;
            _executable = executable;
            Id = id;
        }

        /// <summary>
        /// Stays IntPtr.Zero until Start has created the process.
        /// </summary>
        public IntPtr Handle => _process?.Handle ?? IntPtr.Zero;
        public Guid Id { get; }
        public int ProcessId { get; private set; }
        public IExecutorEvents Events { get; private set; }
        public event Action<ExecutorProxy> Closed;

        public void SetTargetEventHandler(IExecutorEvents target) => Events = target;

        public void Start(ExecutionInfo info)
        {
            // The TracingLevel execution setting is used when present, otherwise Information. For
            // example, a setting of Verbose gives the arguments "<id> Verbose _ _".
            var traceLevel = info.executionSettings != null && info.executionSettings.TryGetValue("TracingLevel", out var level) ? level : "Information";
            _process = new Process
            {
                StartInfo = new ProcessStartInfo(_executable, $"{Id} {traceLevel} _ _") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(_executable) },
                EnableRaisingEvents = true
            };
            // Exited is raised off the processing thread. Closed runs right there and removes the
            // proxy from the manager's map, while the events target is reached only through the
            // dispatcher's processing thread. The exit code is read first through SafeExitCode,
            // which turns a failing read into -1.
            _process.Exited += (s, e) =>
            {
                var exitCode = SafeExitCode();
                Closed?.Invoke(this);
                try
                {
                    _dispatcher.RunOnProcessingThread(() => Events?.ExecutorClosed(this, exitCode));
                }
                catch (NotSupportedException)
                {
                    // The service has stopped; nobody follows the job any more.
                }
            };
            // The Exited handler is attached before Start, so an executor that dies at once is
            // still reported.
            _process.Start();
            // This starts as the id of the launched process; Attach later replaces it with the id
            // the executor reports.
            ProcessId = _process.Id;
            Trace.TraceInformation($"Executor {Id} started, process {ProcessId}");
        }

        private int SafeExitCode()
        {
            try
            {
                // ExitCode throws when no exit information is available, which is why the caller
                // gets -1 instead of an exception.
                return _process.ExitCode;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Set when the executor process reports itself available.
        /// </summary>
        public void Attach(int processId, IExecutorContractCallback callback)
        {
            ProcessId = processId;
            _callback = callback;
        }

        /// <summary>
        /// Asks the executor to stop through its channel; an executor with no channel yet, or one
        /// still running 10 seconds after a kill request, is killed.
        /// </summary>
        public void Stop(StopStrategy strategy)
        {
            // Only Kill asks the executor to kill the job; every other strategy is passed as a
            // non-kill stop request.
            var kill = strategy == StopStrategy.Kill;
            try
            {
                if (_callback == null)
                {
                    KillProcess();
                    return;
                }
                _callback.OnStopInstance(kill);
            }
            catch (Exception ex)
            {
                // If the stop request throws, the process is killed at once and no delayed kill is
                // scheduled.
                Trace.TraceWarning($"Executor {Id} stop request failed: {ex.Message}");
                KillProcess();
                return;
            }
            if (kill)
            {
                // The delayed kill is not awaited. If the executor has already exited by then,
                // KillProcess finds HasExited true and does nothing.
                Task.Delay(10000).ContinueWith(_ => KillProcess());
            }
        }

        private void KillProcess()
        {
            try
            {
                // Kill can still fail if the process ends between the check and the call; the
                // catch logs that instead of failing the caller.
                if (_process != null && !_process.HasExited)
                {
                    _process.Kill();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Executor {Id} kill failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The resume request goes over the channel synchronously, so the returned task is already
        /// complete and the token is never read. Before Attach this throws
        /// InvalidOperationException.
        /// </summary>
        public Task Resume(CancellationToken ct)
        {
            (_callback ?? throw new InvalidOperationException($"Executor {Id} is not connected")).OnResumeJob();
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// Spawns executors and routes what each executor reports to the events target of its
    /// executor.
    /// </summary>
    internal class ExecutorManager : BaseHandlerImpl, IExecutorFactory
    {
        private readonly IMessageDispatcher _dispatcher;
        private readonly ConcurrentDictionary<Guid, ExecutorProxy> _executors = new ConcurrentDictionary<Guid, ExecutorProxy>();

        public ExecutorManager(IMessageDispatcher dispatcher, string executorPath)
        {
            _dispatcher = dispatcher;
            ExecutorPath = executorPath;
            dispatcher.RegisterHandler(this);
        }

        public string ExecutorPath { get; }

        public IExecutor SpawnNewExecutor(Guid executorId)
        {
            var executor = new ExecutorProxy(_dispatcher, ExecutorPath, executorId);
            // The proxy removes itself when its process exits. After that, availability and
            // completion reports for that id fail in Find, and its log messages are dropped.
            executor.Closed += e => _executors.TryRemove(e.Id, out _);
            // Assigning through the indexer replaces any earlier proxy with the same id rather
            // than throwing.
            _executors[executorId] = executor;
            return executor;
        }

        private ExecutorProxy Find(Guid executorId)
            => _executors.TryGetValue(executorId, out var executor) ? executor : throw new InvalidOperationException($"Unknown executor {executorId}");

        private async Task OnAvailable(IMessage message, CancellationToken ct)
        {
            var msg = (AvailableMsg)message;
            var executor = Find(msg.Value.ExecutorId);
            // Attach runs before the events target is asked, so Stop and Resume can already use
            // the channel while the job is being handed out.
            executor.Attach(msg.Value.ProcessId, msg.Callback);
            // The response is the job model for the executor to run; a null from the events target
            // tells it there is nothing to run.
            msg.Response = await executor.Events.ExecutorAvailable(executor, ct);
        }

        private Task OnJobCompleted(IMessage message, CancellationToken ct)
        {
            var msg = (JobCompletedMsg)message;
            var executor = Find(msg.Value.ExecutorId);
            return executor.Events.ExecutorCompleted(executor, msg.Value.CompletedState, msg.Value.ExecutionResult, msg.Value.ExecutionMessage, ct);
        }

        private Task OnExecutorLog(IMessage message, CancellationToken ct)
        {
            var msg = (ExecutorLogMsg)message;
            // Unlike the other handlers, an unknown id is ignored here rather than thrown.
            if (_executors.TryGetValue(msg.ExecutorId, out var executor))
            {
                executor.Events.ExecutorLogMessage(executor, msg.Value);
            }
            return Task.FromResult(0);
        }

        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
        {
            routingTable.Add(typeof(AvailableMsg), OnAvailable);
            routingTable.Add(typeof(JobCompletedMsg), OnJobCompleted);
            routingTable.Add(typeof(ExecutorLogMsg), OnExecutorLog);
        }
    }
}
