/*
 * Adds editing commands to a workflow designer that is built on a ModelService, and keeps the
 * model tidy while the user edits. The constructor resolves the root ActivityBuilder and
 * subscribes to ModelChanged. It then creates WPF CommandBindings for these actions: disabling or
 * re-enabling the selected activity, wrapping it in a TryCatch, unwrapping a Sequence, moving
 * variables to the root scope, and pruning variables that no expression references. Most commands
 * read the primary Selection from the editing context and replace model items in place through
 * MorphHelper. ModelChanged resets the cached root model item and renames new activities to
 * friendly display names. It also tracks the highest numeric suffix among variable names and
 * rewrites expression texts when a variable is renamed.
 */
namespace UiPath.Workflow.Designer.Extensions
{
    using System;
    using System.Activities;
    using System.Activities.Presentation;
    using System.Activities.Presentation.Hosting;
    using System.Activities.Presentation.Model;
    using System.Activities.Presentation.Services;
    using System.Activities.Presentation.View;
    using System.Activities.Statements;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Input;

    using Humanizer;

    using Microsoft.VisualBasic;

    using UiPath.Workflow.Utilities;

    using Resource = UiPath.Workflow.Properties.Resources;

    /// <summary>
    /// Holds the per-designer state behind the commands. If the constructor receives a null
    /// ModelService, it returns early and leaves Root, the model and every binding null.
    /// </summary>
    public class ActivityBuilderExtension
    {
        /// <summary>
        /// The RoutedCommands are static and shared by every instance. Each instance's
        /// CommandBinding properties attach them to that instance's Executed and CanExecute
        /// handlers.
        /// </summary>
        public static readonly ICommand DisableActivityCommand = new RoutedCommand(nameof(DisableActivityCommand), typeof(ActivityBuilderExtension));

        public static readonly ICommand SurroundWithTryCommand = new RoutedCommand(nameof(SurroundWithTryCommand), typeof(ActivityBuilderExtension));

        public static readonly ICommand RemoveUnusedVariablesCommand = new RoutedCommand(nameof(RemoveUnusedVariablesCommand), typeof(ActivityBuilderExtension));

        public static readonly ICommand RemoveSequenceCommand = new RoutedCommand(nameof(RemoveSequenceCommand), typeof(ActivityBuilderExtension));

        public static readonly ICommand MoveVariablesToGlobalScopeCommand = new RoutedCommand(nameof(MoveVariablesToGlobalScopeCommand), typeof(ActivityBuilderExtension));

        public static readonly ICommand EnableActivityCommand = new RoutedCommand(nameof(EnableActivityCommand), typeof(ActivityBuilderExtension));

        // List of special cases
        private static List<KeyValuePair<Type, string>> s_specialCases = new List<KeyValuePair<Type, string>>
            {
                new KeyValuePair<Type, string>(typeof(TryCatch), "Try"),
                new KeyValuePair<Type, string>(typeof(TryCatch), "Finally"),
                new KeyValuePair<Type, string>(typeof(Catch<>), "Handler"),
                new KeyValuePair<Type, string>(typeof(DoWhile), "Body"),
                new KeyValuePair<Type, string>(typeof(ForEach<>), "Handler"),
                new KeyValuePair<Type, string>(typeof(If), "Then"),
                new KeyValuePair<Type, string>(typeof(If), "Else"),
                new KeyValuePair<Type, string>(typeof(Switch<>), "Default"),
                new KeyValuePair<Type, string>(typeof(ParallelForEach<>), "Body"),
                new KeyValuePair<Type, string>(typeof(ParallelForEach<>), "Handler"),
                new KeyValuePair<Type, string>(typeof(PickBranch), "Trigger"),
                new KeyValuePair<Type, string>(typeof(PickBranch), "Action"),
                new KeyValuePair<Type, string>(typeof(While), "Body"),
            };

        /// <summary>
        /// This is the designer model that every search and edit goes through. It stays null only
        /// when the constructor was given null.
        /// </summary>
        private ModelService _workflowModel;

        /// <summary>
        /// Caches the root activity's model item. It is cleared when Implementation changes or
        /// becomes null, and RootActivityModel refills it lazily.
        /// </summary>
        private ModelItem _rootActivityModel;

        /// <summary>
        /// Holds the highest trailing number found in any variable name. CalculateVariableIndex
        /// recomputes it, and PropertyChanged raises it when a variable is renamed to a higher
        /// suffix.
        /// </summary>
        private int _variableIndex;

        /// <summary>
        /// PropertyChanged passes this as the old name to RefactorVariableName when a variable's
        /// Name changes. A caller must therefore set it to the name in effect before the edit.
        /// </summary>
        public string SelectedVariableName { get; set; }

        /// <summary>
        /// These bindings are created in the constructor and stay null when no ModelService was
        /// supplied.
        /// </summary>
        public CommandBinding DisableActivity { get; private set; }

        public CommandBinding SurroundWithTry { get; private set; }

        public CommandBinding RemoveSequence { get; private set; }

        public CommandBinding RemoveUnusedVariables { get; private set; }

        public CommandBinding MoveVariablesToGlobalScope { get; private set; }

        public CommandBinding EnableActivity { get; private set; }

