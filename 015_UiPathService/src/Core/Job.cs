/*
 * Contracts for the job model. A job ties its JobModel definition to a robot, an executor, a
 * parent and its children, and reports status changes to the IJobEvents target given through
 * SetTargetEventHandler. SetExecutionPoint takes tracking data as a string and returns a bool
 * task. A status container records and returns a JobStatus for each job id, and a job collection
 * finds jobs by id and enumerates the top-level ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Core;
using UiPath.Models;

namespace UiPath.Service.Core
{
    internal interface IJobEvents
    {
        void OnJobStatusChanged(IJob sender);
    }

    internal interface IJobStatusContainer
    {
        void TrackJobStatus(Guid jobId, JobStatus newStatus);
        JobStatus GetJobStatus(Guid jobId);
    }

    internal interface IJobCollection
    {
        IJob GetJobFromId(Guid jobId);
        IEnumerator<IJob> GetTopLevelJobs();
    }

    internal interface IJob
    {
        Guid Id { get; }
        JobModel JobDefinition { get; }
        IJob Parent { get; }
        IRobot Robot { get; }
        IEnumerable<IJob> Children { get; }
        ExecutionStatus Status { get; }
        IExecutor Executor { get; }

        Task<bool> SetExecutionPoint(string trackingData, CancellationToken ct);
        void SetTargetEventHandler(IJobEvents target);
    }
}
