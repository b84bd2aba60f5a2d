/*
 * Wraps a Windows Workflow Foundation WorkflowDesigner as an add-in object that the host drives
 * through IDesignerContract. The constructor sets up designer services and Initialize stores the
 * host. Load must run before most other members, because it creates the ActivityBuilderExtension
 * and publishes the expression-editor services. Insertion, selection, validation, breakpoint and
 * source-location members then work on the loaded model through that extension and the designer
 * Context. Model changes go back to the host through ModelService_ModelChanged, and Close removes
 * the event subscriptions and command registrations that Load added.
 */
using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Activities;
using System.Activities.Debugger;
using System.Activities.Expressions;
using System.Activities.Presentation;
using System.Activities.Presentation.Debug;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.Services;
using System.Activities.Presentation.View;
using System.Activities.Presentation.Validation;
using System.Activities.XamlIntegration;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using System.Xaml;
using ActiproSoftware.Text.Languages.DotNet.Reflection;
using ActiproSoftware.Text.Languages.VB.Implementation;
using Humanizer;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.Activities;
using UiPath.Project;
using UiPath.Workflow.Designer.Extensions;
using UiPath.Workflow.ExpressionEditor;
using UiPath.Workflow.ExpressionEditor.Completion;
using UiPath.Workflow.ViewModels;
using Exceptionless;
using UiPath.Core.Analytics;

namespace UiPath.Workflow.Designer
{
    public class DesignerAddIn: ContractBase, IDesignerContract, ICommandProvider
    {
        /// <summary>
        /// Builds the VB expression settings once per AppDomain: each listed type contributes its
        /// assembly simple name and its namespace. For example, typeof(DataTable) adds Assembly
        /// "System.Data", Import "System.Data", and typeof(Dictionary&lt;,&gt;) adds Import
        /// "System.Collections.Generic". The two core namespaces are added by name after the loop.
        /// </summary>
        static DesignerAddIn()
        {
            DefaultVisualBasicSettings = new VisualBasicSettings();

            //import default references
            foreach (Type t in new[] {
                                        typeof(string),
                                        typeof(DataTable),
                                        typeof(Process),
                                        typeof(Rectangle),
                                        typeof(Enumerable),
                                        typeof(XmlDocument),
                                        typeof(System.Xml.Linq.XNode),
                                        typeof(MailMessage),
                                        typeof(Directory),
                                        typeof(Strings),
                                        typeof(Dictionary<,>),
                                        typeof(ArrayList), })
            {
                DefaultVisualBasicSettings.ImportReferences.Add(new VisualBasicImportReference()
                {
                    Assembly = t.Assembly.GetName().Name,
                    Import = t.Namespace,
                });
            }

            //import UiPath.Core namespaces
            DefaultVisualBasicSettings.ImportReferences.Add(new VisualBasicImportReference()
            {
                Assembly = "UiPath.Core",
                Import = "UiPath.Core",
            });
            DefaultVisualBasicSettings.ImportReferences.Add(new VisualBasicImportReference()
            {
                Assembly = "UiPath.Core.Activities",
                Import = "UiPath.Core.Activities",
            });
        }

        /// <summary>
        /// Filled only by the static constructor, so it is complete before any instance exists.
        /// </summary>
        internal static VisualBasicSettings DefaultVisualBasicSettings;

        /// <summary>
        /// Fixed file name in the temp folder; GetRootInstance overwrites this same file on every
        /// call.
        /// </summary>
        const string TempWorkflowName = "TempWorkflow.xaml";
        /// <summary>
        /// Marker kept at the start of DisplayName; the "Private" attached property has no storage
        /// of its own and reads and writes this prefix.
        /// </summary>
        const string PrivatePrefix = "Private: ";
        IHostObjectContract _host;
        WorkflowDesigner _workflowDesigner;
        /// <summary>
        /// Boundary in the designer context menu: AddMenuItem inserts before it unless asked to
        /// append after it.
        /// </summary>
        Separator _enableDisableSeparator;

        ValidationErrorService _validationErrorService;
        ActivityBuilderExtension _activityBuilderExtension;

        public string Text
        {
            get
            {
                // Flush writes pending model edits into Text; without it the returned XAML could
                // lag behind the canvas.
                _workflowDesigner.Flush();
                return _workflowDesigner.Text;
            }
        }