        /// <summary>
        /// Hands the primary selection to ActivityHelper.EnableActivity, reversing what
        /// DisableActivityExecuted did.
        /// </summary>
        private void EnableActivityExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var selectedModel = this._workflowModel.Root.GetEditingContext().Items.GetValue<Selection>().PrimarySelection;

            ActivityHelper.EnableActivity(selectedModel);
        }

        private void EnableActivityCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var selectedModel = this._workflowModel.Root.GetEditingContext().Items.GetValue<Selection>().PrimarySelection;

            // The command is enabled only when the selected item's current value is an activity
            // that IsComment accepts, such as one turned into a comment activity by
            // DisableActivity.
            e.CanExecute = (selectedModel?.GetCurrentValue() as Activity).IsComment();
        }

        private void MoveVariablesCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The result starts as disabled, so every early return below leaves the command
            // unavailable.
            e.CanExecute = false;
            if (this.IsReadOnly())
            {
                return;
            }

            EditingContext context = null;
            // The editing context comes from the root activity model when one exists. Otherwise it
            // falls back to the designer that raised the routed event.
            if (this.RootActivityModel != null)
            {
                context = this.RootActivityModel.GetEditingContext();
            }
            else if (e.OriginalSource is ActivityDesigner)
            {
                context = (e.OriginalSource as ActivityDesigner).Context;
            }

            if (context != null)
            {
                // retrieve selected activity in designer
                var selectedActivity = context.Items.GetValue<Selection>().PrimarySelection;

                // check if anything is selected and if selection is not the root activity
                if (selectedActivity != null && selectedActivity != this.RootActivityModel)
                {
                    // check if the selected activity has variables to be moved
                    var selectedActivityVariables = selectedActivity.GetVariableCollection();
                    // The command is enabled only for a selection other than the root whose
                    // variable collection exists and is non-empty. Activities without a variable
                    // scope give a null collection and stay disabled.
                    e.CanExecute = selectedActivityVariables != null && selectedActivityVariables.Count > 0;
                }
            }
        }

        private void MoveVariablesExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Resolves the context the same way as MoveVariablesCanExecute, so both handlers act
            // on the same selection.
            EditingContext context = null;
            if (this.RootActivityModel != null)
            {
                context = this.RootActivityModel.GetEditingContext();
            }
            else if (e.OriginalSource is ActivityDesigner)
            {
                context = (e.OriginalSource as ActivityDesigner).Context;
            }

            if (context == null)
            {
                return;
            }

            // retrieve selected activity in designer
            var selectedActivity = context.Items.GetValue<Selection>().PrimarySelection;

            // The target is always the root activity model. Every Variable found anywhere under
            // the selection, including nested scopes, ends up in the root's collection.
            var scope = this.RootActivityModel;

            // move variables to root scope
            this.MoveVariablesToScope(selectedActivity, scope);
        }

        /// <summary>
        /// Collects every expression text and variable reference used by argument properties across
        /// all activities. It then deletes each Variable whose name is not found in that list.
        /// </summary>
        private void RemoveUnusedVariablesExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var workflowActivities = this.GetWorkflowActivities();
            var arguments = new List<string>();
            foreach (var workflowActivity in workflowActivities)
            {
                // Each activity's references are appended to the running list, so the final list
                // covers the whole workflow.
                arguments = arguments.Concat(this.GetActivityArguments(workflowActivity.Properties)).ToList();
            }

            // Searching from the model root returns every Variable item in the tree, at every
            // nesting level.
            var variables = this._workflowModel.Find(this._workflowModel.Root, typeof(Variable));
            foreach (var v in variables)
            {
                // Failures on one variable are swallowed, so the loop goes on to the rest.
                try
                {
                    // Membership uses StringContainsComparer instead of plain equality, so the
                    // test depends on how that comparer matches a name against whole expression
                    // texts.
                    if (!arguments.Contains(v.Properties["Name"].ComputedValue as string, new StringContainsComparer()))
                    {
                        // A variable's parent is the Variables collection item, and that item's
                        // parent is the owning activity whose collection is edited.
                        var collection = v.Parent.Parent.GetVariableCollection();
                        collection.Remove(v);
                    }
                }
                catch
                {
                }
            }

            // Executes the designer's variable-designer toggle command so the variables panel
            // reflects the changed collections.
            RefreshVariablesView();
        }

        /// <summary>
        /// Only applies when the event comes from an ActivityDesigner whose model item is a
        /// Sequence.
        /// </summary>
        private void RemoveSequenceCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            if (this.IsReadOnly())
            {
                return;
            }

            if (e.OriginalSource is ActivityDesigner)
            {
                var selected = (e.OriginalSource as ActivityDesigner).ModelItem;
                if (selected == null || !selected.IsSequence())
                {
                    return;
                }

                var parent = GetParent(selected);
                // Unwrapping is allowed when the parent activity is also a Sequence, because the
                // children can be spliced into it. It is also allowed when the sequence holds
                // exactly one child, because that child can take the sequence's place under any
                // parent.
                e.CanExecute = parent != null && (parent.IsSequence() || selected.Properties["Activities"].Collection.Count == 1);
            }
        }

        private void RemoveSequenceExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // retrieve selected activity in designer
                var selectedActivity = this._workflowModel.Root.GetEditingContext().Items.GetValue<Selection>().PrimarySelection;
                // Variables are moved to the nearest activity ancestor first, so they outlive the
                // sequence that declared them.
                var scope = GetParent(selectedActivity);

                // When the scope is the selection itself, MoveVariablesToScope returns without
                // moving anything.
                this.MoveVariablesToScope(selectedActivity, scope);

                // remove the selected activity from its parent
                if (selectedActivity.Properties["Activities"].Collection.Count == 1)
                {
                    // selected activity has a single child so need to set the parent to it
                    // otherwise its sibling will be removed as well
                    MorphHelper.MorphObject(selectedActivity, selectedActivity.Properties["Activities"].Collection[0]);
                }
                else
                {
                    // check where the selected activity sits in its parent
                    int insertIndex = scope.Properties["Activities"].Collection.IndexOf(selectedActivity);

                    // move the selected activity children into its parent
                    foreach (var activity in selectedActivity.Properties["Activities"].Collection)
                    {
                        // Each child is inserted at the sequence's former position and the index
                        // is advanced. With the sequence at index 2 and children A and B, they
                        // land at 2 and 3 in order, the sequence shifts to 4, and the next step
                        // removes it.
                        scope.AddActivity(activity.GetCurrentValue() as Activity, insertIndex);
                        insertIndex++;
                    }

                    // remove the selected activity
                    scope.Properties["Activities"].Collection.Remove(selectedActivity);
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and written to trace output instead of propagating
                // out of the command handler.
                ExceptionHelper.ShowError(ex, "UiPath Studio Error", false);
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Replaces the selected activity with a comment activity that ActivityHelper builds from
        /// it. EnableActivity can later restore it.
        /// </summary>
        private void DisableActivityExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // retrieve selected activity in designer
            var selectedActivity = this._workflowModel.Root.GetEditingContext().Items.GetValue<Selection>().PrimarySelection;

            // morph activity into a comment activity and copy all properties and activities
            Activity commentActivity = ActivityHelper.GetCommentActivity(selectedActivity.GetCurrentValue() as Activity);

            // CreateItem wraps the new activity in a model item of the same editing context.
            // MorphObject then swaps it into the slot the selection occupied.
            MorphHelper.MorphObject(selectedActivity, ModelFactory.CreateItem(selectedActivity.GetEditingContext(), commentActivity));
        }

        /// <summary>
        /// Decides availability for DisableActivity and SurroundWithTry, which both replace the
        /// selected activity with another activity.
        /// </summary>
        private void InsertActivityCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (this.IsReadOnly())
            {
                // In read-only mode neither command may run.
                e.CanExecute = false;
                return;
            }

            try
            {
                // retrieve selected activity in designer
                var selectedModel = this._workflowModel.Root.GetEditingContext().Items.GetValue<Selection>().PrimarySelection;
                if (selectedModel == null)
                {
                    e.CanExecute = false;
                    return;
                }

                // states and transitions cannot be handled
                if (selectedModel.IsState() || selectedModel.IsTransition())
                {
                    e.CanExecute = false;
                    return;
                }

                // get activity designer that is specific for activity type
                var designer = selectedModel.View as ActivityDesigner;
                // A selection without an ActivityDesigner view cannot be checked, so the command
                // is disabled.
                if (designer == null)
                {
                    e.CanExecute = false;
                    return;
                }

                // WorkflowItemPresenter - for single activity
                // WorkflowItemsPresenter - for composite activites (flowchart, sequence)
                var content = System.Activities.Presentation.DragDropHelper.GetCompositeView(designer);

                // A single-item presenter enables the command only if it accepts plain Activity.
                // Presenters restricted to narrower item types disable it.
                var presenter = content as WorkflowItemPresenter;
                if (presenter != null)
                {
                    e.CanExecute = presenter.AllowedItemType == typeof(Activity);
                    return;
                }

                var items = content as WorkflowItemsPresenter;
                if (items != null)
                {
                    // The multi-item presenter used by composite activities follows the same rule.
                    e.CanExecute = items.AllowedItemType == typeof(Activity);
                    return;
                }

                // Designers that expose neither kind of presenter are allowed.
                e.CanExecute = true;
            }
            catch
            {
                // Any failure while probing the view disables the command instead of surfacing an
                // error.
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Wraps the selected activity in a new TryCatch that takes its place.
        /// </summary>
        private void SurroundWithTryExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // retrieve selected activity in designer
            ModelItem selectedActivity = this._workflowModel.Root.GetEditingContext().Items.GetValue<Selection>().PrimarySelection;
            // The TryCatch is created in the selection's own editing context so it can be morphed
            // into the same tree.
            var newTryCatch = ModelFactory.CreateItem(
                selectedActivity.GetEditingContext(),
                new TryCatch());

            // The TryCatch must occupy the selection's slot before the next step.
            MorphHelper.MorphObject(selectedActivity, newTryCatch);

            // The original activity object is assigned to Try, which re-parents it inside the
            // TryCatch.
            newTryCatch.Properties["Try"].SetValue(selectedActivity.GetCurrentValue());
        }

        #region Utilities

        /// <summary>
        /// Moves all variables from an activity scope to another.
        /// </summary>
        private void MoveVariablesToScope(ModelItem selectedActivity, ModelItem scope)
        {
            // same scope
            if (scope == selectedActivity)
            {
                // Nothing is moved when source and target are the same item.
                return;
            }

            // find all variables in the selected activity that will be moved
            var variables = (this._workflowModel ?? selectedActivity.GetEditingContext().Services.GetService<ModelService>()).Find(selectedActivity, typeof(Variable));

            // Each found variable is renamed on a name clash, detached from its old collection,
            // and appended to the target collection.
            foreach (ModelItem variable in variables)
            {
                var variableName = variable.Properties["Name"].ComputedValue.ToString();
                // Strips trailing digits to get the name's stem, for example "counter12" becomes
                // "counter".
                var variableRoot = variableName.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                var variableNewName = variableName;

                // find the variable collection of the root activity
                var rootVariables = scope.GetVariableCollection();
                // If the target has no variable scope, an exception is thrown. Variables already
                // handled in earlier iterations stay moved.
                if (rootVariables == null)
                {
                    throw new Exception(Resource.MoveVariablesError);
                }

                // search for a name colission
                if (rootVariables.Where(rootVar => rootVar.Properties["Name"].ComputedValue.ToString() == variableName).Count() != 0)
                {
                    // get a new name for the new variable that won't create a colission
                    var varRegex = new Regex($"^{variableRoot}[0-9]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
                    // Takes the highest suffix among target variables that share the stem, with 0
                    // as the floor. For example, if the target holds "counter" and "counter3" and
                    // "counter" is moved in, the regex matches both, GetIndex yields 0 and 3, and
                    // the maximum is 3.
                    var index = rootVariables.Where(rootVar => varRegex.Match(rootVar.Properties["Name"].ComputedValue.ToString()).Success)
                                             .Select(existingVar => GetIndex(existingVar.Properties["Name"].ComputedValue as string))
                                             .Concat(new int[] { 0 }).Max();
                    // The index is incremented past that maximum, so the example above gives
                    // "counter4", a name unused in the target.
                    index++;
                    variableNewName = $"{variableRoot}{index}";

                    // change the variable name
                    variable.Properties["Name"].SetValue(variableNewName);
                }

                // remove the variable from the old place
                var oldVariableCollection = variable.Parent.Parent.GetVariableCollection();
                // Removing before adding keeps the variable in only one collection. The null check
                // covers a parent chain that has no variable scope.
                oldVariableCollection?.Remove(variable);

                // rename the usage of the variable in the expressions
                if (variableNewName != variableName)
                {
                    // Expression rewrites are limited to the moved subtree, where the old name was
                    // in scope.
                    this.RefactorVariableName(variableName, variableNewName, selectedActivity);
                }

                // add the variable to the new place (the root activity variable collection)
                rootVariables.Add(variable);
            }

            // Runs the variables-panel toggle command once all variables have moved.
            RefreshVariablesView();
        }

        /// <summary>
        /// Gates RemoveUnusedVariables on the designer not being read-only.
        /// </summary>
        private void CommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !this.IsReadOnly();
        }

        /// <summary>
        /// Walks an activity's properties recursively and returns the expression texts of its
        /// arguments and expression activities, plus the names of directly referenced variables.
        /// </summary>
        private List<string> GetActivityArguments(ModelPropertyCollection activityProperties)
        {
            var arguments = new List<string>();
            // Null or empty property collections return an empty list, which also ends the
            // recursion.
            if (activityProperties == null || !activityProperties.Any())
            {
                return arguments;
            }

            // Any exception ends the walk early and returns whatever names were gathered until
            // then.
            try
            {
                foreach (var property in activityProperties)
                {
                    // Unset properties are skipped, since they carry no expressions.
                    if (property.IsSet)
                    {
                        if (property.IsDictionary)
                        {
                            // Dictionary-valued properties are searched through each non-null
                            // value's own properties.
                            foreach (ModelItem item in property.Dictionary.Values)
                            {
                                if (item != null)
                                {
                                    arguments = arguments.Concat(this.GetActivityArguments(item.Properties)).ToList();
                                }
                            }
                        }
                        else
                        {
                            // Matching on the base type catches generic arguments such as
                            // InArgument<T>, whose base is InArgument, and expression activities
                            // that derive directly from ActivityWithResult.
                            if (property.PropertyType.BaseType != null
                                && (property.PropertyType.BaseType.Equals(typeof(OutArgument))
                                || property.PropertyType.BaseType.Equals(typeof(InArgument))
                                || property.PropertyType.BaseType.Equals(typeof(InOutArgument))
                                || property.PropertyType.BaseType.Equals(typeof(Argument))
                                || property.PropertyType.BaseType.Equals(typeof(ActivityWithResult))))
                            {
                                var value = property.Value;
                                if (value == null)
                                {
                                    continue;
                                }

                                // For Argument-derived properties the expression lives in the
                                // argument's Expression property. For ActivityWithResult
                                // properties the value is already the expression.
                                if (!property.PropertyType.BaseType.Equals(typeof(ActivityWithResult)))
                                {
                                    value = property.Value.Properties["Expression"].Value;
                                    if (value == null)
                                    {
                                        continue;
                                    }
                                }

                                // Text-based expressions contribute their ExpressionText.
                                // Variable-reference expressions contribute the referenced
                                // Variable's name.
                                if (value.Properties["ExpressionText"] != null)
                                {
                                    arguments.Add(value.Properties["ExpressionText"].ComputedValue as string);
                                }
                                else if (value.Properties["Variable"] != null)
                                {
                                    arguments.Add((value.Properties["Variable"].ComputedValue as Variable).Name);
                                }
                            }
                            else if (property.PropertyType.BaseType != null && property.PropertyType.IsExpandableProperty())
                            {
                                // Expandable composite properties are searched through their
                                // sub-properties. A null value gives null, which returns an empty
                                // list.
                                var subProperties = property.Value?.Properties;
                                arguments.AddRange(this.GetActivityArguments(subProperties));
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return arguments;
        }

        /// <summary>
        /// Executes the designer's variable-designer toggle command to refresh the variables panel.
        /// </summary>
        private static void RefreshVariablesView() => DesignerView.ToggleVariableDesignerCommand.Execute(null);

        /// <summary>
        /// Walks up past non-activity items, such as collections and delegates, to the nearest
        /// model item whose type is an Activity.
        /// </summary>
        public static ModelItem GetParent(ModelItem modelItem)
        {
            if (modelItem.Parent == null)
            {
                // An item without a parent has no enclosing activity. The loop also yields null if
                // no activity is found above.
                return null;
            }

            ModelItem ancestor = modelItem.Parent;
            while (ancestor != null && !typeof(Activity).IsAssignableFrom(ancestor.ItemType))
            {
                ancestor = ancestor.Parent;
            }

            return ancestor;
        }

        /// <summary>
        /// Any failure, for example when there is no root model item, counts as read-only, so the
        /// commands stay disabled.
        /// </summary>
        private bool IsReadOnly()
        {
            try
            {
                var context = this.RootActivityModel.GetEditingContext();
                return context.Items.GetValue<ReadOnlyState>().IsReadOnly;
            }
            catch
            {
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Lazily resolves the root activity's model item as the first Activity item Find returns
        /// from the model root.
        /// </summary>
        public ModelItem RootActivityModel
        {
            get
            {
                // An empty Implementation clears the cache, so a later root is found again.
                if (this.Root.Implementation == null)
                {
                    this._rootActivityModel = null;
                }
                else if (this._rootActivityModel == null)
                {
                    var rootChildren = this._workflowModel.Find(this._workflowModel.Root, typeof(Activity)).ToList();
                    if (rootChildren != null && rootChildren.Count != 0)
                    {
                        this._rootActivityModel = rootChildren[0];
                    }
                }

                return this._rootActivityModel;
            }
        }

        /// <summary>
        /// Replaces the content of the model root with the given activity and returns the resulting
        /// model item.
        /// </summary>
        public ModelItem SetRootActivity(Activity activity)
        {
            return this._workflowModel.Root.Content.SetValue(activity);
        }

        /// <summary>
        /// Delegates to ActivityHelper to wrap the current root activity in a Sequence.
        /// </summary>
        public void SurroundRootWithSequence(EditingContext context)
        {
            ActivityHelper.SurroundItemWithSequence(this.RootActivityModel, context);
        }

        public ActivityBuilder Root { get; private set; }

        /// <summary>
        /// Binds to the given ModelService, wires the command bindings, and seeds the variable
        /// index.
        /// </summary>
        public ActivityBuilderExtension(ModelService workflowModelService)
        {
            if (workflowModelService == null)
            {
                // With a null service, the object is left without a model or bindings.
                return;
            }

            this._workflowModel = workflowModelService;
            var rootValue = this._workflowModel.Root.GetCurrentValue();
            this.Root = rootValue as ActivityBuilder;

            // read the root as Activity instead of an ActivityBuilder
            // used in the case of switching activities in Designer
            if (this.Root == null)
            {
                // A root that is a plain Activity is wrapped in a new ActivityBuilder, so
                // Root.Implementation can be used in both cases.
                var activity = rootValue as Activity;
                if (activity != null)
                {
                    this.Root = new ActivityBuilder { Implementation = activity };
                }
            }

            if (this.Root == null)
            {
                // A root that is neither an ActivityBuilder nor an Activity cannot be edited here.
                throw new InvalidDataException("File cannot be loaded.");
            }

            // Removing before adding keeps this instance's handler attached at most once.
            this._workflowModel.ModelChanged -= this.ModelChanged;
            this._workflowModel.ModelChanged += this.ModelChanged;

            // DisableActivity and SurroundWithTry share InsertActivityCanExecute, since both put a
            // different activity in the selected slot.
            this.DisableActivity = new CommandBinding(DisableActivityCommand, this.DisableActivityExecuted, this.InsertActivityCanExecute);
            this.SurroundWithTry = new CommandBinding(SurroundWithTryCommand, this.SurroundWithTryExecuted, this.InsertActivityCanExecute);
            this.RemoveSequence = new CommandBinding(RemoveSequenceCommand, this.RemoveSequenceExecuted, this.RemoveSequenceCanExecute);
            this.RemoveUnusedVariables = new CommandBinding(RemoveUnusedVariablesCommand, this.RemoveUnusedVariablesExecuted, this.CommandCanExecute);
            this.MoveVariablesToGlobalScope = new CommandBinding(MoveVariablesToGlobalScopeCommand, this.MoveVariablesExecuted, this.MoveVariablesCanExecute);
            this.EnableActivity = new CommandBinding(EnableActivityCommand, this.EnableActivityExecuted, this.EnableActivityCanExecute);

            // Seeds the index from variables already in the loaded workflow.
            this.CalculateVariableIndex();
        }

        /// <summary>
        /// Finds the activity with the given Id, focuses it, and returns its display name.
        /// </summary>
        public string FocusActivity(string activityId)
        {
            var allItems = this.GetWorkflowActivities();

            // search for the exact activity
            var selectedModel = allItems.Where(x => x.GetCurrentValue() is Activity && (x.GetCurrentValue() as Activity).Id == activityId).FirstOrDefault();
            if (selectedModel == null)
            {
                // search for the parent of the activity - e.g. Assign node in Sequence
                try
                {
                    // Falls back to the first item in search order whose Id plus a dot prefixes
                    // the requested Id. For example, "1.4.2" can match an item with Id "1.4", or
                    // "1" if that item comes first.
                    selectedModel = allItems.FirstOrDefault(x => x.GetCurrentValue() is Activity && (x.GetCurrentValue() as Activity).Id != null && activityId.StartsWith((x.GetCurrentValue() as Activity).Id + "."));
                }
                catch
                {
                }
            }

            if (selectedModel != null)
            {
                selectedModel.Focus();
                // The display name of the focused item is returned to the caller.
                return selectedModel.Properties["DisplayName"].ComputedValue.ToString();
            }

            // An empty string signals that no matching activity was found.
            return string.Empty;
        }

        /// <summary>
        /// Returns the number at the end of a name, or 0 when there is none. For example, "var12"
        /// gives 12 and "var" gives 0.
        /// </summary>
        public static int GetIndex(string variableName)
        {
            int variableIndex = 0;
            var match = Regex.Match(variableName, @"(\d+)$");
            if (match.Success)
            {
                variableIndex = int.Parse(match.Groups[1].ToString());
            }

            return variableIndex;
        }

        /// <summary>
        /// Recomputes from the current model on every call, so the value reflects deletions as
        /// well.
        /// </summary>
        public int GetVariableIndex()
        {
            this.CalculateVariableIndex();
            return this._variableIndex;
        }

        /// <summary>
        /// Reacts to designer edits by updating cached state, display names and variable
        /// references.
        /// </summary>
        internal void ModelChanged(object sender, ModelChangedEventArgs modelChangedArgs)
        {
            if (this.Root == null)
            {
                return;
            }

            // An empty Implementation resets the index and the cached root item.
            if (this.Root.Implementation == null)
            {
                this._variableIndex = 0;
                this._rootActivityModel = null;
                return;
            }

            try
            {
                if (modelChangedArgs.PropertiesChanged != null && modelChangedArgs.PropertiesChanged.Count() > 0)
                {
                    // Only the first changed property of the event is passed to PropertyChanged.
                    this.PropertyChanged(modelChangedArgs.PropertiesChanged.ElementAt(0));
                }

                if (modelChangedArgs.ItemsAdded != null)
                {
                    ItemsAdded(modelChangedArgs.ItemsAdded);
                }
            }
            catch (Exception e)
            {
                // Failures are traced and not rethrown, so the designer's edit itself is not
                // interrupted.
                System.Diagnostics.Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Scans every activity's variable collection for the highest trailing number. For example,
        /// variables "a2", "b7" and "c" give 7.
        /// </summary>
        private void CalculateVariableIndex()
        {
            this._variableIndex = 0;

            // find variables declared in workflow
            var models = this.GetWorkflowActivities();
            foreach (ModelItem model in models)
            {
                var variableCollection = model.GetVariableCollection();
                if (variableCollection == null)
                {
                    continue;
                }

                if (variableCollection.GetCurrentValue() is Collection<Variable> vars && vars.Count != 0)
                {
                    var max = vars.Select(variable => GetIndex(variable.Name)).Max();
                    if (max > this._variableIndex)
                    {
                        this._variableIndex = max;
                    }
                }
            }
        }

        /// <summary>
        /// Gives newly added activities a friendly display name. Flow steps are resolved to their
        /// Action activity first.
        /// </summary>
        private static void ItemsAdded(IEnumerable<ModelItem> itemsAdded)
        {
            foreach (var item in itemsAdded)
            {
                if (item.IsFlowStep() || item.IsActivity())
                {
                    var activityItem = item;
                    if (item.IsFlowStep())
                    {
                        activityItem = activityItem.Properties["Action"].Value;
                    }

                    // Only activities whose Id is still null are renamed.
                    if ((activityItem.GetCurrentValue() as Activity).Id == null)
                    {
                        SetDisplayName(activityItem);
                    }
                }
            }
        }

        private void PropertyChanged(ModelProperty property)
        {
            // A replaced Implementation invalidates the cached root item. The new root is renamed
            // and the index recomputed.
            if (property.Name.Equals("Implementation"))
            {
                this._rootActivityModel = null;
                SetDisplayName(this.RootActivityModel);
                this.CalculateVariableIndex();
            }

            // first check the special cases we defined
            if (property.Value != null && IsSpecialProperty(property))
            {
                // An activity dropped into a recognized child slot gets its friendly display name,
                // and no further checks run.
                SetDisplayName(property.Value);
                return;
            }

            // Detects a change to a Variable's Name property.
            if (property.PropertyType.BaseType != null &&
                !property.PropertyType.BaseType.Equals(typeof(ActivityWithResult)) &&
                property.Parent != null &&
                property.Parent.IsVariable() &&
                property.Name == nameof(Variable.Name))
            {
                // Variable renamed
                var variableName = property.ComputedValue.ToString();

                // detect if the variable created has an index larger than the current one,
                // so no new variables have the same name
                var index = GetIndex(variableName);
                // Raises the index only when the new suffix exceeds it. With the index at 3,
                // renaming to "x5" gives 5 and "x4" gives 4, while "x3" leaves it at 3.
                if (index - 1 >= this._variableIndex)
                {
                    this._variableIndex = index;
                }

                // make sure the current variable name is updated in all expressions
                this.RefactorVariableName(this.SelectedVariableName, variableName);
            }
        }

        /// <summary>
        /// Decides whether a property is a child-activity slot whose new value should receive a
        /// friendly display name.
        /// </summary>
        private static bool IsSpecialProperty(ModelProperty property)
        {
            try
            {
                // Condition and AnchorProvider count as slots only when their declared type
                // derives from Activity.
                if (property.Name == "Condition" && property.Value != null && property.PropertyType.IsSubclassOf(typeof(Activity)))
                {
                    return true;
                }

                if (property.Name == "AnchorProvider" && property.Value != null && property.PropertyType.IsSubclassOf(typeof(Activity)))
                {
                    return true;
                }

                // exclude the properties of type Activity
                if (property.PropertyType.BaseType != null && !property.PropertyType.BaseType.Equals(typeof(ActivityWithResult)))
                {
                    // A Value property counts as a slot only if the item four parents up is a
                    // Switch<>.
                    if (property.Name == "Value")
                    {
                        try
                        {
                            var switchItem = property.Parent.Parent.Parent.Parent;
                            return switchItem.ItemType.IsGenericType && switchItem.ItemType.GetGenericTypeDefinition().Equals(typeof(Switch<>));
                        }
                        catch
                        {
                            return false;
                        }
                    }

                    // search in cases database
                    foreach (var specialCase in s_specialCases)
                    {
                        // A name from the table matches when the property's parent, or the
                        // parent's parent, is the listed type. Open generic types like ForEach<>
                        // are compared by generic definition.
                        if (property.Name == specialCase.Value)
                        {
                            ModelItem actual = property.Parent;
                            if (actual.ItemType.Equals(specialCase.Key) ||
                                (actual.ItemType.IsGenericType && actual.ItemType.GetGenericTypeDefinition().Equals(specialCase.Key)))
                            {
                                return true;
                            }

                            actual = actual.Parent;
                            if (actual != null)
                            {
                                if (actual.ItemType.Equals(specialCase.Key) ||
                                    (actual.ItemType.IsGenericType && actual.ItemType.GetGenericTypeDefinition().Equals(specialCase.Key)))
                                {
                                    return true;
                                }
                            }
                        }
                    }

                    // Any Handler property not matched above is treated as a slot as well.
                    if (property.Name == "Handler")
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                // Unexpected model shapes make the method return false instead of throwing.
                return false;
            }
        }

        /// <summary>
        /// Replaces whole-token occurrences of a variable name in expression texts. With no
        /// starting item, it searches the whole workflow.
        /// </summary>
        internal void RefactorVariableName(string variableName, string newName, ModelItem activityModelItem = null)
        {
            // A null new name leaves all expressions unchanged.
            if (newName == null)
            {
                return;
            }

            var activitiesInScope = this.GetWorkflowActivities(activityModelItem);

            foreach (var activity in activitiesInScope)
            {
                // Only items that expose a set ExpressionText are rewritten.
                var expressionTextProperty = activity.Properties["ExpressionText"];
                if (expressionTextProperty == null || expressionTextProperty.Value == null)
                {
                    continue;
                }

                var value = activity.Properties["ExpressionText"].Value.ToString();
                // A substring check skips expressions that cannot contain the name before the
                // costlier split.
                if (value.Contains(variableName))
                {
                    // The capturing groups keep the delimiters in the split result, so joining the
                    // pieces rebuilds the text. For example, "total+total2" with "total" renamed
                    // to "sum" gives "sum+total2".
                    var args = Regex.Split(value, @"(\.)|(=)|(\+)|(-)|(\*)|(<)|(>)|(=)|(&)|(\s)|(\()|(\))|(,)|(/)");
                    string temp = string.Empty;
                    foreach (var arg in args)
                    {
                        if (arg == variableName)
                        {
                            temp += newName;
                        }
                        else
                        {
                            temp += arg;
                        }
                    }

                    activity.Properties["ExpressionText"].SetValue(temp);
                }
            }
        }

        /// <summary>
        /// Returns the variables and delegate arguments visible from an item, walking from it up to
        /// the model root.
        /// </summary>
        internal static List<ModelItem> GetVariablesInScope(ModelItem ownerActivity)
        {
            var variables = new List<ModelItem>();

            if (ownerActivity != null)
            {
                var variableNames = new HashSet<string>();
                for (var parent = ownerActivity; parent != null; parent = parent.Parent)
                {
                    var newVariables = new List<ModelItem>();
                    var parentVariableCollection = parent.GetVariableCollection();
                    if (parentVariableCollection != null)
                    {
                        newVariables.AddRange(parentVariableCollection);
                    }

                    // Delegate arguments, such as a loop's item argument, are visible like
                    // variables.
                    newVariables.AddRange(parent.FindActivityDelegateArguments());

                    var filteredNewVariables = newVariables.Where(
                        variable =>
                        {
                            // we need to filter null variables, very important for Window types
                            var name = (string)variable.Properties["Name"].ComputedValue;
                            // Variables without a name are dropped before any name comparison.
                            if (name == null)
                            {
                                return false;
                            }

                            // Names are compared upper-cased, so an inner "Total" hides an outer
                            // "total" and only the innermost one is returned.
                            return !variableNames.Contains(name.ToUpperInvariant());
                        }
                        );
                    variables.AddRange(filteredNewVariables);

                    foreach (var filteredNewVariable in filteredNewVariables)
                    {
                        variableNames.Add(((string)filteredNewVariable.Properties["Name"].ComputedValue).ToUpperInvariant());
                    }
                }
            }

            return variables;
        }

        /// <summary>
        /// Resets an activity's display name to a friendly name, but only while the activity has no
        /// Id and still shows a default name.
        /// </summary>
        private static void SetDisplayName(ModelItem modelItem)
        {
            var value = modelItem.GetCurrentValue() as Activity;
            // Prefers the type's DisplayName() result, and otherwise humanizes the type's friendly
            // name with Humanizer.
            var friendlyName = modelItem.ItemType.DisplayName() ??
                               value.GetType().FriendlyName(false, true).Humanize();

            if (value.Id == null)
            {
                // User-edited names are kept. Only the friendly name or the raw type name counts
                // as a default.
                if (value.DisplayName == friendlyName
                    || value.DisplayName == value.GetType().FriendlyName(false, false))
                {
                    // The change is applied through a PropertyValueChange instead of a direct
                    // property set.
                    var change = new PropertyValueChange
                    {
                        PropertyName = "DisplayName",
                        NewValue = friendlyName,
                        ActivityToChange = modelItem
                    };

                    change.Apply();
                }
            }
        }

        /// <summary>
        /// Lists the activity model items to search. The list is empty when there is no root or no
        /// implementation.
        /// </summary>
        private List<ModelItem> GetWorkflowActivities(ModelItem startingPoint = null)
        {
            var models = new List<ModelItem>();
            if (this.Root != null && this.Root.Implementation != null)
            {
                if (startingPoint == null)
                {
                    startingPoint = this._workflowModel.Root;
                }

                // model hierarchy
                models = this._workflowModel.Find(startingPoint, typeof(Activity)).ToList();

                // search for flow switches and flow decisions
                models.AddRange(this._workflowModel.Find(this.RootActivityModel, type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(FlowSwitch<>)));
                // FlowSwitch<T> and FlowDecision are flowchart nodes, not Activity subtypes, so
                // they are added by separate searches. These searches always start at the root
                // activity, whatever startingPoint is.
                models.AddRange(this._workflowModel.Find(this.RootActivityModel, typeof(FlowDecision)));
            }

            return models;
        }

        /// <summary>
        /// Adds a variable to the specified scope.
        /// </summary>
        /// <param name="variable">The variable to be added.</param>
        /// <param name="scope">The scope to which the variable will be added.</param>
        public static void AddVariable(Variable variable, ModelItem scope)
        {
            // A null variable or an empty name is ignored silently.
            if (variable == null || string.IsNullOrEmpty(variable.Name))
            {
                return;
            }

            using (var vbCodeProvider = new VBCodeProvider())
            {
                // Names must be valid Visual Basic identifiers. Otherwise an ArgumentException is
                // thrown.
                if (!vbCodeProvider.IsValidIdentifier(variable.Name))
                {
                    throw new ArgumentException("Given name is not a valid variable name!");
                }
            }

            // go up the hierarchy until a scope activity is found
            ModelItem scopeActivity = scope;
            // Climbs the parent chain until an item with a variable collection is found.
            while (scopeActivity != null && scopeActivity.GetVariableCollection() == null)
            {
                scopeActivity = scopeActivity.Parent;
            }

            if (scopeActivity == null)
            {
                throw new InvalidOperationException("No scope activity found. Variable can only be created in a scope.");
            }

            var varCollection = scopeActivity.GetVariableCollection();
            if (varCollection != null)
            {
                // Names are compared exactly. A duplicate in the chosen scope throws instead of
                // being added.
                if (varCollection.FirstOrDefault(x => (x.GetCurrentValue() as Variable).Name == variable.Name) == null)
                {
                    scopeActivity.GetVariableCollection().Add(variable);
                }
                else
                {
                    throw new ArgumentException("A variable with the same name already exists in the specified scope.");
                }
            }
        }

        #region InvokeWorkflow activity

        /// <summary>
        /// Replaces the selected activity with an invoke activity that ActivityHelper builds for
        /// the given workflow name.
        /// </summary>
        internal static void ExtractAsWorkflow(ModelItem selectedActivityModel, string workflowName)
        {
            var invokeActivity = ActivityHelper.GetInvokeActivity(workflowName);
            MorphHelper.MorphObject(selectedActivityModel, ModelFactory.CreateItem(selectedActivityModel.GetEditingContext(), invokeActivity));
        }

        internal static string GetInvokedWorkflow(ModelItem selectedActivityModel)
        {
            // A null selection gives null without consulting ActivityHelper.
            if (selectedActivityModel == null)
            {
                return null;
            }

            return ActivityHelper.GetInvokedWorkflow(selectedActivityModel);
        }

        #endregion
    }
}
