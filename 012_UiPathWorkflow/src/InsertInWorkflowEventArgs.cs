/*
 * Carries the activity view model that the toolbox asks the workflow to insert.
 */
namespace UiPath.Workflow
{
    using UiPath.Workflow.ViewModels;
    using System;

    public class InsertInWorkflowEventArgs: EventArgs
    {
        public ActivityViewModel ToInsert { set; get; }
    }
}