        /// <summary>
        /// Setter is idempotent: setting true on "Assign" gives "Private: Assign", and setting true
        /// again leaves it unchanged. Setting false strips exactly the prefix length, giving back
        /// "Assign".
        /// </summary>
        AttachedProperty<bool> _makePrivateOption = new AttachedProperty<bool>()
        {
            IsBrowsable = true,
            Name = "Private",
            OwnerType = typeof(Activity),
            Getter = (ModelItem mi) => mi.Properties["DisplayName"].ComputedValue.ToString().StartsWith(PrivatePrefix),
            Setter = (ModelItem mi, bool value) =>
            {
                var displayName = mi.Properties["DisplayName"].ComputedValue.ToString();
                if (value && !displayName.StartsWith(PrivatePrefix))
                {
                    displayName = PrivatePrefix + displayName;
                }
                else if (!value && displayName.StartsWith(PrivatePrefix))
                {
                    displayName = displayName.Remove(0, PrivatePrefix.Length);
                }

                mi.Properties["DisplayName"].SetValue(displayName);
            }
        };

        /// <summary>
        /// Publishes the load error service before any file is loaded, so XAML load problems reach
        /// the given service instead of the designer's own handling.
        /// </summary>
        public DesignerAddIn(IXamlLoadErrorService errorService)
        {
            _workflowDesigner = new WorkflowDesigner();
            _workflowDesigner.Context.Services.Publish(errorService);

            _validationErrorService = new ValidationErrorService();
            _workflowDesigner.Context.Services.Publish<IValidationErrorService>(_validationErrorService);

            var configService = _workflowDesigner.Context.Services.GetRequiredService<DesignerConfigurationService>();
            configService.TargetFrameworkName = new FrameworkName(".NETFramework,Version=v4.5");

            configService.MultipleItemsContextMenuEnabled = false;
            configService.LoadingFromUntrustedSourceEnabled = true;

            WorkflowDesignerIcons.UseWindowsStoreAppStyleIcons();

            // to avoid conflicts between color codes, add Studio colors dictionary
            // after all presentation-activities.xaml dictionaries were loaded by the designer
            var themeResources = (ResourceDictionary)Application.LoadComponent(new Uri("UiStudio;component/Themes/Colors.xaml", UriKind.RelativeOrAbsolute));
            // PropertyInspectorFontAndColorData takes a XAML string, so the loaded dictionary is
            // copied into a Hashtable and serialized.
            _workflowDesigner.PropertyInspectorFontAndColorData = XamlServices.Save(new Hashtable(themeResources));
        }

        /// <summary>
        /// Until this runs, _host is null and ModelService_ModelChanged drops model changes without
        /// notifying anyone.
        /// </summary>
        public void Initialize(IHostObjectContract hostObj)
        {
            this._host = hostObj;
        }

        /// <summary>
        /// Returning null gives the remoted object an infinite lease, so it is not collected while
        /// the host still holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public FrameworkElement GetDesignView()
        {
            // Clears any process-wide cursor override when the pointer comes back over the canvas.
            // Each call to this method attaches another handler.
            _workflowDesigner.View.MouseEnter += (s, e) =>
            {
                // restore cursor when moving the mouse back inside the designer;
                Mouse.OverrideCursor = null;
            };
            return (FrameworkElement)_workflowDesigner.View;
        }

        public FrameworkElement GetPropertyGrid()
        {
            return (FrameworkElement)_workflowDesigner.PropertyInspectorView;
        }

        public FrameworkElement GetOutlineView()
        {
            return (FrameworkElement)_workflowDesigner.OutlineView;
        }

