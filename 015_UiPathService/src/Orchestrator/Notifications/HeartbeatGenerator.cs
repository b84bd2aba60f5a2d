using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Service.Core;
using static UiPath.Service.Messages.Robot;
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Orchestrator.Models;
using UiPath.Service.Utils;

namespace UiPath.Service.Orchestrator.Notifications
{
    /// <summary>
    /// Responsible for sending Heartbeat requests at a specific interval.
    /// </summary>
    internal class HeartbeatGenerator
    {
        private readonly IMessageDispatcher _dispatcher;
        private readonly IOrchestratorClient _clientApi;

        private Task _taskPolling;
        /// <summary>
        /// Cancelling this source ends the polling loop; it is never recreated, so the generator
        /// cannot be restarted after Shutdown.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Auto-reset: several Set calls before the loop waits collapse into one wake-up, so each
        /// wake must drain everything pending.
        /// </summary>
        private readonly AutoResetEvent _signalHeartbeatEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _signalJobStateEvent = new AutoResetEvent(false);

        /// <summary>
        /// Job state updates wait here until the polling loop drains and submits them in one call.
        /// </summary>
        private readonly ConcurrentQueue<HeartbeatData> _jobsStateQueue = new ConcurrentQueue<HeartbeatData>();
        /// <summary>
        /// Drained job state updates kept until a submission succeeds; used only by the polling loop.
        /// </summary>
        private readonly Dictionary<Guid, HeartbeatData> _unsentJobStates = new Dictionary<Guid, HeartbeatData>();
        /// <summary>
        /// Keys of jobs that reached a final state; later non-final updates for them are dropped so
        /// a late report cannot revive a finished job. The set only grows.
        /// </summary>
        private readonly HashSet<Guid> _finalizedJobsKey = new HashSet<Guid>();
        private readonly object _syncFinalizedJobs = new object();


        public HeartbeatGenerator(IMessageDispatcher dispatcher, IOrchestratorClient clientApi)
        {
            _dispatcher = dispatcher;
            _clientApi = clientApi;
        }

