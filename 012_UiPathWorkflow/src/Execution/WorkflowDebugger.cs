/*
 * Debug runner that pauses and resumes a job according to tracking records from the service proxy.
 * Each record first passes ShouldTrackRecord. A record from a different file then starts a
 * workflow switch; any other record goes to TrackReceived, whose bool is returned to the proxy and
 * is true in the cases that wait for a timer or for the user. DebugOptions carries the mode:
 * Break, Next, StepOver and Continue change it, and Continue, Next and StepOver also resume the
 * job. The 500 ms switch timer re-evaluates the stored record after a file switch, while the
 * options' slow-execution timer calls Continue.
 */
using System;
using System.Timers;
using System.Windows.Input;
using UiPath.Models;

using Timer = System.Timers.Timer;

namespace UiPath.Workflow.Execution
{
    public sealed class WorkflowDebugger : WorkflowRunner, IDisposable
    {
        private readonly Timer _switchTimer;

        /// <summary>
        /// The last record that passed the filter; the switch timer replays it.
        /// </summary>
        private TrackRecord _currentRecord;
        private string _currentDebuggingFilePath;
        /// <summary>
        /// Set when the previous record was Faulted; records are then withheld from
        /// OnRecordReceived until the next Executing one.
        /// </summary>
        private bool _faulted;

        internal delegate bool TrackReceivedHandler(TrackRecord record);

        /// <summary>
        /// Handlers return true to request a pause at an Executing record.
        /// </summary>
        internal event TrackReceivedHandler OnRecordReceived;
        internal event EventHandler<string> SwitchWorkflow;

        public DebugOptions Options { get; private set; }

        public WorkflowDebugger()
        {
            Proxy.TrackReceived += Proxy_OnTrackReceived;

            Options = new DebugOptions();
            Options.OnContinue += OnContinueExecution;

            // Delay between raising SwitchWorkflow and evaluating the record that caused it.
            _switchTimer = new Timer(500); // .5 seconds
            _switchTimer.Elapsed += SwitchTimer_Elapsed;
        }

        /// <summary>
        /// Like the base Run, but uses the options' extension and log level and sets Debug; if
        /// starting fails, the options are reset before the exception propagates.
        /// </summary>
        public override void Run(string workflowFilePath, string projectName)
        {
            _currentDebuggingFilePath = workflowFilePath;
            _faulted = false;

            try
            {
                var job = new JobModel
                {
                    WorkflowFile = new WorkflowFileInfo(workflowFilePath),
                    Type = JobType.User,
                    Extension = Options.GetExtension(),
                    ProjectName = projectName,
                    Debug = true,
                    ClientLogsOnly = true
                };
                var executionSettings =
                    new SettingsDictionary();
                executionSettings.Add(ExecSetting.LogLevel.ToString(), Options.ExecutionLogLevel.ToString());
                executionSettings.Add(ExecSetting.DisableSaveLogInServer.ToString(), false);
                executionSettings.Add(ExecSetting.IsProvisionMode.ToString(), false);
                executionSettings.Add(ExecSetting.RetryNumber.ToString(), 0);
                executionSettings.Add(ExecSetting.RetryInterval.ToString(), 0);
                executionSettings.Add(ExecSetting.RobotLogSize.ToString(), 0);
                job.ExecutionSettings = executionSettings;

                StartJob(job);
            }
            catch
            {
                ResetOptions();
                throw;
            }
        }

        /// <summary>
        /// A record from another file raises SwitchWorkflow, stores the new path and returns true,
        /// leaving TrackReceived to the switch timer 500 ms later; records from the current file
        /// are handled at once.
        /// </summary>
        private bool Proxy_OnTrackReceived(TrackRecord record)
        {
            if (!ShouldTrackRecord(record))
            {
                return false;
            }

            _currentRecord = record;

            if (record.WorkflowFilePath != _currentDebuggingFilePath)
            {
                SwitchWorkflow(this, record.WorkflowFilePath);
                _switchTimer.Start();
                _currentDebuggingFilePath = record.WorkflowFilePath;
                return true;
            }

            return TrackReceived(record);
        }

        /// <summary>
        /// Replays the stored record. If it does not ask for a pause and the run is not in step
        /// mode, a step-over resumes directly so IsStepOver is kept, while any other mode goes
        /// through Continue.
        /// </summary>
        private void SwitchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _switchTimer.Stop();

            // if debugging switched, continue immediatelly; step-over resumes and keeps its mode
            if (!TrackReceived(_currentRecord) && !Options.IsByStep)
            {
                if (Options.IsStepOver)
                {
                    Proxy.ResumeJob(WorkflowId.ToString());
                }
                else
                {
                    Continue();
                }
            }
        }

