/*
 * Drives a WPF tree of UI elements, rooted at a desktop node, in which the user marks a target
 * element and an optional relative (anchor) element. Bound commands indicate elements on screen,
 * pick or focus nodes, search under a node, or refresh. Most of them end in BuildTreeWithElement,
 * whose nested TreeBuildingContext walks an element's ancestor chain down from the root and
 * returns the node at its end. Nodes holds the root shown by the view, and RootNode, SelectedNode,
 * TargetElementNode and RelativeElementNode point into it. Target builds clear the tree, while
 * anchor builds reuse its root so both paths stay visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Catel.Windows;
using UiPath.Core;
using UiPath.SelectorEditor.Models;
using UiPath.SelectorEditor.LocalizationResources;

namespace UiPath.SelectorEditor
{
    /// <summary>
    /// Derives from the Catel ViewModelBase, so properties registered through RegisterProperty
    /// store their values in the base class and raise change notifications when set.
    /// </summary>
    public class UiTreeViewModel : ViewModelBase
    {
        #region Commands

        /// <summary>
        /// Resolved once in the constructor from the Catel service locator, and used only by
        /// FilterElements to run the exact and wildcard queries.
        /// </summary>
        private readonly IUiElementSearchService _searchService;

        public Command IndicateElementCommand { get; private set; }

        public Command IndicateRelativeElementCommand { get; private set; }

        public Command RefreshTreeCommand { get; private set; }

        public Command<NodeViewModel> SetTargetElementCommand { get; private set; }

        public Command<NodeViewModel> FocusNodeCommand { get; private set; }

        public Command<KeyEventArgs> KeyDownInTreeCommand { get; private set; }

        public Command ClearSearchCommand { get; private set; }

        public Command ClearTargetCommand { get; private set; }

        public Command ClearRelativeCommand { get; private set; }

        public Command<FilterSettings> SearchCommand { get; private set; }

        public Command<NodeViewModel> SetRelativeElementCommand { get; private set; }

        public Command<NodeViewModel> HighlightElementCommand { get; private set; }

        public Command<RoutedPropertyChangedEventArgs<object>> SelectItemInTreeCommand { get; private set; }

        public Command<MouseButtonEventArgs> ClickNodeInTreeCommand { get; private set; }

        /// <summary>
        /// Makes bound controls query the enabled state again for the seven commands that also
        /// subscribe to Executed in InitCommands; the commands created later in InitCommands are
        /// not included here.
        /// </summary>
        private void RaiseCommandsCanExecuteChanged()
        {
            IndicateElementCommand.RaiseCanExecuteChanged();
            IndicateRelativeElementCommand.RaiseCanExecuteChanged();
            RefreshTreeCommand.RaiseCanExecuteChanged();
            SetTargetElementCommand.RaiseCanExecuteChanged();
            FocusNodeCommand.RaiseCanExecuteChanged();
            KeyDownInTreeCommand.RaiseCanExecuteChanged();
            ClearSearchCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Creates every command object. It has to run before anything executes a command or calls
        /// RaiseCommandsCanExecuteChanged, which is why the constructor calls it before
        /// RefreshTreeCommand.Execute.
        /// </summary>
        private void InitCommands()
        {
            IndicateElementCommand = new Command(OnIndicateElementCommandExecute);
            IndicateRelativeElementCommand = new Command(OnIndicateRelativeElementCommandExecute);
            RefreshTreeCommand = new Command(OnRefreshCommandExecute);
            FocusNodeCommand = new Command<NodeViewModel>(OnFocusNodeCommandExecute);
            KeyDownInTreeCommand = new Command<KeyEventArgs>(OnKeyDownInTreeCommandExecute);
            SetTargetElementCommand = new Command<NodeViewModel>(OnSetTargetElementCommandExecute);
            ClearSearchCommand = new Command(OnClearSearchCommandExecute);
            //refresh commands who can execute state in case if these commands are executed
            EventHandler<CommandExecutedEventArgs> commandExecutedEventHandler =
                delegate { RaiseCommandsCanExecuteChanged(); };

            // One shared delegate is attached, so each of these seven commands raises can-execute
            // changes again after it runs, in addition to the calls made at the start of the
            // handlers.
            IndicateElementCommand.Executed += commandExecutedEventHandler;
            IndicateRelativeElementCommand.Executed += commandExecutedEventHandler;
            RefreshTreeCommand.Executed += commandExecutedEventHandler;
            FocusNodeCommand.Executed += commandExecutedEventHandler;
            KeyDownInTreeCommand.Executed += commandExecutedEventHandler;
            SetTargetElementCommand.Executed += commandExecutedEventHandler;
            ClearSearchCommand.Executed += commandExecutedEventHandler;

            // These commands are created without an Executed subscription and are left out of
            // RaiseCommandsCanExecuteChanged.
            SelectItemInTreeCommand = new Command<RoutedPropertyChangedEventArgs<object>>(OnSelectItemInTreeCommandExecute);
            ClickNodeInTreeCommand = new Command<MouseButtonEventArgs>(OnClickNodeInTreeCommandExecute);
            SetRelativeElementCommand = new Command<NodeViewModel>(OnSetRelativeElementCommandExecute);
            HighlightElementCommand = new Command<NodeViewModel>(OnHighlightElementCommandExecute);
            ClearRelativeCommand = new Command(OnClearRelativeCommandExecute);
            ClearTargetCommand = new Command(OnClearTargetCommandExecute);
            SearchCommand = new Command<FilterSettings>(OnSearchCommandExecute);
        }

        /// <summary>
        /// Lets the user point at an element on screen and returns it, or null if selection throws.
        /// Errors are logged and shown in a message box rather than passed on, so callers only need
        /// a null check.
        /// </summary>
        private UiElement IndicateElement()
        {
            // Captured before minimizing so the finally block can restore the same state on both
            // success and failure; with no current Application the getter reads Normal and the
            // setter does nothing.
            var initialWindowState = WindowState;
            try
            {
                //Minimize the selector editor to give access to highlighting & indicating an element
                //Do this also for relative element to lessen the risk of false anchorBase verifications
                WindowState = WindowState.Minimized;
                // Settings.UIStrategy chooses the selection strategy; the window stays minimized
                // for the whole call because the restore happens only in finally.
                return UiElement.SelectNode(Settings.UIStrategy);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                WindowState = initialWindowState;
            }
            return null;
        }
        
        /// <summary>
        /// Indicating a new target rebuilds the whole tree from the desktop down to the chosen
        /// element and drops the relative element, because the old anchor node belonged to the
        /// discarded tree.
        /// </summary>
        private void OnIndicateElementCommandExecute()
        {
            var selectedElem = IndicateElement();
            if (selectedElem == null)
            {
                return;
            }
            // The wait cursor is set only after indication returns, so it is not shown while the
            // user is choosing on screen; the finally block always resets it.
            Mouse.OverrideCursor = Cursors.Wait;
            RaiseCommandsCanExecuteChanged();
            try
            {
                // Called with default arguments, so Nodes is cleared first; if the path cannot be
                // built the call returns null and TargetElementNode becomes null.
                TargetElementNode = BuildTreeWithElement(selectedElem);
                RelativeElementNode = null;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Builds the path to the relative element into the existing tree (emptyTree false), so the
        /// target path stays in place. A null result is turned into an exception so that the user
        /// sees the cannot-find-anchor message.
        /// </summary>
        private void OnIndicateRelativeElementCommandExecute()
        {
            var selectedElem = IndicateElement();
            if (selectedElem == null)
            {
                return;
            }
            Mouse.OverrideCursor = Cursors.Wait;
            RaiseCommandsCanExecuteChanged();
            try
            {
                RelativeElementNode = BuildTreeWithElement(selectedElem, null, false);
                if (RelativeElementNode == null)
                {
                    throw new Exception(ExceptionMessages.CannotFindAnchor);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                //Element is not longer neded, release the associated native resources
                selectedElem.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds from the elements held by the current target and relative nodes. The
        /// constructor runs this command to build the first tree.
        /// </summary>
        private void OnRefreshCommandExecute()
        {
            RaiseCommandsCanExecuteChanged();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The null-conditional access passes null for a missing node, and
                // BuildWithTargetAndAnchorTask treats null as not valid.
                BuildWithTargetAndAnchorTask(TargetElementNode?.Element, RelativeElementNode?.Element);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Acts only when the root is a search results node; otherwise the normal desktop hierarchy
        /// is already shown. Rebuilding from the stored target and anchor elements brings back the
        /// tree shown before the search.
        /// </summary>
        private void OnClearSearchCommandExecute()
        {
            if (RootNode is SearchResultsNodeViewModel)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                RaiseCommandsCanExecuteChanged();
                try
                {
                    BuildWithTargetAndAnchorTask(TargetElementNode?.Element, RelativeElementNode?.Element);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// Makes a node picked in the tree the target; ChangeTargetNode returns without change for
        /// a null node or a node with no element.
        /// </summary>
        private void OnSetTargetElementCommandExecute(NodeViewModel node)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            RaiseCommandsCanExecuteChanged();
            try
            {
                ChangeTargetNode(node);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Selects a node. A relative node that is no longer part of the displayed tree, for
        /// example after a search replaced the root, is rebuilt into the tree and the rebuilt node
        /// is selected instead. Any other node is only marked selected.
        /// </summary>
        private void OnFocusNodeCommandExecute(NodeViewModel node)
        {
            if (node == null)
            {
                return;
            }
            // Contains climbs the node's Parent links and compares the top node with Nodes[0], so
            // this branch runs only for the anchor node when it hangs under a different root.
            if (node.Equals(RelativeElementNode) && !Contains(node))
            {
                Mouse.OverrideCursor = Cursors.Wait;
                RaiseCommandsCanExecuteChanged();
                try
                {
                    // emptyTree false adds the path beneath the current root without clearing the
                    // tree.
                    RelativeElementNode = BuildTreeWithElement(node.Element, null, false);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
                // Covers a failed rebuild, where BuildTreeWithElement returned null or threw
                // before the assignment.
                if (RelativeElementNode != null)
                {
                    RelativeElementNode.IsSelected = true;
                }
            }
            else
            {
                node.IsSelected = true;
            }
        }

        /// <summary>
        /// Pressing Enter in the tree makes the currently selected node the target; every other key
        /// is ignored.
        /// </summary>
        private void OnKeyDownInTreeCommandExecute(KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            Mouse.OverrideCursor = Cursors.Wait;
            RaiseCommandsCanExecuteChanged();
            try
            {
                ChangeTargetNode(SelectedNode);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// ShowExpandedDesktopNode also clears the target and the selected node, and replaces the
        /// tree with a single expanded desktop root.
        /// </summary>
        private void OnClearTargetCommandExecute()
        {
            RelativeElementNode = null;
            ShowExpandedDesktopNode();
        }

        /// <summary>
        /// Only the anchor is cleared; the tree and the target stay as they are.
        /// </summary>
        private void OnClearRelativeCommandExecute()
        {
            RelativeElementNode = null;
        }

        /// <summary>
        /// Selecting the root afterwards marks the search results node that FilterElements placed
        /// in Nodes, so the data view and title update.
        /// </summary>
        private void OnSearchCommandExecute(FilterSettings filterSettings)
        {
            FilterElements(filterSettings);
            RootNode.IsSelected = true;
        }

        /// <summary>
        /// The chosen node is stored directly and no tree is rebuilt, unlike indicating a relative
        /// element on screen.
        /// </summary>
        private void OnSetRelativeElementCommandExecute(NodeViewModel node)
        {
            RelativeElementNode = node;
        }

        private void OnHighlightElementCommandExecute(NodeViewModel node)
        {
            HighlightNode(node);
        }

        /// <summary>
        /// A tree selection change updates SelectedNode and highlights the newly selected element
        /// on screen through HighlightElementCommand.
        /// </summary>
        private void OnSelectItemInTreeCommandExecute(RoutedPropertyChangedEventArgs<object> e)
        {
            var node = e?.NewValue as NodeViewModel;
            if (node != null)
            {
                SelectedNode = node;
                HighlightElementCommand.Execute(node);
            }
            //SelectedItemChanged event also triggers with NewValue = null 
            //f.e. we can get this when a child node becomes inaccessible
            //have to mark this event as handled to stop it from propagating to parent nodes
            if (e != null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Keeps IsSelected in step with clicks, since the TreeView's own selection does not track
        /// nodes inside search results. Only double left clicks are marked handled.
        /// </summary>
        private void OnClickNodeInTreeCommandExecute(MouseButtonEventArgs e)
        {
            //Nodes can be located also in Search results that are not informed in the treeView control
            //Setting IsSelected property is needed to keep track of node selection
            var node = (e.OriginalSource as FrameworkElement)?.DataContext as NodeViewModel;
            if (node != null)
            {
                node.IsSelected = true;
            }

            //Consider a double click event valid only when is targeting a node in the TreeView
            //f.e. not on node property items, anchor type combo etc
            if (e.LeftButton != MouseButtonState.Pressed || e.ClickCount < 2)
            {
                return;
            }
            // Marking the double click handled stops it from bubbling further up the visual tree.
            e.Handled = true;
        }

        /// <summary>
        /// Searches beneath the selected node, or beneath the root if nothing is selected, and
        /// replaces the tree with one search results node holding the matches. The exact query runs
        /// first, and the wildcard query runs only when the exact one finds nothing. Errors are
        /// shown in a message box; for the "selector" filter a fixed default message replaces the
        /// exception text.
        /// </summary>
        private void FilterElements(FilterSettings filterSettings)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                //NodeViewModel to act as parent for new search result node
                var parentNode = SelectedNode ?? RootNode;
                // With no selection and an empty Nodes collection there is nothing to search from;
                // the finally block still resets the cursor.
                if (parentNode == null)
                {
                    return;
                }
                // Filter queries are built by the parent node from the FilterBy and FilterValue of
                // the settings.
                var searchFilters = parentNode.GetFilterQueries(filterSettings.FilterBy, filterSettings.FilterValue);

                //Search for an exact match
                var searchResults = _searchService.Search(parentNode.Element, filterSettings.FindScope, searchFilters.ToArray());
                if (!searchResults.Any())
                {
                    //If no exact match are found try by searching for partial matches
                    searchFilters = parentNode.GetWildcardFilterQuery(filterSettings.FilterBy, filterSettings.FilterValue);
                    searchResults = _searchService.Search(parentNode.Element, filterSettings.FindScope, searchFilters.ToArray());
                }
                // ClearNodes also sets SelectedNode to null, so selection starts again inside the
                // search results.
                ClearNodes();
                var filteredNodes = new SearchResultsNodeViewModel();
                filteredNodes.AddChildren(searchResults);
                Nodes.Add(filteredNodes);
                // RootNode is now the search results node just added, because Nodes was cleared
                // first.
                RootNode.IsExpanded = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(filterSettings.FilterBy != "selector" ? ex.Message : strings.SearchErrorMessageBox_DefaultMessage,
                   strings.SearchError_MessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Decides whether a node belongs to the tree now shown by climbing Parent links to the top
        /// and comparing that node with Nodes[0]. Null input or an empty Nodes returns false. For
        /// example, a relative node built under a desktop root returns false once a search has
        /// placed a search results node at Nodes[0].
        /// </summary>
        private bool Contains(NodeViewModel node)
        {
            if (node == null || Nodes == null || Nodes.Count == 0)
            {
                return false;
            }
            var root = node;
            while (root.Parent != null)
            {
                root = root.Parent;
            }
            return root.Equals(Nodes[0]);
        }

        #endregion

        /// <summary>
        /// Nodes must exist before RefreshTreeCommand runs, because the refresh clears and fills
        /// it. Both element nodes are created even for null elements, so the refresh finds non-null
        /// nodes and decides from each element's validity whether to rebuild the tree or reset it.
        /// </summary>
        public UiTreeViewModel(UiElement targetElement = null, UiElement relativeElement = null)
        {
            _searchService = ServiceLocator.Default.ResolveType<IUiElementSearchService>();
            InitCommands();
            Nodes = new ObservableCollection<NodeViewModel>();
            TargetElementNode = new NodeViewModel(targetElement);
            RelativeElementNode = new NodeViewModel(relativeElement);
            RefreshTreeCommand.Execute();
        }
        
        #region Properties

        /// <summary>
        /// The end of the path to the target element, or null after a failed build or a reset to
        /// the desktop node.
        /// </summary>
        public NodeViewModel TargetElementNode
        {
            get { return GetValue<NodeViewModel>(TargetElementNodeProperty); }
            set { SetValue(TargetElementNodeProperty, value); }
        }

        public static readonly PropertyData TargetElementNodeProperty = RegisterProperty(nameof(TargetElementNode), typeof(NodeViewModel), null);

        /// <summary>
        /// The anchor node; null when no anchor is set or when its path could not be built.
        /// </summary>
        public NodeViewModel RelativeElementNode
        {
            get { return GetValue<NodeViewModel>(RelativeElementNodeProperty); }
            set { SetValue(RelativeElementNodeProperty, value); }
        }

        public static readonly PropertyData RelativeElementNodeProperty = RegisterProperty(nameof(RelativeElementNode), typeof(NodeViewModel), null);

        /// <summary>
        /// Set by the build methods and by tree selection changes; ClearNodes resets it to null so
        /// it never points into a tree that was removed.
        /// </summary>
        public NodeViewModel SelectedNode
        {
            get { return GetValue<NodeViewModel>(SelectedNodeProperty); }
            set { SetValue(SelectedNodeProperty, value); }
        }

        public static readonly PropertyData SelectedNodeProperty = RegisterProperty(nameof(SelectedNode), typeof(NodeViewModel), null);

        /// <summary>
        /// Has only a getter, so the collection instance stays the same after construction; its
        /// contents are cleared and refilled instead.
        /// </summary>
        public ObservableCollection<NodeViewModel> Nodes { get; }

        /// <summary>
        /// Null when Nodes is empty.
        /// </summary>
        private NodeViewModel RootNode => Nodes.FirstOrDefault();

        public override string Title
        {
            get { return strings.SelectorEditor_UiTree_Title; }
        }

        /// <summary>
        /// Passes through to the main window's state, so that IndicateElement can minimize and then
        /// restore the editor. Setting any state other than Minimized also activates the window to
        /// bring it to the front.
        /// </summary>
        public WindowState WindowState
        {
            get
            {
                if (Application.Current != null)
                {
                    return Application.Current.MainWindow.WindowState;
                }
                return WindowState.Normal;
            }
            set
            {
                if (Application.Current != null)
                {
                    Application.Current.MainWindow.WindowState = value;
                    if (value != WindowState.Minimized)
                    {
                        Application.Current.MainWindow.Activate();
                    }
                }
            }
        }

        #region Overrides of ViewModelBase

#pragma warning disable 618
        /// <summary>
        /// When the change reported is for Nodes, a notification for RootNode is raised as well,
        /// because RootNode is computed from Nodes and has no change event of its own.
        /// </summary>
        protected override void OnPropertyChanged(AdvancedPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Changes to any other property pass through with only the base handling.
            if (!e.PropertyName.Equals(nameof(Nodes)))
            {
                return;
            }
            //Nodes collection contains ONLY 1 element
            //The RootNode property actually points to the same element in the collection
            RaisePropertyChanged(nameof(RootNode));
        }
#pragma warning restore 618

#endregion

#endregion

        /// <summary>
        /// Returns to the initial state: the tree holds only an expanded, selected desktop root,
        /// with no target, no relative element and no search results.
        /// </summary>
        private void ShowExpandedDesktopNode()
        {
            ClearNodes();
            TargetElementNode = null;
            RelativeElementNode = null;
            Nodes.Add(new DesktopNodeViewModel());
            RootNode.IsExpanded = true;
            //Set IsSelected flag to update data view and title bar label
            RootNode.IsSelected = true;
            SelectedNode = RootNode;
        }

        /// <summary>
        /// Highlighting runs on a thread-pool task, so the UI thread is not blocked and the command
        /// returns at once; the task is not awaited.
        /// </summary>
        private static void HighlightNode(NodeViewModel node)
        {
            if (node != null)
            {
                System.Threading.Tasks.Task.Factory.StartNew(() => node.Highlight());
            }
        }

        /// <summary>
        /// Makes a node the target. When the root is a search results node or the root has more
        /// than one child, the tree is rebuilt around the node's element and the anchor is dropped,
        /// because its node belonged to the old tree. Otherwise the node is used as it stands.
        /// </summary>
        private void ChangeTargetNode(NodeViewModel node)
        {
            if (node?.Element == null)
            {
                return;
            }

            //rebuild tree for SearchResults or when Desktop node has more than 1 child
            if (RootNode is SearchResultsNodeViewModel || RootNode.Children.Count > 1)
            {
                TargetElementNode = BuildTreeWithElement(node.Element);
                RelativeElementNode = null;
            }
            else
            {
                TargetElementNode = node;
            }
        }

        /// <summary>
        /// Builds or extends the path from the desktop root down to selectedElem, and returns the
        /// node for selectedElem. It returns null when the element is null or a level of its
        /// ancestry cannot be matched. With emptyTree true, Nodes is cleared and a new desktop root
        /// is used; with false, the path is merged under Nodes[0]. topElement is passed on with
        /// selectedElem to UiElementHelper.GetAncestorHierarchy.
        /// </summary>
        private NodeViewModel BuildTreeWithElement(UiElement selectedElem, UiElement topElement = null, bool emptyTree = true)
        {
            if (selectedElem == null)
            {
                return null;
            }
            if (emptyTree)
            {
                Nodes.Clear();
            }
            //root is always DesktopNode in the tree
            NodeViewModel rootNode = null;
            if (emptyTree || Nodes.Count == 0)
            {
                rootNode = new DesktopNodeViewModel();
            }
            else
            {
                rootNode = Nodes[0];
            }
            //Context param wrapper for better readability of recursive algorithm
            var context = new TreeBuildingContext(rootNode, selectedElem, topElement, emptyTree);
            var buildingSucceeded = context.BuildTree();
            // The new root is added even when building failed, so the partly built path still
            // shows in the view.
            if (emptyTree)
            {
                //Initial root is created independent of Nodes, add it in order to make it visible
                Nodes.Add(rootNode);
            }
            // On success every node on the path is expanded, and the last node is both marked
            // selected and stored in SelectedNode.
            if (buildingSucceeded)
            {
                context.ExpandNodeHierarchy();
                NodeViewModel selectedNode = context.SelectedElement;
                //Set IsSelected flag to update data view and title bar label
                selectedNode.IsSelected = true;
                SelectedNode = selectedNode;
                return selectedNode;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// An element counts as valid only when it is non-null and IsValid returns true; both
        /// checks run before any rebuild. For example, with a valid target and a stale anchor, the
        /// tree shows only the target and the relative node is null. With neither valid, the tree
        /// resets to the desktop node.
        /// </summary>
        private void BuildWithTargetAndAnchorTask(UiElement target, UiElement anchor)
        {
            var hasValidTarget = target != null && target.IsValid();
            var hasValidAnchor = anchor != null && anchor.IsValid();

            // The target has to come first: its rebuild clears the tree, so the anchor is added
            // afterwards with emptyTree false, or the clear would wipe it.
            if (hasValidTarget)
            {
                //Rebuild Ui Tree if target element was indicated 
                TargetElementNode = BuildTreeWithElement(target);
                RelativeElementNode = null;
            }
            if (hasValidAnchor)
            {
                RelativeElementNode = BuildTreeWithElement(anchor, null, false);
            }
            if (!hasValidTarget && !hasValidAnchor)
            {
                //Reset tree to desktop node
                ShowExpandedDesktopNode();
            }
        }

        /// <summary>
        /// Clearing the selection along with the nodes keeps SelectedNode from pointing into a tree
        /// that is no longer shown.
        /// </summary>
        private void ClearNodes()
        {
            Nodes.Clear();
            SelectedNode = null;
        }

        //helper class containing necessary members/methods for building a tree
        //starting from a root node and subsequently rebuild structure after selected ui element
        //there is added hierarchy up to the topElement parent, if specified
        private class TreeBuildingContext
        {
            //The hierarchy of nodes starting from DesktopNodeViewModel up to the last descendent node
            private List<NodeViewModel> _nodeHierarchy;
            //The hierarchy of uielements under the target selected element, singled out in the designer 
            private List<UiElement> _elemHierarchy;

            //Lineage pointers with built nodes
            private NodeViewModel _currentNode;
            /// <summary>
            /// The node matched for the current hierarchy element. The InitChildrenFromElement
            /// calls here and in the resolve helpers write it, and BuildTree reads it to step down
            /// a level.
            /// </summary>
            private NodeViewModel _childNode;
            /// <summary>
            /// Passed unchanged to every InitChildrenFromElement call made during the build.
            /// </summary>
            private bool _emptyTree;
            //used to skip some addition cycles in case we found a serious inconsistency in desktop hierarchy
            //eg found element hierarchy is desktop->window2 but in fact window2 is not a child of desktop

            public NodeViewModel SelectedElement
            {
                // Null once building has stopped early; otherwise the last node on the path, which
                // is the node for the selected element.
                get
                {
                    if (!_elementFoundInTree)
                    {
                        return null;
                    }
                    return _nodeHierarchy.Last();
                }
            }

            /// <summary>
            /// Starts true and only ResolveUnfoundChildNode sets it false; once false, BuildTree
            /// stops and returns false.
            /// </summary>
            private bool _elementFoundInTree = true;

            /// <summary>
            /// The hierarchy list starts with the root, so ExpandNodeHierarchy expands it too, and
            /// _currentNode starts at the root as the parent for the first element.
            /// </summary>
            public TreeBuildingContext(NodeViewModel root, UiElement selectedElem, UiElement topElement, bool emptyTree)
            {
                _currentNode = root;
                _emptyTree = emptyTree;
                _nodeHierarchy = new List<NodeViewModel> { root };
                _elemHierarchy = UiElementHelper.GetAncestorHierarchy(selectedElem, topElement);
            }

            /// <summary>
            /// Walks the ancestor elements in list order, finding the child of the current node for
            /// each one and moving down to it. A miss goes to ResolveUnfoundChildNode, which either
            /// supplies the child, inserts an extra dialog or window level, or marks the build
            /// failed, and a failure stops the walk at once. For example, three elements that all
            /// match add three nodes after the root, and SelectedElement returns the third.
            /// </summary>
            public bool BuildTree()
            {
                foreach (var hierarchyElement in _elemHierarchy)
                {
                    _childNode = _currentNode.InitChildrenFromElement(hierarchyElement, _emptyTree);
                    if (_childNode == null)
                    {
                        ResolveUnfoundChildNode(hierarchyElement);
                    }
                    if (!_elementFoundInTree)
                    {
                        return false;
                    }
                    _currentNode = _childNode;
                    _nodeHierarchy.Add(_currentNode);
                }
                return true;
            }

            /// <summary>
            /// Marks every node on the path, the root included, as expanded, so the tree opens down
            /// to the selected element.
            /// </summary>
            public void ExpandNodeHierarchy()
            {
                foreach (var node in _nodeHierarchy)
                {
                    node.IsExpanded = true;
                }
            }

            //Perform various checks that might resolve current missing child node
            private void ResolveUnfoundChildNode(UiElement hierarchyElement)
            {
                // failed stays true unless a role-based discovery succeeds, and that discovery is
                // tried only when the missing element is from the "aa" subsystem and its parent is
                // from "win32".
                bool failed = true;
                var currentSubsystem = UiElementHelper.GetSubsystem(_currentNode.Element);
                if (UiElementHelper.GetSubsystem(hierarchyElement) == "aa" && currentSubsystem == "win32")
                {
                    //Known issue affecting Win32 internal dialogs that are unaccessible for Microsoft UIA 
                    //Make one quick attempt to discover elements declared with getCrtDialog func, but use a smaller timeout than the regular time set for indicating
                    int initTimeout = _currentNode.Element.Timeout;
                    // The parent's Timeout is lowered to 100 for the quick probes and then set
                    // back to the saved value. A dialog-role child is tried before a window-role
                    // child, and the window probe runs only if the dialog probe fails.
                    _currentNode.Element.Timeout = 100;
                    failed = !DiscoverChildWithRole("dialog", hierarchyElement) && !DiscoverChildWithRole("window", hierarchyElement);
                    _currentNode.Element.Timeout = initTimeout;
                }
                if (failed)
                {
                    //We STILL could not find the child not listed as embedded in parent, ignore the issue
                    Trace.TraceError("Child node not found, try ignoring the error: " + hierarchyElement.GetFriendlyName());
                    // The retry passes an extra true argument to InitChildrenFromElement. A null
                    // result means the element cannot be placed, and the whole build fails.
                    _childNode = _currentNode.InitChildrenFromElement(hierarchyElement, _emptyTree, true);
                    if (_childNode == null)
                    {
                        Trace.TraceError("Child node not found: " + hierarchyElement.GetFriendlyName());
                        _elementFoundInTree = false;
                    }
                }
            }

            /// <summary>
            /// On success, the role node becomes _currentNode and is added to _nodeHierarchy, and
            /// _childNode holds the target child. BuildTree then moves on from that child, so the
            /// extra level stays in the expanded path.
            /// </summary>
            private bool DiscoverChildWithRole(string role, UiElement hierarchyElement)
            {
                // Any exception from FindFirst is swallowed and leaves roleElement null, which
                // makes the method return false.
                UiElement roleElement = null;
                try
                {
                    // Looks only among the direct children of the current node's element for the
                    // first one with the given role.
                    roleElement = _currentNode.Element.FindFirst(FindScope.Children, new Selector(string.Format("<ctrl role='{0}'/>", role)));
                }
                catch
                {
                    //Do nothing
                }
                // Shared state changes only on full success. If the role node is found but the
                // target child is not under it, _currentNode and _nodeHierarchy stay unchanged and
                // _childNode is left null.
                if (roleElement != null)
                {
                    var roleNode = _currentNode.InitChildrenFromElement(roleElement, _emptyTree);
                    if (roleNode != null)
                    {
                        _childNode = roleNode.InitChildrenFromElement(hierarchyElement, _emptyTree);
                        if (_childNode != null)
                        {
                            _currentNode = roleNode;
                            _nodeHierarchy.Add(roleNode);
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }
}
