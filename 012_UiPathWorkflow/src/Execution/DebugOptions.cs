/*
 * Holds the debugger's stepping mode and display flags, and runs a one-shot 1.5-second timer that
 * raises OnContinue to resume slow execution. Reset, Break, Continue, Next and StepOver each set
 * IsByStep, IsStepOver and CanBreak together. Because the IsByStep setter also writes CanBreak,
 * each of these methods assigns CanBreak last so that its own value wins.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Humanizer;
using UiPath.Models;

namespace UiPath.Workflow.Execution
{
    public sealed class DebugOptions : IDisposable
    {
        public bool IsSlowExecution { get; set; }

        private bool _isByStep;
        
        /// <summary>
        /// Setting true stops any pending slow-execution timer, so a paused run is not resumed by
        /// it; the setter also sets CanBreak to the opposite of the new value.
        /// </summary>
        public bool IsByStep
        {
            get { return _isByStep; }
            set
            {
                _isByStep = value;
                if (value)
                {
                    _sleepTimer.Stop();
                }
                // if we don't want to pause, CanBreak must be true for the button to activate
                CanBreak = !value;
            }
        }
        public bool IsStepOver { get; set; }
        public bool CanBreak { get; set; }

        public bool HighlightActivity { get; set; }
        public bool HighlightElements { get; set; }
        public bool LogActivities { get; set; }
        /// <summary>
        /// Verbose while activities are logged, Trace otherwise.
        /// </summary>
        public LogLevel ExecutionLogLevel
        {
            get
            {
               return this.LogActivities ? LogLevel.Verbose : LogLevel.Trace;
            }
        }

        public event EventHandler OnContinue;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread pool thread, so OnContinue handlers run
        /// off the UI thread.
        /// </summary>
        private readonly Timer _sleepTimer = new Timer(1500);

        public DebugOptions()
        {
            HighlightActivity = true;
            LogActivities = true;
            _sleepTimer.Elapsed += SleepTimer_Elapsed;
        }

        /// <summary>
        /// Stopping first makes the timer fire once per start, even though it would otherwise
        /// repeat every 1.5 seconds.
        /// </summary>
        private void SleepTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _sleepTimer.Stop();
            if (OnContinue != null)
            {
                OnContinue(this, new EventArgs());
            }
        }

        /// <summary>
        /// Sent with a debug job as its Extension dictionary.
        /// </summary>
        public Dictionary<string, object> GetExtension()
        {
            return new Dictionary<string, object>
            {
                {"HighlightElements", HighlightElements},
                {"DebugMode", true}
            };
        }

        public void Reset()
        {
            IsByStep = false;
            IsStepOver = false;
            CanBreak = false;
        }

        public void Break()
        {
            IsByStep = true;
            IsStepOver = false;
            CanBreak = false;
        }

        public void Continue()
        {
            IsByStep = false;
            IsStepOver = false;
            CanBreak = true;
        }
        /// <summary>
        /// Differs from Break only in CanBreak: IsByStep stays true so the run pauses at the next
        /// record, but the break command stays available.
        /// </summary>
        public void Next()
        {
            IsByStep = true;
            IsStepOver = false;
            CanBreak = true;
        }

        public void StepOver()
        {
            IsByStep = false;
            IsStepOver = true;
            CanBreak = true;
        }

        /// <summary>
        /// Starting only when the timer is not already running keeps repeated calls from restarting
        /// a countdown that is in progress.
        /// </summary>
        public void StartTimer()
        {
            if (!_sleepTimer.Enabled)
            {
                _sleepTimer.Start();
            }
        }

        public void Dispose()
        {
            if (_sleepTimer != null)
            {
                _sleepTimer.Stop();
                _sleepTimer.Dispose();
            }
        }
    }
}