        /// <summary>
        /// Init and start polling.
        /// </summary>
        public Task Init()
        {
            // Init may run only once per instance.
            if (_taskPolling != null)
                throw new NotSupportedException("Polling already started!");

            // 30 secs polling
            var pollingRate = 30 * 1000;
            StartPolling(pollingRate);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Stops polling and cleanup.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        public Task Shutdown()
        {
            // if was never start, return completed task
            if (_taskPolling == null)
                return Task.FromResult(0);
            
            _cts.Cancel();
            // The returned task completes when the polling loop observes cancellation and exits.
            return _taskPolling;
        }

        /// <summary>
        /// Signal status update - force heartbeat report now.
        /// </summary>
        public void SignalStatusUpdate()
        {
            _signalHeartbeatEvent.Set();
        }

        public async Task UpdateJobState(Guid jobKey, Guid processKey, UiPath.Models.JobStatus jobStatus)
        {
            // check license release
            if (jobStatus.ExecutionStatus.IsFinalState())
            {
                // Sent before the finalized-jobs check, so a duplicate final update dispatches
                // this message again.
                await _dispatcher.DispatchMessage(new CheckLicenseForReleaseMsg(jobStatus.ExecutingRobotId), default(CancellationToken));
            }

            // UpdateJobState can run concurrently; the check and the add must be atomic against
            // each other.
            lock (_syncFinalizedJobs)
            {
                // job was finalized
                if (jobStatus.ExecutionStatus.IsFinalState() == false && _finalizedJobsKey.Contains(jobKey))
                    return;

                if (jobStatus.ExecutionStatus.IsFinalState())
                    _finalizedJobsKey.Add(jobKey);
            }
          
            var heartbeatData = new HeartbeatData(jobKey, jobStatus.ExecutingRobotId, processKey, jobStatus.ExecutionStatus, jobStatus.AdditionalInfo);

            // Final states are always enqueued, even when repeated for a job already in the set.
            _jobsStateQueue.Enqueue(heartbeatData);

            // force heartbeat report
            _signalJobStateEvent.Set();
        }

        private async Task SubmitJobStateAsync()
        {
            // read all messages from queue and perform atomic update
            try
            {
                // remove old status updates by job key ( perform state update )
                // Later entries overwrite earlier ones, so only the last queued state per job is
                // sent; e.g. Running then Successful for one job sends just Successful.
                while (_jobsStateQueue.TryDequeue(out var jobUpdate))
                    _unsentJobStates[jobUpdate.JobKey] = jobUpdate;

                // Nothing queued, so no request is made.
                if (_unsentJobStates.Count == 0)
                    return;

                // submit
                await _clientApi.SubmitJobStateAsync(_unsentJobStates.Values, _cts.Token);
                _unsentJobStates.Clear();
            }
            catch (Exception err)
            {
                // ignore
                Trace.TraceError("SubmitJobState failed, err: " + err);
            }
        }

        /// <summary>
        /// Asks the dispatcher for current robot statuses, reports them and dispatches the returned
        /// commands for processing.
        /// </summary>
        private async Task SubmitHeartbeatAsync()
        {
            try
            {
                var robotsStatusMsg = new RobotsStatusMsg();
                await _dispatcher.DispatchMessage(robotsStatusMsg, default(CancellationToken));

                // No robots reported means no heartbeat request and no commands this round.
                if (robotsStatusMsg.Response == null || robotsStatusMsg.Response.Count() == 0)
                    return;

                // Each status is mapped through StateUtils, which throws on unmapped states; that
                // exception is caught below and the whole heartbeat is skipped.
                var commands = await _clientApi.SubmitHeartbeatAsync(
                    robotsStatusMsg.Response.Select(sts => new HeartbeatData(sts)), _cts.Token);

                var processCmdMsg = new NotificationProcessor.ProcessCommandsMsg(commands);
                await _dispatcher.DispatchMessage(processCmdMsg, default(CancellationToken));
            }
            catch (Exception err)
            {
                // ignore
                Trace.TraceError("SubmitHeartbeat failed, err: " + err);
            }
        }
        
        private void StartPolling(int periodMs)
        {
            var ct = _cts.Token;
            _taskPolling = Task.Run(async () =>
            {
                // Uses local time; a clock change shifts the next heartbeat and can make the
                // elapsed time negative, which only delays it.
                var lastHeartbeatTime = DateTime.Now;
                var timeoutHeartbeat = periodMs;
               
                while (true)
                {
                    // Order matters: WaitAny returns the lowest signalled index, so cancellation
                    // wins over pending signals.
                    var waitHandles = new WaitHandle[] {ct.WaitHandle, _signalJobStateEvent, _signalHeartbeatEvent};
                    try
                    {
                        // send heartbeat on signal, otherwise on timeout interval
                        var signal = WaitHandle.WaitAny(waitHandles, timeoutHeartbeat);

                        // stopped, return
                        if (signal == Array.IndexOf(waitHandles, ct.WaitHandle))
                            break;

                        // submit job state
                        if (signal == Array.IndexOf(waitHandles, _signalJobStateEvent) || _unsentJobStates.Count > 0)
                            await SubmitJobStateAsync();


                        // force heartbeat or hearbeat timeout received
                        var msFromLastHeartbeat = (int) (DateTime.Now - lastHeartbeatTime).TotalMilliseconds;
                        // A job-state wake-up only sends a heartbeat if the full period has
                        // passed, otherwise the wait shrinks to the remainder; e.g. a signal at
                        // 12000 ms waits 18000 ms more.
                        if (signal == Array.IndexOf(waitHandles, _signalHeartbeatEvent) || msFromLastHeartbeat >= periodMs)
                        {
                            await SubmitHeartbeatAsync();

                            lastHeartbeatTime = DateTime.Now;
                            timeoutHeartbeat = periodMs;
                        }
                        else
                        {
                            // remaining time to send next hearbeat
                            timeoutHeartbeat = periodMs - msFromLastHeartbeat;
                        }
                    }
                    catch( Exception err)
                    {
                        // continue anyway
                        Trace.TraceError("Polling error : " + err.Message);
                    }
                }
            }, ct);
        }


    }

}
