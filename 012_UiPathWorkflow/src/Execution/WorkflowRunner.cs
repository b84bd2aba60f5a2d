/*
 * Starts workflow jobs through a duplex proxy from ServiceFactory and turns the proxy's
 * completion, log and service-closed callbacks into the InvokeStarted, InvokeCompleted and
 * LogReceived events. IsRunning and WorkflowId track the current job: StartJob sets both, while
 * completion, service error and cancel clear them. Completion is raised at most once per run,
 * because each path that raises it first checks that IsRunning is still true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UiPath.Models;

namespace UiPath.Workflow.Execution
{
    public class WorkflowRunner
    {
        public event EventHandler<InvokeCompletedArgs> InvokeCompleted;
        public event EventHandler InvokeStarted;
        public event EventHandler<LogEventArgs> LogReceived;

        protected Guid WorkflowId { get; set; }
        public bool IsRunning { get; protected set; }
        protected UiPathDuplexProxy Proxy { get; set; }

        /// <summary>
        /// The subscriptions made here are removed by WorkflowDebugger.Dispose.
        /// </summary>
        public WorkflowRunner()
        {
            Proxy = ServiceFactory.Instance.GetDuplexProxy();
            Proxy.JobCompleted += Proxy_OnInvokeCompleted;
            Proxy.LogReceived += EmitLogEvent;
            ServiceFactory.Instance.OnServiceClosed += OnServiceError;
        }

        protected void EmitLogEvent(object sender, LogEventArgs message)
        {
            LogReceived?.Invoke(sender, message);
        }

        /// <summary>
        /// Runs a non-debug job with Trace log level, no extension entries, and zero retries and
        /// log size.
        /// </summary>
        public virtual void Run(string workflowFilePath, string projectName)
        {
            var job = new JobModel
            {
                WorkflowFile = new WorkflowFileInfo(workflowFilePath),
                Type = JobType.User,
                ProjectName = projectName,
                Debug = false,
                ClientLogsOnly = true,
                Extension = new Dictionary<string, object>()
            };
            var executionSettings = new SettingsDictionary();
            executionSettings.Add(ExecSetting.LogLevel.ToString(), LogLevel.Trace.ToString());
            executionSettings.Add(ExecSetting.DisableSaveLogInServer.ToString(), false);
            executionSettings.Add(ExecSetting.IsProvisionMode.ToString(), false);
            executionSettings.Add(ExecSetting.RetryNumber.ToString(), 0);
            executionSettings.Add(ExecSetting.RetryInterval.ToString(), 0);
            executionSettings.Add(ExecSetting.RobotLogSize.ToString(), 0);
            job.ExecutionSettings = executionSettings;

            StartJob(job);
        }

        /// <summary>
        /// WorkflowId comes from the proxy before IsRunning is set and InvokeStarted is raised, so
        /// handlers can already use the running state.
        /// </summary>
        protected void StartJob(JobModel job)
        {
            WorkflowId = Proxy.StartJob(job);
            IsRunning = true;
            InvokeStarted(this, new EventArgs());
        }

        /// <summary>
        /// Turns a closed service into a completion that carries the exception; WorkflowId is left
        /// as it was.
        /// </summary>
        protected virtual void OnServiceError(Exception exception = null)
        {
            if (!IsRunning)
            {
                return;
            }

            InvokeCompleted?.Invoke(this, new InvokeCompletedArgs { Error = exception });
            IsRunning = false;
        }

        /// <summary>
        /// The finally clears WorkflowId on every path, including the early return. If the proxy
        /// call throws, the error is traced and a running job is reported complete with a generic
        /// error, so callers still get a completion.
        /// </summary>
        public virtual void CancelAsync()
        {
            try
            {
                if (WorkflowId == Guid.Empty)
                {
                    return;
                }
                Proxy.CancelJob(WorkflowId.ToString());
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                if (InvokeCompleted != null && IsRunning)
                {
                    InvokeCompleted(this, new InvokeCompletedArgs { Error = new Exception("Service could not be reached.")});
                }

                IsRunning = false;
            }
            finally
            {
                WorkflowId = Guid.Empty;
            }
        }

        public bool IsServiceAlive()
        {
            if (Proxy == null)
                return false;

            return Proxy.IsAlive();
        }

        protected void Proxy_OnInvokeCompleted(object sender, InvokeCompletedArgs invokeCompleted)
        {
            OnInvokeCompleted(invokeCompleted);
        }

        /// <summary>
        /// Clears the running state before raising the event, so handlers see the job as finished
        /// and a second completion for the same run is ignored.
        /// </summary>
        protected virtual void OnInvokeCompleted(InvokeCompletedArgs e)
        {
            if (!IsRunning)
            {
                return;
            }

            IsRunning = false;
            WorkflowId = Guid.Empty;
            InvokeCompleted?.Invoke(this, e);
        }
    }
}
