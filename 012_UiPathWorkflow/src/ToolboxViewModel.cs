/*
 * Drives the activities panel, which shows four trees: available activities, favorites, recent
 * ones and a compatibility group. The available and compatibility trees start from built-in types
 * and then follow the repository service. Its ActivitiesChanged and BusyChanged events are
 * marshalled to the UI dispatcher and applied by UpdateToolbox and UpdateLoadingStatus. Favorites
 * and Recent load only after the service finishes initializing; until then AddToFavorites and
 * AddToRecent buffer their input in pending lists, and those lists becoming null marks loading as
 * done. Clicks and drags feed Recent and raise InsertInWorkflow, search filters all four trees,
 * and Save writes Favorites and Recent back to their files.
 */
namespace UiPath.Workflow
{
    using Catel.IoC;
    using Catel.MVVM;
    using Caliburn.Micro;
    using Microsoft.Win32;
    using Orc.NuGetExplorer;
    using System;
    using System.Activities.Core.Presentation;
    using System.Activities.Core.Presentation.Factories;
    using System.Activities.Presentation;
    using System.Activities.Presentation.Toolbox;
    using System.Activities.Statements;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using UiPath.Configuration;
    using UiPath.Workflow.Documentation;
    using UiPath.Workflow.Properties;
    using UiPath.Workflow.Search;
    using UiPath.Workflow.Services;
    using UiPath.Workflow.Services.Interfaces;
    using UiPath.Workflow.ViewModels;

    public class ToolboxViewModel : Screen, ICommandProvider, ISearchLocation
    {
        /// <summary>
        /// Cap on Recent entries. AddToRecent inserts at the front and then trims any extra entries
        /// from the end.
        /// </summary>
        private const int RecentActivitiesMaximumNumber = 10;

        /// <summary>
        /// Simple assembly names checked by IsCompatibility. Activities from these assemblies go to
        /// the compatibility tree and are kept out of Favorites and Recent.
        /// </summary>
        private static readonly List<string> CompatibilityAssemblies = new List<string> { "UiPath.Activities", "UiPath.Framework.Activities", "UiPath.Enterprise.Activities"};

        /// <summary>
        /// The four trees in a fixed order. Operations that act on every tree use it: collapsing,
        /// expanding, clearing a search, tidying empty categories and removing activities.
        /// </summary>
        private readonly IEnumerable<ActivitiesTreeViewModel> _activitiesTrees;
        private IActivityRepositoryService _activityRepositoryService;
        private bool _areUpdatesAvailable;
        private bool _isLoading;
        /// <summary>
        /// Last activity that QueryContinueDrag recorded, so the repeated callbacks during one drag
        /// add it to Recent only once.
        /// </summary>
        private ActivityViewModel _lastRecentActivity;
        private bool _packagesUpdated;
        /// <summary>
        /// Buffers adds that arrive before Favorites and Recent are loaded.
        /// LoadFavoritesAndRecentActivities replays them and then sets both to null, which
        /// AddToFavorites and AddToRecent read as the loaded state.
        /// </summary>
        private List<ActivityViewModel> _pendingFavoritesActivities = new List<ActivityViewModel>();
        private List<ActivityViewModel> _pendingRecentActivities = new List<ActivityViewModel>();
        private bool _searchOnline;
        /// <summary>
        /// Last non-blank search text. It is reapplied to a tree after the tree gains an item, so
        /// the new item obeys the current filter; it is empty after the search is cleared.
        /// </summary>
        private string _searchValue;
        private ICommand _showPackagesCommand;

        public string Name { get; } = "Activities";

