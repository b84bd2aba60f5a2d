/*
 * Classifies designer model items by the workflow type they wrap and edits the containers that
 * hold activities. The type tests are null-safe and match subclasses, except IsFlowSwitch, which
 * matches the open generic FlowSwitch<>. Sequences keep activities in their Activities collection,
 * while flowcharts keep them in Nodes wrapped in FlowSteps. IndexOf and AddActivity translate
 * between an activity and its step. GetNewNodePosition reads saved node locations from the view
 * state service to place a new flowchart node.
 */
using System;
using System.Activities;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.View;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace UiPath.Workflow
{
    /// <summary>What a designer model item holds, and the containers activities are added to.</summary>
    public static class ModelItemExtensions
    {
        private static bool Is<T>(this ModelItem item) => item != null && typeof(T).IsAssignableFrom(item.ItemType);

        /// <summary>
        /// Needed for generic types: FlowSwitch&lt;string&gt; and FlowSwitch&lt;int&gt; share only
        /// the definition FlowSwitch&lt;&gt;, and an IsAssignableFrom test on the open type would
        /// match neither.
        /// </summary>
        private static bool IsGeneric(this ModelItem item, Type definition) =>
            item != null && item.ItemType.IsGenericType && item.ItemType.GetGenericTypeDefinition() == definition;

        public static bool IsActivity(this ModelItem item) => item.Is<Activity>();
        public static bool IsActivityDelegate(this ModelItem item) => item.Is<ActivityDelegate>();
        /// <summary>
        /// Workflow-level arguments are DynamicActivityProperty items rather than Argument items,
        /// so both kinds count.
        /// </summary>
        public static bool IsArgument(this ModelItem item) => item.Is<Argument>() || item.Is<DynamicActivityProperty>();
        public static bool IsVariable(this ModelItem item) => item.Is<Variable>();
        public static bool IsSequence(this ModelItem item) => item.Is<Sequence>();
        public static bool IsFlowchart(this ModelItem item) => item.Is<Flowchart>();
        public static bool IsFlowNode(this ModelItem item) => item.Is<FlowNode>();
        public static bool IsFlowStep(this ModelItem item) => item.Is<FlowStep>();
        public static bool IsFlowDecision(this ModelItem item) => item.Is<FlowDecision>();
        public static bool IsFlowSwitch(this ModelItem item) => item.IsGeneric(typeof(FlowSwitch<>));
        public static bool IsStateMachine(this ModelItem item) => item.Is<StateMachine>();
        public static bool IsState(this ModelItem item) => item.Is<State>();
        public static bool IsTransition(this ModelItem item) => item.Is<Transition>();
        public static bool IsTryCatch(this ModelItem item) => item.Is<TryCatch>();
        public static bool IsCatch(this ModelItem item) => item.Is<Catch>();
        public static bool IsPickBranch(this ModelItem item) => item.Is<PickBranch>();

        /// <summary>The item's "Variables" collection, or null when it declares none.</summary>
        public static ModelItemCollection GetVariableCollection(this ModelItem item) =>
            item?.Properties["Variables"]?.Collection;

        /// <summary>The arguments of the activity delegates (ActivityAction/ActivityFunc) the item holds, as variables in scope.</summary>
        public static IEnumerable<ModelItem> FindActivityDelegateArguments(this ModelItem item)
        {
            if (item == null)
                return Enumerable.Empty<ModelItem>();
            // Looks only one level down: each property holding an activity delegate contributes
            // its non-null DelegateArgument properties, such as an ActivityAction<T>'s Argument.
            return item.Properties
                .Where(p => p.Value != null && p.Value.IsActivityDelegate())
                .SelectMany(p => p.Value.Properties.Where(a => typeof(DelegateArgument).IsAssignableFrom(a.PropertyType) && a.Value != null).Select(a => a.Value));
        }

        /// <summary>The nearest sequence or flowchart holding the item.</summary>
        public static ModelItem GetParentContainer(this ModelItem item)
        {
            // Starts from the parent, so the item itself is never returned even when it is a
            // sequence; the result is null when no ancestor is a sequence or flowchart.
            for (var parent = item?.Parent; parent != null; parent = parent.Parent)
                if (parent.IsSequence() || parent.IsFlowchart())
                    return parent;
            return null;
        }

        /// <summary>The item's place among its container's activities (a flowchart's nodes by their step).</summary>
        public static int IndexOf(this ModelItem container, ModelItem item)
        {
            var items = container.ContainedItems();
            for (var i = 0; i < items.Count; i++)
                if (items[i] == item || items[i].Properties["Action"]?.Value == item)
                    return i;
            return -1;
        }

        /// <summary>Adds the activity to a sequence (at the index, or last) or, as a new step, to a flowchart.</summary>
        public static ModelItem AddActivity(this ModelItem container, Activity activity, int index = -1)
        {
            var items = container.ContainedItems() ?? throw new InvalidOperationException($"{container.ItemType.Name} holds no activities.");
            object value = container.IsFlowchart() ? new FlowStep { Action = activity } : (object)activity;
            // A negative or too-large index appends: with three activities, index 5 or -1 adds a
            // fourth at the end, while index 1 inserts before the second.
            var added = index < 0 || index >= items.Count ? items.Add(value) : items.Insert(index, value);
            // The first step added to a flowchart with no start node becomes its start node, which
            // gives the flowchart an entry point.
            if (container.IsFlowchart() && container.Properties["StartNode"].Value == null)
                container.Properties["StartNode"].SetValue(added);
            // In both cases callers get the activity's item, not the FlowStep wrapper.
            return container.IsFlowchart() ? added.Properties["Action"].Value : added;
        }

        private static ModelItemCollection ContainedItems(this ModelItem container) =>
            container.IsFlowchart() ? container.Properties["Nodes"].Collection : container.Properties["Activities"]?.Collection;

        /// <summary>Below the flowchart's lowest node (its start point when it has none).</summary>
        public static Point GetNewNodePosition(this ModelItem flowchart, ViewStateService viewStateService)
        {
            // Nodes without a saved ShapeLocation point are skipped; the one with the largest Y is
            // the lowest on screen.
            var lowest = flowchart.Properties["Nodes"].Collection
                .Select(node => viewStateService.RetrieveViewState(node, "ShapeLocation"))
                .OfType<Point>()
                .OrderByDescending(p => p.Y)
                .Select(p => (Point?)p)
                .FirstOrDefault();
            // A new node goes 90 units below the lowest one at the same X, so a lowest node at
            // (300, 200) gives (300, 290). With no located node, the result is (270, 110).
            return lowest.HasValue ? new Point(lowest.Value.X, lowest.Value.Y + 90) : new Point(270, 110);
        }
    }
}
