/*
 * Carries the workflow project an event concerns, set once by the constructor.
 */
using System;

namespace UiPath.Project.SourceControl
{
    public class ProjectEventArgs : EventArgs
    {
        public WorkflowProject Project { get; private set; }

        public ProjectEventArgs(WorkflowProject project)
        {
            Project = project;
        }
    }
}