        /// <summary>
        /// Example: in step-over mode, an Executing record calls Options.Break, so IsByStep becomes
        /// true and the method returns true; a record in any other state returns false with
        /// CanBreak cleared. Outside step-over, a record goes to OnRecordReceived unless the run is
        /// faulted, and a true reply on an Executing record switches to step mode.
        /// </summary>
        private bool TrackReceived(TrackRecord record)
        {
            _currentDebuggingFilePath = record.WorkflowFilePath;

            if (Options.IsStepOver)
            {
                if (record.State == "Executing")
                {
                    // break at the first activity
                    Options.Break();
                }
                else
                {
                    Options.CanBreak = false;
                    CommandManager.InvalidateRequerySuggested();
                    return false;
                }
            }

            // After a fault, records are skipped until the next Executing one, which clears the
            // flag and is reported.
            if (_faulted && record.State == "Executing")
            {
                // if last activity raised error, stop on the next executing activity (probably a catch block)
                _faulted = false;
            }

            string state = record.State;
            if (!_faulted)
            {
                bool byStepChanged = OnRecordReceived(record);
                if (state != null && state.Equals("Executing") && byStepChanged)
                {
                    Options.IsByStep = true;
                }
            }

            _faulted = record.State == "Faulted";
            // suppress the record, but trigger querying if needed
            if (record.RecordType == typeof(System.Activities.Tracking.CustomTrackingRecord).AssemblyQualifiedName)
            {
                // Custom tracking records have already reached the handlers above, but they never
                // pause.
                return false;
            }

            // Slow execution pauses on each ordinary record and lets the options timer resume it
            // through Continue; faulted and canceled records are not delayed.
            if (!Options.IsByStep && !_faulted && record.State != "Canceled" && Options.IsSlowExecution)
            {
                Options.StartTimer();
                return true;
            }

            // While pausing, the break command is disabled and WPF is told to requery command
            // states.
            if (Options.IsByStep)
            {
                Options.CanBreak = false;
                CommandManager.InvalidateRequerySuggested();
            }
            return Options.IsByStep;
        }

        /// <summary>
        /// The options are reset even when no job is running.
        /// </summary>
        public override void CancelAsync()
        {
            Options.Reset();
            if (WorkflowId == Guid.Empty)
                return;

            base.CancelAsync();
        }

        /// <summary>
        /// Only changes the mode; the pause takes effect when the next record reaches
        /// TrackReceived.
        /// </summary>
        public void Break()
        {
            if (WorkflowId == Guid.Empty)
                return;

            Options.Break();
        }

        /// <summary>
        /// Ignored without a job. Starts the slow-execution timer when that mode is on, then
        /// switches the options to running and resumes the job.
        /// </summary>
        public void Continue()
        {
            if (WorkflowId == Guid.Empty)
                return;

            if (Options.IsSlowExecution)
            {
                Options.StartTimer();
            }

            Options.Continue();
            Proxy.ResumeJob(WorkflowId.ToString());
        }

        /// <summary>
        /// Unlike Continue, Next and StepOver do not check WorkflowId before resuming.
        /// </summary>
        public void Next()
        {
            Options.Next();
            Proxy.ResumeJob(WorkflowId.ToString());
        }

        public void StepOver()
        {
            Options.StepOver();
            Proxy.ResumeJob(WorkflowId.ToString());
        }

        /// <summary>
        /// The options are reset before the base method, which returns early when not running, so
        /// the reset happens either way.
        /// </summary>
        protected override void OnInvokeCompleted(InvokeCompletedArgs e)
        {
            ResetOptions();
            base.OnInvokeCompleted(e);
        }

        protected override void OnServiceError(Exception exception = null)
        {
            ResetOptions();
            base.OnServiceError(exception);
        }

        private void ResetOptions()
        {
            _currentDebuggingFilePath = null;
            Options.Reset();
        }

        private void OnContinueExecution(object sender, EventArgs e)
        {
            Continue();
        }

        /// <summary>
        /// Passes custom tracking records and activity records, except those whose type names
        /// contain the VisualBasicValue, Literal or State NoOp markers; records without an activity
        /// type name are dropped.
        /// </summary>
        private static bool ShouldTrackRecord(TrackRecord record)
        {
            if (record == null)
            {
                return false;
            }

            if (record.RecordType == typeof(System.Activities.Tracking.CustomTrackingRecord).AssemblyQualifiedName)
            {
                return true;
            }

            if ((record.ActivityTypeName != null) &&
                !record.ActivityTypeName.Contains("VisualBasicValue`") && 
                !record.ActivityTypeName.Contains("Literal`") &&
                !record.ActivityTypeName.Contains("System.Activities.Statements.State+NoOp"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Detaches from the proxy and service events, including those attached by the base
        /// constructor, then stops and frees the switch timer.
        /// </summary>
        public void Dispose()
        {
            Proxy.TrackReceived -= Proxy_OnTrackReceived;
            Proxy.JobCompleted -= Proxy_OnInvokeCompleted;
            Proxy.LogReceived -= EmitLogEvent;
            ServiceFactory.Instance.OnServiceClosed -= OnServiceError;

            if (_switchTimer != null)
            {
                _switchTimer.Stop();
                _switchTimer.Dispose();
            }
        }
    }
}
