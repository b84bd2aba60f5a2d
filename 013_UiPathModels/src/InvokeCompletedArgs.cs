using System;
using System.Activities;
using System.Collections.Generic;

namespace UiPath.Models
{
    /// <summary>
    /// Result of a finished job, delivered through JobCompleted.
    /// </summary>
    public class InvokeCompletedArgs : EventArgs
    {
        // this should always be supplied
        public ActivityInstanceState State { get; set; }

        /// <summary>
        /// The exception thrown by the InvokeWorkflow operation, if any.
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// The value of the Output variables for the case where the State was Completed
        /// </summary>
        public IDictionary<string, object> Output { get; set; }

        /// <summary>
        /// Identifies the run this result belongs to.
        /// </summary>
        public Guid Token { get; set; }

        public string WorkflowFile { get; set; }
        public string ProcessName { get; set; }
        public string FaultedActivityId { get; set; }
        public string FaultedWorkflowFile { get; set; }
    }
}
