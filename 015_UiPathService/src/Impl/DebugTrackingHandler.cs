/*
 * Relays debugger track events from executor jobs to their root job, and resumes executors on
 * request. Each TrackReceivedMsg pushes the reporting executor id onto a stack keyed by the root
 * job id. It then forwards the record to that root job as its execution point. A later
 * ResumeJobMsg for the root job pops the most recent executor and resumes it. Both handlers are
 * reached through the dispatcher via the routing table built below.
 */
using UiPath.Service.Core;
using UiPath.Service.Messages;
using UiPath.Service.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using static UiPath.Service.Messages.Remote;
using static UiPath.Service.Messages.Executor;
using UiPath.Models;
using UiPath.Shared;

namespace UiPath.Service.Impl
{
    class DebugTrackingHandler : BaseHandlerImpl
    {
        private readonly IJobCollection _jobCollection;
        /// <summary>
        /// Maps a root job id to its executor ids in report order, and resume is last-in-first-out:
        /// if executors A then B report under root R, the stack holds A,B and the next resume wakes
        /// B.
        /// </summary>
        private readonly Dictionary<Guid, Stack<Guid>> _trackingData = new Dictionary<Guid, Stack<Guid>>();

        public DebugTrackingHandler(IMessageDispatcher dispatcher, IJobCollection jobCollection)
        {
            _jobCollection = jobCollection;
            dispatcher.RegisterHandler(this);
        }

        public async Task OnTrackReceived(IMessage msg, CancellationToken ct)
        {
            var trackMsg = (TrackReceivedMsg)msg;
            try
            {
                TrackRecord record = trackMsg.Value.TrackData;
                Trace.TraceInformation($"Track received for instance {record.TrackingInstaceId}, activity : {record.ActivityName}");

                var executorJob = _jobCollection.GetJobFromId(trackMsg.Value.ExecutorId);
                var job = executorJob.GetRootJob();
                if (!_trackingData.ContainsKey(job.Id))
                {
                    _trackingData[job.Id] = new Stack<Guid>();
                }
                _trackingData[job.Id].Push(trackMsg.Value.ExecutorId);
                
                // The record is rewritten to carry the root job id before it is serialized, so the
                // execution point names the root job rather than the reporting executor.
                record.TrackingInstaceId = job.Id;
                var location = JsonParser.SerializeObject(record);
                trackMsg.Response = await job.SetExecutionPoint(location, ct);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Tracking error detected, reason : " + e.ToString());
                // A failed track reports false to the sender, and the exception still propagates
                // to the caller.
                trackMsg.Response = false;
                throw;
            }
        }

        private async Task OnResumeJob(IMessage msg, CancellationToken ct)
        {
            try
            {
                var jobId = ((ResumeJobMsg)msg).Value;

                if (!_trackingData.ContainsKey(jobId))
                {
                    throw new NotSupportedException($"No debugging in progress for {jobId}");
                }

                // Pop on an empty stack throws InvalidOperationException, which the catch below
                // traces and rethrows just like the unknown-job case.
                var executorId = _trackingData[jobId].Pop();
                Trace.TraceInformation($"Executor {executorId} for job {jobId} resuming..");

                var executorJob = _jobCollection.GetJobFromId(executorId);

                await executorJob.Executor.Resume(ct);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Unable to resume job, reason : "+ e.ToString());
                throw;
            }
        }

        #region Routes

        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
        {
            routingTable.Add(typeof(ResumeJobMsg), OnResumeJob);
            routingTable.Add(typeof(TrackReceivedMsg), OnTrackReceived);
        }

        #endregion
    }
}