        public void Load(string file)
        {
            try
            {
                // Hooked before loading so that a FileLoadException raised on the dispatcher
                // during load reaches Dispatcher_UnhandledException.
                _workflowDesigner.View.Dispatcher.UnhandledException += Dispatcher_UnhandledException;

                // The returned activity is discarded; any parse or type-resolution failure throws
                // here into the catch below, before the designer loads the file.
                LoadActivity(file);
                _workflowDesigner.Load(file);

                var modelService = _workflowDesigner.Context.Services.GetService<ModelService>();
                // Returning here leaves _activityBuilderExtension null and skips commands,
                // attached properties and the drop hook.
                if (modelService == null)
                    return;

                // unregister first to be sure there is no double event registration
                modelService.ModelChanged -= ModelService_ModelChanged;
                modelService.ModelChanged += ModelService_ModelChanged;
                // A new extension is built for each Load; the insertion, focus, variable and
                // command members all go through it.
                _activityBuilderExtension = new ActivityBuilderExtension(modelService);

                // Keeps the extension's SelectedVariableName in step with the designer selection;
                // see SelectionChanged.
                _workflowDesigner.Context.Items.Subscribe<Selection>(SelectionChanged);

                _workflowDesigner.Context.Services.Publish<IExpressionEditorService>(new EditorService(_workflowDesigner.Context));

                // The expression editor, the completion provider and the namespace set are
                // published as designer services, so the expression editors can find them in the
                // Context.
                var projectAssembly = VBExpressionEditorSyntaxLanguage.ProjectAssembly;
                _workflowDesigner.Context.Services.Publish<IProjectAssembly>(projectAssembly);
                _workflowDesigner.Context.Services.Publish<VBCompletionProvider>(
                    new CustomVBCompletionProvider(true));

                _workflowDesigner.Context.Services.Publish<ImmutableHashSet<string>>(VBExpressionEditorSyntaxLanguage.Namespaces);

                // Must run after the extension exists, because the command bindings come from it.
                AddCustomCommands();
                AddAttachedProperties();

            }
            catch
            {
                // Undoes the dispatcher and selection subscriptions made above, so a failed load
                // leaves no handlers behind, then rethrows to the caller.
                UsubscribeWorkflowDesignerEvents();
                throw;
            }

            try
            {
                // Kept in its own try so that a failure to hook drag-and-drop is only traced and
                // does not fail a load that otherwise worked.
                _workflowDesigner.View.PreviewDrop += View_PreviewDrop;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Only acts on toolbox drops whose payload is an ActivityViewModel. The display name is
        /// sent as feature usage to Exceptionless when the "enableFeatureUsage" setting allows it
        /// (the default is true) and is always reported to the analytics provider. e.Handled is not
        /// set, so the drop itself still goes ahead, and every exception is swallowed.
        /// </summary>
        private void View_PreviewDrop(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent("ToolboxItemViewModel") && e.Data.GetData("ToolboxItemViewModel") is ActivityViewModel)
                {
                    var activity = (ActivityViewModel)e.Data.GetData("ToolboxItemViewModel");
                    var featureName = activity.DisplayName;
                    if (ExceptionlessClient.Default.Configuration.Settings.GetBoolean("enableFeatureUsage", true))
                    {
                        ExceptionlessClient.Default.SubmitFeatureUsage(featureName);
                    }
                    AnalyticsProvider.Instance.FeatureStart(featureName);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the file through a XamlResolver-backed reader. ActivityXamlServices.CreateReader
        /// wraps it so that an x:Class workflow is loaded as a runnable activity rather than an
        /// ActivityBuilder. The using blocks dispose all three readers after Load returns.
        /// </summary>
        public static Activity LoadActivity(string file)
        {
            var xamlResolver = new XamlResolver();

            using (StreamReader sr = new StreamReader(file))
            {
                using (XamlXmlReader r = new XamlXmlReader(sr, xamlResolver))
                {
                    using (System.Xaml.XamlReader r2 = ActivityXamlServices.CreateReader(r))
                    {
                        return ActivityXamlServices.Load(r2); 
                    }
                }
            }
        }

        public void Save(string file)
        {
            _workflowDesigner.Save(file);
        }

        /// <summary>
        /// Runs the designer's built-in save-as-image command with the canvas as its target.
        /// </summary>
        public void SaveAsImage()
        {
            ((RoutedCommand)DesignerView.SaveAsImageCommand).Execute(_workflowDesigner.View, null);
        }

        /// <summary>
        /// Saves the root's implementation with its DisplayName set to the file name without its
        /// extension, for example "C:\w\Main.xaml" gives "Main". This renames the live model object
        /// too. Failures are only traced, so the caller gets no error.
        /// </summary>
        public void SaveActivity(string filePath)
        {
            try
            {
                var activity = _activityBuilderExtension.Root.Implementation;
                activity.DisplayName = Path.GetFileNameWithoutExtension(filePath);
                XamlServices.Save(filePath, activity);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public string FocusActivity(string activityId)
        {
            // A null or empty id returns "" without touching the extension, which may still be
            // null at this point.
            if (string.IsNullOrEmpty(activityId))
                return string.Empty;

            return _activityBuilderExtension.FocusActivity(activityId);
        }

        /// <summary>
        /// Focuses the root implementation by its Id. If nothing is loaded, the resulting exception
        /// is traced and ignored.
        /// </summary>
        public void SelectRoot()
        {
            try
            {
                var rootActivity = _activityBuilderExtension.Root.Implementation;

                _activityBuilderExtension.FocusActivity(rootActivity.Id);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Returns true when there are no errors or only warnings. For a list [warning, error] it
        /// navigates the designer to the error and returns false. An exception is traced, and the
        /// value reached so far is returned.
        /// </summary>
        public bool Validate()
        {
            var result = true;
            try
            {
                if (_validationErrorService == null || _validationErrorService.ErrorList == null ||
                    _validationErrorService.ErrorList.Count == 0)
                {
                    return result;
                }

                var firstError = _validationErrorService.ErrorList.FirstOrDefault(errorInfo => !errorInfo.IsWarning);
                if (firstError != null)
                {
                    result = false;
                    _workflowDesigner.Context.Services.GetService<ValidationService>().NavigateToError(firstError);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Skips warnings, like Validate, and returns null when only warnings are listed.
        /// </summary>
        public ValidationErrorInfo GetFirstValidationError()
        {
            return _validationErrorService.ErrorList.FirstOrDefault(errorInfo => !errorInfo.IsWarning);
        }

        public T GetContextItem<T>() where T : ContextItem
        {
            return _workflowDesigner.Context.Items.GetValue<T>();
        }

        public ModelSearchService GetSearchService()
        {
            return _workflowDesigner.Context.Services.GetService<ModelSearchService>();
        }

        /// <summary>
        /// Places the new node at the next free flowchart position through an undoable view-state
        /// change. On failure the exception is swallowed and the node keeps its default placement.
        /// </summary>
        private void SetFlowchartNodePosition(ModelItem flowchart, ModelItem node)
        {
            try
            {
                var viewStateService = _workflowDesigner.Context.Services.GetService<ViewStateService>();
                var position = flowchart.GetNewNodePosition(viewStateService);
                viewStateService.StoreViewStateWithUndo(node, "ShapeLocation", position);
            }
            catch { }
        }

        /// <summary>
        /// A null activity is a no-op, and any failure during insertion is traced rather than
        /// thrown.
        /// </summary>
        public void InsertActivity(Activity activity, string wizardName, bool setAsStart = false, InsertType insertType = InsertType.Append)
        {
            if (activity == null)
                return;

            try
            {
                int index;
                var parentContainer = GetInsertionContainerAndIndex(insertType, out index);
                ModelItem modelItem;
                if (parentContainer == null)
                {
                    // there is no container to insert into: the activity becomes the designer root
                    modelItem = parentContainer = _activityBuilderExtension.SetRootActivity(activity);
                }
                else
                {
                    // index is -1 unless GetInsertionContainerAndIndex found the position of the
                    // target inside its parent.
                    modelItem = parentContainer.AddActivity(activity, index);
                }
                // When the activity became the root, it is passed as its own container, so the
                // flowchart branch in SetModelItemProperties applies only to real flowchart
                // parents.
                SetModelItemProperties(modelItem, parentContainer, wizardName, setAsStart);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// False only when the root is a state machine; an empty designer with no root still
        /// accepts insertion.
        /// </summary>
        public bool CanInsertActivity()
        {
            var root = GetRootActivity();
            return root == null || !root.IsStateMachine();
        }

        /// <summary>
        /// Picks the container and index: the root by default, or the primary selection for
        /// AtSelection when that selection wraps an Activity. A Sequence or Flowchart target
        /// receives the activity itself with index -1. Any other target gets its parent as the
        /// container and the slot after it, so an item at position 2 gives index 3. Returns null
        /// only when the chosen item is null.
        /// </summary>
        private ModelItem GetInsertionContainerAndIndex(InsertType insertType, out int index)
        {
            index = -1;
            var root = GetRootActivity();
            var modelItem = root;
            if (insertType == InsertType.AtSelection)
            {
                modelItem = SelectedItem();
                if (modelItem == null || !(modelItem.GetCurrentValue() is Activity))
                {
                    modelItem = root;
                }
            }

            if (modelItem != null && !modelItem.IsSequence() && !modelItem.IsFlowchart())
            {
                var parent = modelItem.GetParentContainer();
                if (parent != null)
                {
                    index = parent.IndexOf(modelItem);
                    // -1 means the item was not found in its parent and is passed through
                    // unchanged.
                    if (index != -1)
                        index = index + 1;
                    modelItem = parent;
                }
                else
                {
                    // A parentless non-container, such as a lone root activity, is wrapped in a
                    // new Sequence, and the returned item becomes the container.
                    modelItem = ActivityHelper.SurroundItemWithSequence(modelItem, _workflowDesigner.Context);
                }
            }

            return modelItem;
        }

        /// <summary>
        /// In a flowchart the added item is a FlowStep, so the optional start node and the position
        /// go on the step, while the name and focus go on the activity in its Action.
        /// </summary>
        private void SetModelItemProperties(ModelItem modelItem, ModelItem parentContainer, string wizardName, bool setAsStart)
        {
            var activityItem = modelItem;
            if (parentContainer.IsFlowchart() && modelItem.IsFlowStep())
            {
                if (setAsStart)
                {
                    parentContainer.Properties["StartNode"].SetValue(modelItem);
                }

                SetFlowchartNodePosition(parentContainer, modelItem);
                activityItem = modelItem.Properties["Action"].Value;
            }

            if (!string.IsNullOrWhiteSpace(wizardName))
            {
                // Humanize turns a wizard name such as "SendMail" into "Send mail" before it
                // becomes the display name.
                activityItem.Properties["DisplayName"].SetValue(wizardName.Humanize());
            }

            activityItem.Focus();
        }

        /// <summary>
        /// Returns the underlying object for activities, states, transitions, pick branches, flow
        /// switches and flow decisions. A FlowStep is unwrapped to its Action activity. Any other
        /// selection, or no selection, gives null.
        /// </summary>
        public object SelectedActivity()
        {
            var selectedItem = _workflowDesigner.Context.Items.GetValue<Selection>().PrimarySelection;
            if (selectedItem == null)
            {
                return null;
            }

            if (selectedItem.IsActivity() || selectedItem.IsState() || selectedItem.IsTransition() ||
                selectedItem.IsPickBranch() || selectedItem.IsFlowSwitch() || selectedItem.IsFlowDecision())
            {
                return selectedItem.GetCurrentValue();
            }

            if (selectedItem.IsFlowStep())
            {
                var node = selectedItem.Properties["Action"].Value;
                if (node != null)
                {
                    return node.GetCurrentValue();
                }
            }

            return null;
        }

        public ModelItem GetRootActivity()
        {
            // Needs a completed Load; before that _activityBuilderExtension is null.
            return _activityBuilderExtension.RootActivityModel;
        }

        public ModelItem SelectedItem()
        {
            return _workflowDesigner.Context.Items.GetValue<Selection>().PrimarySelection;
        }

        public void AddVariable(Variable variable, ModelItem scope = null)
        {
            // A null scope means the variable goes on the root. Afterwards the designer's
            // Variables panel is opened by checking its "buttonVariables1" toggle.
            ActivityBuilderExtension.AddVariable(variable, scope ?? GetRootActivity());
            (_workflowDesigner.Context.Services.GetService<DesignerView>().FindName("buttonVariables1") as ToggleButton).IsChecked = true;
        }

        public int GetVariableIndex()
        {
            return _activityBuilderExtension.GetVariableIndex();
        }

        /// <summary>
        /// Inserts just before _enableDisableSeparator. For items [Cut, Copy, separator] the new
        /// item lands at index 2, ahead of the separator. When afterSeparator is set, or the
        /// separator is absent, the item is appended at the end. Insert errors are swallowed.
        /// </summary>
        public void AddMenuItem(string headerText, ICommand command, bool afterSeparator)
        {
            if (_workflowDesigner.ContextMenu != null && _workflowDesigner.ContextMenu.Items != null)
            {
                try
                {
                    var index = _workflowDesigner.ContextMenu.Items.IndexOf(_enableDisableSeparator);
                    if (afterSeparator || index == -1)
                        index = _workflowDesigner.ContextMenu.Items.Count;

                    _workflowDesigner.ContextMenu.Items.Insert(index, new MenuItem() { Header = headerText, Command = command });
                }
                catch { }
            }
        }

        public void AddMenuItem(string headerText, ICommand command)
        {
            AddMenuItem(headerText, command, false);
        }

        public void ExtractAsWorkflow(string workflowName)
        {
            ActivityBuilderExtension.ExtractAsWorkflow(SelectedItem(), workflowName);
        }

        /// <summary>
        /// Returns null when nothing is loaded or the lookup throws.
        /// </summary>
        public string GetInvokedWorkflow()
        {
            try
            {
                if (_activityBuilderExtension == null)
                    return null;

                return ActivityBuilderExtension.GetInvokedWorkflow(SelectedItem());
            }
            catch
            {
                return null;
            }
        }

        public List<ModelItem> GetVariablesInScope()
        {
            return ActivityBuilderExtension.GetVariablesInScope(SelectedItem());
        }

        /// <summary>
        /// Toggles a breakpoint on the debug view's selected location; new ones are Enabled |
        /// Bounded. With no selection it returns without change.
        /// </summary>
        public void ToggleBreakpoint()
        {
            var debugView = _workflowDesigner.DebugManagerView;
            var location = debugView.SelectedLocation;
            try
            {
                if (location == null)
                    return;

                if (debugView.GetBreakpointLocations().ContainsKey(location))
                {
                    debugView.DeleteBreakpoint(location);
                }
                else
                {
                    debugView.InsertBreakpoint(location, BreakpointTypes.Enabled | BreakpointTypes.Bounded);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public void RemoveHighlight()
        {
            _workflowDesigner.DebugManagerView.CurrentLocation = null;
        }

        /// <summary>
        /// Builds two mappings. The first maps the runtime activity tree, loaded from the file as
        /// last saved on disk, onto a temp-reloaded copy of the designer tree; it is keyed by
        /// runtime activities and returned by Id. The second maps the designer tree onto itself and
        /// updates the debugger only when both mappings succeed. Returns null when the temp root is
        /// not an ActivityBuilder. On errors it still returns whatever was collected.
        /// </summary>
        public Dictionary<string, SourceLocation> BuildSourceLocationMapping()
        {
            // Flush first so that the temp save in GetRootInstance includes the latest edits.
            _workflowDesigner.Flush();

            var sourceLocationForTrees = new Dictionary<object, SourceLocation>();
            var sourceLocations = new Dictionary<object, SourceLocation>();

            var root = GetRootInstance();
            if (root == null)
                return null;

            var tree = ((IDebuggableWorkflowTree)root).GetWorkflowRoot();
            var loadedFile = _workflowDesigner.Context.Items.GetValue<WorkflowFileItem>().LoadedFile;

            var hasErrors = false;
            try
            {
                SourceLocationProvider.CollectMapping(
                    GetRootRuntimeWorkflowElement(loadedFile), tree, sourceLocationForTrees, loadedFile);
            }
            catch
            {
                hasErrors = true;
            }

            try
            {
                SourceLocationProvider.CollectMapping(tree, tree, sourceLocations, loadedFile);
            }
            catch
            {
                hasErrors = true;
            }

            if (!hasErrors)
            {
                ((_workflowDesigner.DebugManagerView as DebuggerService)).UpdateSourceLocations(sourceLocations);
            }

            var dict = new Dictionary<string, SourceLocation>();
            if (sourceLocationForTrees != null)
            {
                foreach (var key in sourceLocationForTrees.Keys)
                {
                    var activity = key as Activity;
                    if (activity != null)
                    {
                        dict.Add(activity.Id, sourceLocationForTrees[key]);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Saves the current designer to the temp file and loads it into a separate
        /// WorkflowDesigner, so the live model is not replaced. The result is null when there is no
        /// ModelService or the root is not an ActivityBuilder.
        /// </summary>
        ActivityBuilder GetRootInstance()
        {
            // temp designer is used to avoid flushing the current designer
            var tempDesigner = new WorkflowDesigner();
            var path = Path.Combine(FileDialogHelper.GetTempFolder(), TempWorkflowName);
            _workflowDesigner.Save(path);
            tempDesigner.Load(path);

            var modelService = tempDesigner.Context.Services.GetService<ModelService>();
            object rootInstance = null;
            if (modelService != null)
            {
                rootInstance = modelService.Root.GetCurrentValue();
            }

            return rootInstance as ActivityBuilder;
        }

        public bool IsBreakpointSet(SourceLocation location, bool highlightLocation)
        {
            // Normalizes the incoming location to the debug view's own SourceLocation instance, so
            // the dictionary lookup matches.
            location = _workflowDesigner.DebugManagerView.GetExactLocation(location);
            var result = _workflowDesigner.DebugManagerView.GetBreakpointLocations().ContainsKey(location);
            if (result || highlightLocation)
            {
                // The highlight is set through the view's Dispatcher, so callers on other threads
                // still update it on the UI thread, and Invoke waits for completion.
                _workflowDesigner.View.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    _workflowDesigner.DebugManagerView.CurrentLocation = location;
                }));
            }
            // Send priority runs the command requery before other queued work, so debugger command
            // states refresh right away.
            _workflowDesigner.View.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                CommandManager.InvalidateRequerySuggested();
            }));
            return result;
        }

        /// <summary>
        /// Returns the first child of the loaded root that is not a VisualBasicValue&lt;T&gt; or
        /// Literal&lt;T&gt; expression. For children [Literal&lt;string&gt;,
        /// VisualBasicValue&lt;int&gt;, Sequence] it returns the Sequence. If no later child
        /// exists, the last one visited is returned even when it is an expression. CacheMetadata
        /// must run first, or GetActivities has no children to report.
        /// </summary>
        static Activity GetRootRuntimeWorkflowElement(string workflowFile)
        {
            var activity = ActivityXamlServices.Load(workflowFile);
            WorkflowInspectionServices.CacheMetadata(activity);
            var activities = WorkflowInspectionServices.GetActivities(activity);
            var enumerator = activities.GetEnumerator();
            enumerator.MoveNext();
            do
            {
                activity = enumerator.Current;
            } while (
                enumerator.MoveNext() && (
                    activity.GetType().IsGenericType && (
                        activity.GetType().GetGenericTypeDefinition().Equals(typeof(VisualBasicValue<>)) ||
                        activity.GetType().GetGenericTypeDefinition().Equals(typeof(Literal<>)))));
            return activity;
        }

        /// <summary>
        /// Forwards changes to the host across the add-in boundary. Host failures are traced so
        /// they do not break editing.
        /// </summary>
        private void ModelService_ModelChanged(object sender, EventArgs e)
        {
            try
            {
                if (_host != null)
                {
                    _host.NotifyModelChanged(sender, e);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        private void SelectionChanged(Selection newSelection)
        {
            // Reads the current primary selection from the Context rather than the argument. A
            // null selection leaves the previous SelectedVariableName in place.
            var item = _workflowDesigner.Context.Items.GetValue<Selection>().PrimarySelection;
            if (item == null)
            {
                return;
            }

            // Stores the ToString of whatever object is selected.
            _activityBuilderExtension.SelectedVariableName = item.GetCurrentValue().ToString();
        }

        private void AddAttachedProperties()
        {
            // set attached properties for Activity
            _workflowDesigner.Context.Services
                .GetService<AttachedPropertiesService>().AddProperty(_makePrivateOption);
        }

        /// <summary>
        /// Binds the extension's commands on the canvas, then appends the separator to the existing
        /// menu. The first two items are inserted before it and the last two appended after it,
        /// giving: ..., Remove Sequence, Surround with Try Catch, separator, Disable Activity,
        /// Enable Activity.
        /// </summary>
        private void AddCustomCommands()
        {
            RegisterCommands();

            _workflowDesigner.View.CommandBindings.Add(_activityBuilderExtension.DisableActivity);
            
            _workflowDesigner.View.CommandBindings.Add(_activityBuilderExtension.SurroundWithTry);
            
            _workflowDesigner.View.CommandBindings.Add(_activityBuilderExtension.RemoveSequence);
            
            _workflowDesigner.View.CommandBindings.Add(_activityBuilderExtension.RemoveUnusedVariables);

            _workflowDesigner.View.CommandBindings.Add(_activityBuilderExtension.MoveVariablesToGlobalScope);

            _workflowDesigner.View.CommandBindings.Add(_activityBuilderExtension.EnableActivity);

            if (_workflowDesigner.ContextMenu != null)
            {
                // add menu items at the end
                _enableDisableSeparator = new Separator();
                _workflowDesigner.ContextMenu.Items.Add(_enableDisableSeparator);

                AddMenuItem("Remove Sequence", ActivityBuilderExtension.RemoveSequenceCommand);
                AddMenuItem("Surround with Try Catch (Ctrl+T)", ActivityBuilderExtension.SurroundWithTryCommand);
                AddMenuItem("Disable Activity (Ctrl+D)", ActivityBuilderExtension.DisableActivityCommand, true);
                AddMenuItem("Enable Activity (Ctrl+E)", ActivityBuilderExtension.EnableActivityCommand, true);
            }
        }

        /// <summary>
        /// Reverses RegisterCommands and removes the canvas command bindings added in
        /// AddCustomCommands. Requires the extension from Load.
        /// </summary>
        private void RemoveCustomCommands()
        {
            UnregisterCommands();
            _workflowDesigner.View.CommandBindings.Remove(_activityBuilderExtension.DisableActivity);
            _workflowDesigner.View.CommandBindings.Remove(_activityBuilderExtension.SurroundWithTry);
            _workflowDesigner.View.CommandBindings.Remove(_activityBuilderExtension.RemoveSequence);
            _workflowDesigner.View.CommandBindings.Remove(_activityBuilderExtension.RemoveUnusedVariables);
            _workflowDesigner.View.CommandBindings.Remove(_activityBuilderExtension.MoveVariablesToGlobalScope);
        }

        /// <summary>
        /// Unsubscribes the dispatcher and selection handlers, detaches ModelChanged, closes open
        /// expression editors, then removes commands. Assumes Load published the expression editor
        /// service.
        /// </summary>
        public void Close()
        {
            UsubscribeWorkflowDesignerEvents();

            // unsubscribe from model service events
            var modelService = _workflowDesigner.Context.Services.GetService<ModelService>();
            if (modelService != null)
            {
                modelService.ModelChanged -= ModelService_ModelChanged;
            }
            _workflowDesigner.Context.Services.GetService<IExpressionEditorService>().CloseExpressionEditors();

            RemoveCustomCommands();
        }

        /// <summary>
        /// Deletes the first breakpoint and calls itself, re-reading the locations each time, until
        /// none remain. The recursion depth equals the breakpoint count.
        /// </summary>
        public void RemoveAllBreakpoints()
        {
            var debugView = _workflowDesigner.DebugManagerView;
            if (debugView.GetBreakpointLocations().Count == 0)
            {
                return;
            }
            debugView.DeleteBreakpoint(debugView.GetBreakpointLocations().Keys.First());
            RemoveAllBreakpoints();
        }

        public void RegisterCommands()
        {
            // The command manager comes from the Catel service locator; the three commands are
            // registered under fixed names that UnregisterCommands must match exactly.
            var commandManager = Catel.IoC.ServiceLocator.Default.ResolveType<Catel.MVVM.ICommandManager>();
            commandManager.RegisterCommand("DisableActivityCommand", ActivityBuilderExtension.DisableActivityCommand);
            commandManager.RegisterCommand("EnableActivityCommand", ActivityBuilderExtension.EnableActivityCommand);
            commandManager.RegisterCommand("SurroundWithTryCommand", ActivityBuilderExtension.SurroundWithTryCommand);
        }

        public void UnregisterCommands()
        {
            var commandManager = Catel.IoC.ServiceLocator.Default.ResolveType<Catel.MVVM.ICommandManager>();
            commandManager.UnregisterCommand("DisableActivityCommand", ActivityBuilderExtension.DisableActivityCommand);
            commandManager.UnregisterCommand("EnableActivityCommand", ActivityBuilderExtension.EnableActivityCommand);
            commandManager.UnregisterCommand("SurroundWithTryCommand", ActivityBuilderExtension.SurroundWithTryCommand);
        }

        private void UsubscribeWorkflowDesignerEvents()
        {
            // Shared by the Load failure path and Close; it removes only what Load subscribed to.
            _workflowDesigner.View.Dispatcher.UnhandledException -= Dispatcher_UnhandledException;
            _workflowDesigner.Context.Items.Unsubscribe<Selection>(SelectionChanged);
        }

        /// <summary>
        /// Marks only a FileLoadException with this exact HResult as handled and traces it. Every
        /// other exception is left unhandled for the rest of the dispatcher's handlers.
        /// </summary>
        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            FileLoadException ex;
            if ((ex = e.Exception as FileLoadException) != null)
            {
                e.Handled = ex.HResult == -2146234304;

                if (e.Handled)
                {
                    Trace.TraceError("Handled in DesginerAddIn: {0}", ex);
                }
            }
        }
    }
}