        /// <summary>
        /// Order matters here. The compatibility category and default toolbox exist before the
        /// service is resolved, and the update flags are copied after subscribing, so a change
        /// raised in between is still seen.
        /// </summary>
        public ToolboxViewModel()
        {
            ToolboxActivities = new ActivitiesTreeViewModel();
            FavoriteActivities = new ActivitiesTreeViewModel(UserConfiguration.FavoriteActivitiesXml);
            RecentActivities = new ActivitiesTreeViewModel(UserConfiguration.RecentActivitiesXml);
            CompatibilityActivities = new ActivitiesTreeViewModel();

            _activitiesTrees = new List<ActivitiesTreeViewModel>
            {
                ToolboxActivities,
                FavoriteActivities,
                RecentActivities,
                CompatibilityActivities
            };

            LoadDefaultCompatibilityActivities();
            LoadDefaultToolbox();
            _activityRepositoryService = ServiceLocator.Default.ResolveType<IActivityRepositoryService>();

            _activityRepositoryService.PackagesUpdatesAvailableChanged += ActivityRepositoryService_PackagesUpdatesAvailableChanged;
            _activityRepositoryService.PackagesUpdatedChanged += ActivityRepositoryService_PackagesUpdated;

            _areUpdatesAvailable = _activityRepositoryService.PackagesUpdatesAvailable;
            _packagesUpdated = _activityRepositoryService.PackagesUpdated;

            // The continuation runs when Initialize finishes in any state and may run off the UI
            // thread. This is why the loader hands its work to the dispatcher.
            _activityRepositoryService.Initialize().ContinueWith(_ =>
            {
                LoadFavoritesAndRecentActivities();
            });

            RegisterCommands();
        }

