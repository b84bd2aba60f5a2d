/*
 * Tree node for a workflow Argument that exposes its direction and type name and formats them,
 * together with its value, into one info line.
 */
using System.Activities;

namespace UiPath.Workflow.Documentation
{
    internal class ArgumentNode : WorkflowTreeNode
    {
        private Argument _argument;

        public string Direction
        {
            get
            {
                // Null when the node was built without an argument; otherwise the enum name, such
                // as In, Out or InOut.
                if (_argument == null)
                {
                    return null;
                }
                else
                {
                    return _argument.Direction.ToString();
                }
            }
        }

        public ArgumentNode(Argument argument)
        {
            _argument = argument;
            if (_argument != null)
            {
                // ItemType stays unset for a null argument, which drops the Type part from
                // GetNodeInfo.
                ItemType = _argument.ArgumentType.FriendlyName();
            }
        }

        /// <summary>
        /// Builds "value = &lt;value&gt;, Type = &lt;type&gt;, Direction = &lt;direction&gt;". The
        /// "value = " prefix is always present, even when the value is null, while the Type and
        /// Direction parts appear only when they are non-null.
        /// </summary>
        public override string GetNodeInfo()
        {
            string retval = string.Empty;
            string value = GetArgumentValue(_argument);

            retval += "value = ";
            if (value != null)
            {
                retval += value;
            }

            if (ItemType != null)
            {
                retval += ", Type = " + ItemType;
            }

            if (Direction != null)
            {
                retval += ", Direction = " + Direction;
            }

            return retval;
        }
    }
}
