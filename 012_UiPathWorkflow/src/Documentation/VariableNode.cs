/*
 * Turns a variable's model item into a leaf tree node whose text is the variable name followed by
 * its type name in parentheses.
 */
using System.Activities;
using System.Activities.Presentation.Model;

namespace UiPath.Workflow.Documentation
{
    sealed class VariableNode : WorkflowTreeNode
    {
        public VariableNode(ModelItem variable)
        {
            if (variable == null)
                return;

            TreeNodeModelItem = variable;

            // For a generic item type the first type argument is shown, so the label names the
            // variable's value type rather than the generic variable type.
            if (variable.ItemType.IsGenericType)
                ItemType = variable.ItemType.GenericTypeArguments[0].FriendlyName();
            else
                ItemType = variable.ItemType.FriendlyName();

            var variableObj = variable.GetCurrentValue() as Variable;
            if (variableObj != null)
                DisplayName = variableObj.Name;
        }

        public override string GetNodeInfo()
        {
            return DisplayName + "(" + ItemType + ")";
        }
    }
}