        private void LoadFavoritesAndRecentActivities()
        {
            // Runs on the UI thread because it changes collections bound to the view.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadFavoriteActivities();
                LoadRecentCategory();
                // Each pending list is nulled before it is replayed. AddToFavorites and
                // AddToRecent then take their direct path instead of putting the buffered items
                // back into the buffer.
                var pendingFavorites = _pendingFavoritesActivities;
                _pendingFavoritesActivities = null;
                foreach (var activity in pendingFavorites)
                {
                    AddToFavorites(activity);
                }
                var pendingRecent = _pendingRecentActivities;
                _pendingRecentActivities = null;
                foreach (var activity in pendingRecent)
                {
                    AddToRecent(activity);
                }
                // If the service is still busy, UpdateLoadingStatus does this tidying when loading
                // ends. Otherwise it is done here, because that call may already have run before
                // the trees were loaded.
                if(IsLoading == false)
                {
                    RemoveEmptyCategories();
                    ExpandRootCategories();
                }
            }));
        }

        /// <summary>
        /// The setters here and for PackagesUpdated and SearchOnline notify on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        public bool AreUpdatesAvailable
        {
            get => _areUpdatesAvailable;
            set
            {
                _areUpdatesAvailable = value;
                NotifyOfPropertyChange(() => AreUpdatesAvailable);
            }
        }

        public ActivitiesTreeViewModel CompatibilityActivities { get; internal set; }

        public ActivitiesTreeViewModel FavoriteActivities { get; internal set; }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
                // AllowDrop is raised by name, so anything bound to it is re-read whenever loading
                // starts or stops.
                NotifyOfPropertyChange("AllowDrop");
            }
        }

        public bool PackagesUpdated
        {
            get => _packagesUpdated;
            set
            {
                _packagesUpdated = value;
                NotifyOfPropertyChange(() => PackagesUpdated);
            }
        }

        public ActivitiesTreeViewModel RecentActivities { get; internal set; }

        public bool SearchOnline
        {
            get => _searchOnline;
            set
            {
                _searchOnline = value;
                NotifyOfPropertyChange(() => SearchOnline);
            }
        }

        public bool ShowCompatibility
        {
            // Backed by the application setting that Search and GetSearchResults also read. The
            // setter notifies only on a real change.
            get => Properties.Settings.Default.ShowCompatibilityActivities;
            set
            {
                if (value == Properties.Settings.Default.ShowCompatibilityActivities)
                {
                    return;
                }
                Properties.Settings.Default.ShowCompatibilityActivities = value;
                NotifyOfPropertyChange(() => ShowCompatibility);
            }
        }

        public ICommand ShowPackagesCommand
        {
            // Created once on first access and then reused, so RegisterCommands and
            // UnregisterCommands pass the same instance to the command manager.
            get { return _showPackagesCommand ?? (_showPackagesCommand = new RelayCommand(param => ShowPackagesWindow())); }
        }

        public ActivitiesTreeViewModel ToolboxActivities { get; internal set; }

        /// <summary>
        /// Raised by ActivityClicked on a double click.
        /// </summary>
        public event EventHandler<InsertInWorkflowEventArgs> InsertInWorkflow;

        /// <summary>
        /// Removes the node from its parent's Children. A failure, such as a node with no Parent,
        /// is traced instead of thrown.
        /// </summary>
        public static void DeleteActivity(object source)
        {
            try
            {
                if (source is ActivityViewModel model)
                {
                    model.Parent.Children.Remove(model);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public static void MouseDown(ActivityViewModel activityModel)
        {
            if (activityModel != null)
            {
                activityModel.IsSelected = true;
            }
        }

        public void ActivityClicked(StackPanel sender, ActivityViewModel activityModel, MouseButtonEventArgs e)
        {
            if (sender == null || activityModel == null)
            {
                return;
            }
            // A ClickCount of two or more is a double click: the activity is inserted through
            // InsertInWorkflow and recorded in Recent. A single click selects it and starts a
            // drag.
            if (e.ClickCount >= 2)
            {
                InsertInWorkflow?.Invoke(this, new InsertInWorkflowEventArgs { ToInsert = activityModel });
                AddToRecent(activityModel);
            }
            else
            {
                activityModel.IsSelected = true;
                // A type with no assembly-qualified name cannot be described in the drag data, so
                // the click only selects it.
                if (activityModel.ActivityType.AssemblyQualifiedName == null)
                {
                    return;
                }
                // The drag data carries the type name under the workflow item format and the view
                // model itself under a second key. DoDragDrop returns only once the drag ends.
                DataObject dataObject = new DataObject(DragDropHelper.WorkflowItemTypeNameFormat, activityModel.ActivityType.AssemblyQualifiedName);
                dataObject.SetData("ToolboxItemViewModel", activityModel);
                DragDrop.DoDragDrop(sender, dataObject, DragDropEffects.All);
            }
        }

        public void AddToFavorites(object source)
        {
            try
            {
                if (!(source is ActivityViewModel activity))
                {
                    return;
                }
                
                // Before loading finishes, the activity is only buffered; the compatibility check
                // runs when it is replayed.
                if (_pendingFavoritesActivities != null)
                {
                    _pendingFavoritesActivities.Add(activity);
                    return;
                }

                if (IsCompatibility(activity.ActivityType))
                {
                    //Do not allow compatibility activities into favorites
                    return;
                }

                if (FavoriteActivities.Root == null)
                {
                    return;
                }
                // Duplicates are matched by ActivityType, and an activity already present is left
                // where it is.
                var model = FavoriteActivities.Root.Children.FirstOrDefault(child =>
                {
                    return (child as ActivityViewModel)?.ActivityType == activity.ActivityType;
                });
                if (model == null)
                {
                    // A clone is added, which leaves the clicked node in its own tree.
                    FavoriteActivities.Root.Children.Add(activity.Clone());
                }

                // Reapplies the current filter so the new favorite is shown or hidden like the
                // rest. With no search text this does nothing.
                SearchActivitiesTree(FavoriteActivities, _searchValue);
              
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public void CollapseAll()
        {
            // The search box is cleared before the trees collapse.
            ClearSearchString();
            foreach (var tree in _activitiesTrees)
            {
                tree.CollapseAll();
            }
        }

        public void ExpandAllButtonClick()
        {
            // Holding Ctrl turns this button into an export of the available activities tree to a
            // file chosen in a save dialog.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExportToolbox();
                return;
            }

            ClearSearchString();
            foreach (var tree in _activitiesTrees)
            {
                tree.ExpandAll();
            }
        }

        public void QueryContinueDrag(ActivityViewModel activityModel, QueryContinueDragEventArgs e)
        {
            // Called repeatedly while a drag is in progress. The check against _lastRecentActivity
            // records each dragged activity once, and only while the left button alone is held, so
            // the same activity dragged twice in a row is not moved again.
            if (activityModel != _lastRecentActivity && activityModel != null && e.KeyStates == DragDropKeyStates.LeftMouseButton)
            {
                AddToRecent(activityModel);
                _lastRecentActivity = activityModel;
                SearchActivitiesTree(RecentActivities, _searchValue);
            }

        }

        public async Task RefreshToolbox()
        {
            ClearSearchString();
            // New activities arrive later through ActivitiesChanged rather than from this call's
            // result.
            await _activityRepositoryService.LoadActivitiesAsync();
        }

        public void SearchControl_ClearSearch()
        {
            // Resetting the stored text makes later reapplied searches do nothing.
            _searchValue = string.Empty;
            ClearSearch();
            SearchOnline = false;
        }

        public void SearchControl_StartSearch(TextRoutedEventArgs args)
        {
            // Blank or whitespace text is ignored, which keeps the previous search in place.
            if (string.IsNullOrWhiteSpace(args?.Text))
            {
                return;
            }
            _searchValue = args.Text;

            var isSearchSuccessfull = Search(_searchValue);
            // SearchOnline becomes true when no shown tree matched. SearchOnlinePackages then
            // opens the packages explorer with the same text.
            SearchOnline = !isSearchSuccessfull;
        }

        public void SearchOnlinePackages()
        {
            ShowPackagesWindowInternal(_searchValue);
        }

        public void ShowActivitiesOptions()
        {
            try
            {
                if (!(GetView() is ToolboxView view))
                {
                    return;
                }
                // A button without a context menu has nothing to show. Otherwise the menu opens
                // directly below the button.
                if (view.ShowTreeButton.ContextMenu == null)
                {
                    return;
                }
                view.ShowTreeButton.ContextMenu.PlacementTarget = view.ShowTreeButton;
                view.ShowTreeButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                view.ShowTreeButton.ContextMenu.IsOpen = true;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public void ShowPackagesWindow()
        {
            ShowPackagesWindowInternal();
        }

        public void AddToRecent(ActivityViewModel activity)
        {
            // Unlike in AddToFavorites, the compatibility check comes before buffering, so
            // compatibility activities never enter the pending list.
            if (IsCompatibility(activity.ActivityType))
            {
                return;
            }

            if (_pendingRecentActivities != null)
            {
                _pendingRecentActivities.Add(activity);
                return;
            }

            if (RecentActivities.Root == null)
            {
                return;
            }

            var model = RecentActivities.Root.Children.FirstOrDefault(child =>
            {
                return (child as ActivityViewModel)?.ActivityType == activity.ActivityType;
            });

            // Newest entries come first. A new activity goes to index 0; one already at index 0 is
            // left alone; one further down is removed, and a fresh clone is put at the front.
            if (model == null)
            {
                RecentActivities.Root.Children.Insert(0, activity.Clone());
            }
            else if (RecentActivities.Root.Children.IndexOf(model) != 0)
            {
                RecentActivities.Root.Children.Remove(model);
                RecentActivities.Root.Children.Insert(0, activity.Clone());
            }

            //Remove extra children
            int i = RecentActivities.Root.Children.Count();
            // Trims from the end so earlier indices stay valid. With 10 entries, adding a new one
            // gives 11, and index 10, the oldest, is removed.
            if (i > RecentActivitiesMaximumNumber)
            {
                for (int ind = i - 1; ind >= RecentActivitiesMaximumNumber; ind--)
                    RecentActivities.Root.Children.RemoveAt(ind);
            }
        }

        public void RegisterCommands()
        {
            var commandManager = ServiceLocator.Default.ResolveType<ICommandManager>();
            // The name and the command instance must match what UnregisterCommands passes.
            commandManager.RegisterCommand("ShowPackagesCommand", ShowPackagesCommand);
        }

        public void Save()
        {
            //Save Recent and Favorites into user directory
            try
            {
                // One try covers both saves, so if writing Recent throws, Favorites is not written
                // and the error is traced.
                RecentActivities.SaveToFile();
                FavoriteActivities.SaveToFile();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public void ShowPackagesWindowInternal(string searchText = null)
        {
            var packagesUiService = ServiceLocator.Default.ResolveType<IPackagesUIService>();
            // A null searchText is passed through as is; SearchOnlinePackages supplies the last
            // search text instead.
            packagesUiService.ShowPackagesExplorer(searchText);

            //Trigger the repo service to check for package updates asynchronously
            _activityRepositoryService.CheckForUpdatesAsync(CancellationToken.None);
        }

        public void UnregisterCommands()
        {
            var commandManager = ServiceLocator.Default.ResolveType<ICommandManager>();
            commandManager.UnregisterCommand("ShowPackagesCommand", ShowPackagesCommand);
        }

        protected override async System.Threading.Tasks.Task OnDeactivateAsync(bool close, System.Threading.CancellationToken cancellationToken)
        {
            // After deactivation the service reference is null. Repository events no longer reach
            // this view model, and a second deactivation skips this block.
            if (_activityRepositoryService != null)
            {
                _activityRepositoryService.ActivitiesChanged -= ActivityRepositoryService_ActivitiesChanged;
                _activityRepositoryService.BusyChanged -= ActivityRepositoryService_BusyChanged;
                _activityRepositoryService.PackagesUpdatesAvailableChanged -= ActivityRepositoryService_PackagesUpdatesAvailableChanged;
                _activityRepositoryService.PackagesUpdatedChanged -= ActivityRepositoryService_PackagesUpdated;
                _activityRepositoryService = null;
            }
            await base.OnDeactivateAsync(close, cancellationToken);
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);

            // Subscribes before reading the current list, so a change made after the read is still
            // delivered. Queued events run after this synchronous load.
            _activityRepositoryService.ActivitiesChanged += ActivityRepositoryService_ActivitiesChanged;
            // The service's current activities are applied as one Add batch, through the same path
            // as later change events.
            UpdateToolbox(_activityRepositoryService.Activities, NotifyCollectionChangedAction.Add);
            _activityRepositoryService.BusyChanged += ActivityRepositoryService_BusyChanged;
            UpdateLoadingStatus(_activityRepositoryService.IsBusy);
        }

        public static bool IsCompatibility(Type type)
        {
            // Compares only the simple assembly name, so the version and public key are ignored.
            return CompatibilityAssemblies.Contains(type.Assembly.GetName().Name);
        }

        private void ActivityRepositoryService_ActivitiesChanged(object sender, ActivitiesChangedArgs activitiesChangedArgs)
        {
            // BeginInvoke queues the update on the UI thread because the trees are bound to the
            // view. Updates queued at the same priority run in the order their events arrived.
            Application.Current.Dispatcher.BeginInvoke(new Action<IEnumerable<Type>, NotifyCollectionChangedAction>(UpdateToolbox), activitiesChangedArgs.Activities, activitiesChangedArgs.Action);
        }

        private void ActivityRepositoryService_BusyChanged(object sender, EventArgs e)
        {
            // Queued on the UI dispatcher like ActivitiesChanged, so the tree is tidied after the
            // activities queued before it are added.
            Application.Current.Dispatcher.BeginInvoke(new Action<bool>(UpdateLoadingStatus), _activityRepositoryService.IsBusy);
        }

        /// <summary>
        /// Both update flags are read from the service on whatever thread raised the event.
        /// </summary>
        private void ActivityRepositoryService_PackagesUpdated(object sender, EventArgs e)
        {
            PackagesUpdated = _activityRepositoryService.PackagesUpdated;
        }

        private void ActivityRepositoryService_PackagesUpdatesAvailableChanged(object sender, EventArgs e)
        {
            AreUpdatesAvailable = _activityRepositoryService.PackagesUpdatesAvailable;
        }

        private void AddDefaultToolboxActivities()
        {
            // One try covers the whole list, so an exception from any AddActivity skips the types
            // after it.
            try
            {
                ToolboxActivities.AddActivity(typeof(AddToCollection<>));
                ToolboxActivities.AddActivity(typeof(ClearCollection<>));
                ToolboxActivities.AddActivity(typeof(ExistsInCollection<>));
                ToolboxActivities.AddActivity(typeof(RemoveFromCollection<>));
                ToolboxActivities.AddActivity(typeof(WriteLine));
                ToolboxActivities.AddActivity(typeof(InvokeMethod));
                ToolboxActivities.AddActivity(typeof(Assign));
                ToolboxActivities.AddActivity(typeof(CancellationScope));
                ToolboxActivities.AddActivity(typeof(Delay));
                ToolboxActivities.AddActivity(typeof(DoWhile));
                ToolboxActivities.AddActivity(typeof(If));
                // Fully qualified because System.Threading.Tasks, which also declares a Parallel
                // type, is imported too.
                ToolboxActivities.AddActivity(typeof(System.Activities.Statements.Parallel));
                ToolboxActivities.AddActivity(typeof(ParallelForEachWithBodyFactory<>));
                ToolboxActivities.AddActivity(typeof(Pick));
                ToolboxActivities.AddActivity(typeof(PickBranch));
                ToolboxActivities.AddActivity(typeof(Sequence));
                ToolboxActivities.AddActivity(typeof(Switch<>));
                ToolboxActivities.AddActivity(typeof(While));
                ToolboxActivities.AddActivity(typeof(Flowchart));
                ToolboxActivities.AddActivity(typeof(FlowDecision));
                ToolboxActivities.AddActivity(typeof(FlowSwitch<>));
                ToolboxActivities.AddActivity(typeof(StateMachine));
                ToolboxActivities.AddActivity(typeof(State));
                ToolboxActivities.AddActivity(typeof(FinalState));
                ToolboxActivities.AddActivity(typeof(Rethrow));
                ToolboxActivities.AddActivity(typeof(TerminateWorkflow));
                ToolboxActivities.AddActivity(typeof(Throw));
                ToolboxActivities.AddActivity(typeof(TryCatch));
            }
            catch (Exception ex)
            {
                Trace.TraceError("AddDefaultActivities " + ex);
            }
        }

        private void ClearSearch()
        {
            foreach (var tree in _activitiesTrees)
            {
                tree.ClearSearch();
            }
            // Roots are expanded afterwards so every tree opens at its top level once the filter
            // is gone.
            ExpandRootCategories();
        }

        private void ClearSearchString()
        {
            try
            {
                // The view is null until one is attached; in that case only SearchOnline is reset.
                var view = GetView() as ToolboxView;
                view?.SearchControl.ClearSearchText();
                SearchOnline = false;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        private void ExpandRootCategories()
        {
            // Trees that have no Root yet are skipped.
            foreach (var tree in _activitiesTrees.Where(x => x.Root != null))
            {
                tree.Root.IsExpanded = true;
            }
        }

        private void ExportToolbox()
        {
            // Ctrl is checked again here, so the export runs only while Ctrl is still held.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                SaveFileDialog dlg = FileDialogHelper.CreateSaveAsExcelFileDialog("ToolboxActivities");

                // Show save file dialog box
                bool? result = dlg.ShowDialog();

                // Process save file dialog box results
                if (result != true)
                {
                    return;
                }

                try
                {
                    // The wait cursor covers the export, and finally restores it even when the
                    // export throws. The error is shown in a message box as well as traced.
                    Mouse.OverrideCursor = Cursors.Wait;
                    ActivityDocumentationExtractor.ExtractToExcelFile(dlg.FileName, ToolboxActivities.Root);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    NativeMessageBox.ShowError(ex.ToString(), "Error");
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        private void LoadDefaultCompatibilityActivities()
        {
            // Creates the compatibility category up front, before any activity arrives from the
            // repository.
            CompatibilityActivities.AddCategory(new ToolboxItemCategory("Compatibility"));
        }

        private void LoadDefaultToolbox()
        {
            //Activities

            ToolboxActivities.LoadFromResource(Resources.ToolboxActivities);
            // The tree is first filled from a bundled resource and then with the built-in workflow
            // statement types.
            AddDefaultToolboxActivities();
        }

        private void LoadFavoriteActivities()
        {
            // When no saved favorites load, a Favorites category holding Assign, Sequence and
            // WriteLine is created instead.
            if (!FavoriteActivities.LoadFromXml())
            {
                try
                {
                    var category = new ToolboxItemCategory("Favorites");
                    category.AddActivity(typeof(Assign));
                    category.AddActivity(typeof(Sequence));
                    category.AddActivity(typeof(WriteLine));

                    FavoriteActivities.AddCategory(category);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }
        }

        private void LoadRecentCategory()
        {
            if (!RecentActivities.LoadFromXml())
            {
                // Without saved data, Recent starts as an empty category that AddToRecent fills
                // later.
                RecentActivities.AddCategory(new ToolboxItemCategory("Recent"));
            }
        }

        private void RemoveEmptyCategories()
        {
            foreach (ActivitiesTreeViewModel tree in _activitiesTrees)
            {
                tree.RemoveEmptyCategories();
            }
        }

        #region ISearchLocation

        /// <summary>
        /// Only the available and compatibility trees feed these results, each gated by its own
        /// setting; Favorites and Recent are not searched here.
        /// </summary>
        public IEnumerable<ISearchResult> GetSearchResults(string text, SearchOptions option)
        {
            List<ISearchResult> results = new List<ISearchResult>();

            if (Properties.Settings.Default.ShowAvailableActivities)
            {
                var searchResults = ToolboxActivities.Root.GetSearchResults(text, option);
                if (searchResults != null)
                {
                    results.AddRange(searchResults);
                }
            }

            if (Properties.Settings.Default.ShowCompatibilityActivities)
            {
                var searchResults = CompatibilityActivities.Root.GetSearchResults(text, option);
                if (searchResults != null)
                {
                    results.AddRange(searchResults);
                }
            }

            return results;
        }

        public void Focus()
        {
            try
            {
                // Any failure, including a view that is not loaded yet, is swallowed by the empty
                // catch below.
                var view = GetView() as ToolboxView;

                view.SearchControl.ClearSearchText();

                // A hidden panel is docked and activated through the tool window that hosts the
                // view.
                if (!view.IsVisible)
                {
                    ActiproSoftware.Windows.Controls.Docking.DockingWindow window = ((ContentControl)view.Parent).Parent as ActiproSoftware.Windows.Controls.Docking.ToolWindow;

                    ((ActiproSoftware.Windows.Controls.Docking.ToolWindowContainer)window.ParentContainer).Dock();
                    window.Activate();
                }
            }
            catch { }
        }

        public void RemoveFocus()
        {
            CollapseAll();
            // After every tree collapses, the available activities root is reopened so its
            // categories stay listed.
            ToolboxActivities.Root.IsExpanded = true;
        }

        public void FocusResult(ISearchResult result)
        {
            // Expects a TreeItemSearchResult<ToolboxItemViewModel>; any other result type throws
            // InvalidCastException.
            var searchResult = (TreeItemSearchResult<ToolboxItemViewModel>)result;

            // Brings the panel forward before the result itself is focused.
            Focus();
            searchResult.Focus();
        }

        public void RemoveFocusResult(ISearchResult result)
        {
            var searchResult = (TreeItemSearchResult<ToolboxItemViewModel>)result;

            // Runs in the reverse order of FocusResult: the result loses focus first, then the
            // trees collapse.
            searchResult.RemoveFocus();
            RemoveFocus();
        }
        #endregion

        private static bool SearchActivitiesTree(ActivitiesTreeViewModel activitiesTree, string text)
        {
            // Empty text leaves the tree's current filter untouched and counts as no match.
            if (String.IsNullOrEmpty(text))
                return false;
            bool res = activitiesTree.SearchText(text);
            activitiesTree.Root.IsVisible = true; // we have to make root visible, because search in the toolbox panel does not touch Root
            return res;
        }

        public bool Search(string text)
        {
            bool result = false;
            // Each tree is searched before its setting is tested, so every tree's filter updates
            // even when its panel is hidden or an earlier tree already matched. A match counts
            // only if its panel is shown; for example, a match only in Recent with
            // ShowRecentActivities false yields false.
            result = SearchActivitiesTree(ToolboxActivities, text) && Properties.Settings.Default.ShowAvailableActivities;
            result = (SearchActivitiesTree(FavoriteActivities, text) && Properties.Settings.Default.ShowFavoriteActivities) || result;
            result = (SearchActivitiesTree(RecentActivities, text) && Properties.Settings.Default.ShowRecentActivities) || result;
            result = (SearchActivitiesTree(CompatibilityActivities, text) && Properties.Settings.Default.ShowCompatibilityActivities) || result;
            return result;
        }

        private void UpdateLoadingStatus(bool isLoading)
        {
            IsLoading = isLoading;
            // Empty categories are removed and roots expanded only once loading stops.
            if(isLoading == false)
            {
                RemoveEmptyCategories();
                ExpandRootCategories();
            }
        }

        private void UpdateToolbox(IEnumerable<Type> activities, NotifyCollectionChangedAction action)
        {
            // Only Add and Remove are handled; any other action leaves the trees unchanged.
            switch (action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var type in activities)
                    {
                        // Compatibility types go to their own tree, and all others go to the
                        // available activities.
                        var tree = IsCompatibility(type) ? CompatibilityActivities : ToolboxActivities;
                        // The try wraps each type, so a failing type is traced and the remaining
                        // types are still added.
                        try
                        {
                            if (type.CanAddToToolbox())
                            {
                                tree.AddActivity(type);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError(ex.ToString());
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var type in activities)
                    {
                        try
                        {
                            //Remove Activity from all categories
                            foreach (var tree in _activitiesTrees)
                            {
                                if (type.CanAddToToolbox())
                                {
                                    tree.RemoveActivity(type);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError(ex.ToString());
                        }
                        // Runs after each removed type, not once at the end of the batch.
                        RemoveEmptyCategories();
                    }
                    break;
            }
        }
    }
}
