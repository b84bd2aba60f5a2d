/*
 * Contracts for executors. A factory spawns an executor for a given Guid. The executor starts from
 * an ExecutionInfo, stops with a StopStrategy or resumes asynchronously, and reports to the
 * IExecutorEvents target set on it. That target answers ExecutorAvailable with a JobModel task and
 * receives completion, close and log notifications.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Core;
using UiPath.Models;
using static UiPath.Service.Messages.Remote;

namespace UiPath.Service.Core
{

    internal interface IExecutor
    {
        IntPtr Handle { get; }
        Guid Id { get; }
        int ProcessId { get; }

        void SetTargetEventHandler(IExecutorEvents target);
        void Start(ExecutionInfo info);
        void Stop(StopStrategy strategy);
        Task Resume(CancellationToken ct);
    }

    /// <summary>
    /// A mutable struct with public fields: a copy is independent, so setting a field on a copy
    /// does not change the original.
    /// </summary>
    internal struct ExecutionInfo
    {
        public ExecutionType executionType;
        public UserIdentity executorIdentity;
        public SettingsDictionary executionSettings;
    };

    internal interface IExecutorEvents
    {
        // requests
        Task<JobModel> ExecutorAvailable(IExecutor sender, CancellationToken ct);

        // notifications

        Task ExecutorCompleted(IExecutor sender, ExecutionStatus completedStatus,
            string serializedResponse, string executionMessage, CancellationToken ct);

        void ExecutorClosed(IExecutor sender, int exitCode, string exitMessage = null);

        void ExecutorLogMessage(IExecutor sender, string logMessage);
        
    }

    internal interface IExecutorFactory
    {
        IExecutor SpawnNewExecutor(Guid executorId);
    }
}
