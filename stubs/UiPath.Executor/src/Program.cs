// Stands in for the robot's workflow executor, a separate program that runs a job's workflow with
// Windows Workflow Foundation (not in the repository, and WF4 is absent from Mono). Started by the
// service with the executor id on its command line, it connects back through ExecutorService,
// reads its job, logs its start and end (as log records), reports one tracking record (where a
// debug job waits to be resumed or stopped) and the job's completion. It cannot run the
// workflow: a job whose workflow file (or installed package folder) is missing faults, any other completes and hands its input
// arguments back as its output.
using System;
using System.Activities;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using UiPath.Models;
using UiPath.Models.Logging;
using UiPath.Shared;

namespace UiPath.Executor
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal class ExecutorCallback : IExecutorContractCallback
    {
        public readonly ManualResetEventSlim Resumed = new ManualResetEventSlim();
        public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();

        public void OnInvokeJob(string jobInfo)
        {
        }

        public void OnResumeJob() => Resumed.Set();

        public void OnStopInstance(bool kill = true) => Stopped.Set();
    }

    internal static class Program
    {
        /// <summary>
        /// A log line as the executor's trace listener writes it: the JSON record its clients and the
        /// server read.
        /// </summary>
        private static string Record(string text) => new JsonLogFormatter().Format(new JsonLogProcessor().ProcessLog(text, TraceEventType.Information, null));

        private static int Main(string[] args)
        {
            if (args.Length == 0 || !Guid.TryParse(args[0], out var executorId))
            {
                Console.Error.WriteLine("Usage: UiPath.Executor <executor id> [trace level]");
                return 2;
            }

            var callback = new ExecutorCallback();
            var factory = new DuplexChannelFactory<IExecutorContract>(new InstanceContext(callback), UiPath.Service.RobotService.ExecutorEndpoint());
            var service = factory.CreateChannel();
            try
            {
                var jobInfo = service.Available(executorId, Process.GetCurrentProcess().Id, 0);
                var job = jobInfo == null ? null : JsonParser.SimpleDeserializeObject<JobModel>(jobInfo);
                if (job == null)
                {
                    Console.Error.WriteLine($"No job for executor {executorId}");
                    return 1;
                }

                var file = job.WorkflowFile?.FullPath ?? job.WorkflowFile?.Directory;
                service.OnLogMessage(executorId, Record($"{job.ProjectName ?? Path.GetFileNameWithoutExtension(file)} execution started"));
                var result = new InvokeCompletedArgs { Token = executorId, WorkflowFile = file, ProcessName = job.ProjectName };
                if (file != null && !File.Exists(file) && !Directory.Exists(file))
                {
                    result.State = ActivityInstanceState.Faulted;
                    result.Error = new FileNotFoundException("Workflow file not found", file);
                }
                else
                {
                    var record = new TrackRecord
                    {
                        TrackingInstaceId = executorId,
                        EventTime = DateTime.Now,
                        ActivityName = Path.GetFileNameWithoutExtension(file) ?? job.ProjectName,
                        State = "Executing",
                        WorkflowFilePath = file
                    };
                    // A client that takes the record holds the job there, and a debug job waits
                    // there for its debugger, until it is resumed or stopped.
                    if (service.TrackReceived(JsonParser.SerializeObject(record)) || job.Debug)
                    {
                        WaitHandle.WaitAny(new[] { callback.Resumed.WaitHandle, callback.Stopped.WaitHandle });
                    }
                    result.State = callback.Stopped.IsSet ? ActivityInstanceState.Canceled : ActivityInstanceState.Closed;
                    result.Output = result.State == ActivityInstanceState.Closed ? job.InputArguments : null;
                }

                service.OnLogMessage(executorId, Record($"{job.ProjectName ?? Path.GetFileNameWithoutExtension(file)} execution ended: {result.State}"));
                service.JobCompleted(JsonParser.SerializeObject(result));
                // Closing a duplex session waits for the service on Mono; the process ends anyway.
                ((ICommunicationObject)service).Abort();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                ((ICommunicationObject)service).Abort();
                return 1;
            }
        }
    }
}
