/*
 * Maps each activity id of a workflow to its SourceLocation. The map is built once from the
 * workflow's designer proxy when the object is constructed, and lookups read from it.
 */
using System.Collections.Generic;
using System.Activities.Debugger;
using UiPath.Workflow.ViewModels;

namespace UiPath.Workflow
{
    public class DebugTarget
    {
        public WorkflowViewModel WorkflowModel
        {
            get;
            private set;
        }
        private Dictionary<string, SourceLocation> _sourceLocationMapping = new Dictionary<string, SourceLocation>();
        public DebugTarget(WorkflowViewModel workflowModel)
        {
            WorkflowModel = workflowModel;

            InitSourceLocation();
        }

        private void InitSourceLocation()
        {
            // Replaces the empty dictionary from the field initializer. It runs only from the
            // constructor, so later changes to the workflow are not picked up.
            _sourceLocationMapping = WorkflowModel.DesignerProxy.BuildSourceLocationMapping();
        }

        public SourceLocation GetActivityLocation(string activityId)
        {
            // Null or empty ids return null, like unknown ids, so callers must check for null.
            if (string.IsNullOrEmpty(activityId))
                return null;

            if (_sourceLocationMapping.ContainsKey(activityId))
            {
                return _sourceLocationMapping[activityId];
            }
            return null;
        }
    }
}
