/*
 * Event data for project operations. The base class holds only the operation kind. One subclass
 * adds the affected item paths, and another adds the old and new paths of a move. Handlers that
 * receive the base type can check for a subclass to get item details.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Project.SourceControl
{
    public class ProjectOperationEventArgs : EventArgs
    {
        public OperationType OperationType { get; private set; }

        public ProjectOperationEventArgs(OperationType operationType)
        {
            OperationType = operationType;
        }
    }

    public class ProjectItemsEventArgs : ProjectOperationEventArgs
    {
        public IEnumerable<string> AffectedItems { get; private set; }

        /// <summary>
        /// With this constructor alone, AffectedItems stays null, so handlers must allow for a
        /// missing list.
        /// </summary>
        public ProjectItemsEventArgs(OperationType operationType) : base(operationType)
        {

        }
        /// <summary>
        /// The single path is wrapped in a one-element list.
        /// </summary>
        public ProjectItemsEventArgs(string affectedItem, OperationType operationType) : this(operationType)
        {
            AffectedItems = new List<string> { affectedItem };
        }
        public ProjectItemsEventArgs(IEnumerable<string> affectedItems, OperationType operationType) : this(operationType)
        {
            AffectedItems = affectedItems;
        }
    }

    public class ProjectItemMovedEventArgs : ProjectOperationEventArgs
    {
        public string OldItem { get; private set; }
        public string NewItem { get; private set; }

        public ProjectItemMovedEventArgs(string oldItem, string newItem) : base(OperationType.Move)
        {
            OldItem = oldItem;
            NewItem = newItem;
        }
    }
}
