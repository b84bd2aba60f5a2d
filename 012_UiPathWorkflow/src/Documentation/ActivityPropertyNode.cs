/*
 * Tree node for an activity property: it has a display name but no model item of its own, and at
 * construction it wraps the property's value, when present, as a single ModelItemNode child.
 */
using System;
using System.Activities.Presentation;
using System.Activities.Presentation.Expressions;
using System.Activities.Presentation.Model;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.Workflow.Documentation
{
    internal sealed class ActivityPropertyNode : WorkflowTreeNode
    {
        private ModelItem _childModelItem;

        public ActivityPropertyNode(string displayName, ModelItem childModelItem)
        {
            this.TreeNodeModelItem = null;
            this.DisplayName = displayName;
            this._childModelItem = childModelItem;
            // Children are added in the constructor, so the child's own subtree is built as soon
            // as this node is.
            AddNodeChildren();
        }

        public override void AddNodeChildren()
        {
            try
            {
                // A null childModelItem yields a node with no children; an exception while
                // building the child is traced as a warning and also leaves the node childless.
                if (_childModelItem != null)
                {
                    ModelItemNode node = new ModelItemNode(_childModelItem);
                    Children.Add(node);
                }
            }
            catch (Exception exc)
            {
                Trace.TraceWarning(exc.ToString());
            }
        }
    }
}
