/*
 * Wraps one workflow document shown in a designer. The constructor builds a designer proxy,
 * attaches a host adapter, sets the path and loads the file, and the outline, design surface and
 * property grid are then fetched lazily from that proxy. Unsaved and read-only state show in
 * DisplayName as a "*" and a " (ReadOnly)" suffix, and DisplayNameWithoutModifier strips both for
 * dialogs and messages. Every save goes through the private Save(path), which writes via the
 * proxy, clears the modified flag and then sets FilePath, whose setter deletes the old backup and
 * rebuilds the name. CanClose asks whether to save unsaved changes and reports its answer through
 * a callback, which CanCloseAsync wraps in a task.
 */
using System;
using System.Activities.Presentation;
using System.Activities.Presentation.Hosting;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.Services;
using System.Activities.Presentation.View;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Policy;
using System.Windows;
using System.Windows.Input;
using Catel.IoC;
using Microsoft.Win32;
using OfficeOpenXml;
using Orchestra.Services;
using UiPath.Workflow.Designer;
using UiPath.Workflow.Documentation;
using UiPath.Workflow.ExpressionEditor;
using UiPath.Workflow.Properties;
using UiPath.Workflow.Search;
using UiPath.Workflow.Search.Interfaces;
using UiPath.Workflow.Services;
using UiPath.Workflow.Utilities;
using UiPath.Workflow.Views;

namespace UiPath.Workflow.ViewModels
{
    public sealed class WorkflowViewModel : DocumentViewModel, ISearchLocation
    {
        /// <summary>
        /// Built with this view model and handed to DesignerProxy.Initialize in the constructor,
        /// before anything is loaded.
        /// </summary>
        private DesignerHostAdapter _hostAdapter;

        /// <summary>
        /// FilePath, ReadOnly and DisplayNameWithoutModifier all add or strip this exact text, so
        /// it must match in all three.
        /// </summary>
        private const string ReadOnlySuffix = " (ReadOnly)";

        #region Members
        private FrameworkElement _outlineView;
        private FrameworkElement _designView;
        private FrameworkElement _propertyGrid;
        private FrameworkElement _propertyInspectorGrid;
        
        private bool _isModified;
        private string _fullFilePath;

        private bool _isDebugging;

        private AppDomain _childDomain;

        #endregion

        #region Properties
        public IDesignerContract DesignerProxy { get; private set; }

        /// <summary>
        /// Like DesignView, this is created from the proxy on first access and cached, so later
        /// reads return the same element.
        /// </summary>
        public FrameworkElement OutlineView
        {
            get { return _outlineView ?? (_outlineView = DesignerProxy.GetOutlineView()); }
        }

        public FrameworkElement DesignView
        {
            get { return _designView ?? (_designView = DesignerProxy.GetDesignView()); }
        }

        public FrameworkElement PropertyGrid
        {
            get
            {
                if (_propertyGrid != null)
                {
                    return _propertyGrid;
                }

                // The grid is fetched only once, so the toolbar hidden here stays hidden on every
                // later read, which returns the cached instance.
                _propertyGrid = DesignerProxy.GetPropertyGrid();
                try
                {
                    var grid = _propertyGrid.FindName("_propertyToolBar") as UIElement;
                    if (grid != null)
                    {
                        grid.Visibility = Visibility.Hidden;
                    }
                }
                catch
                {
                }

                return _propertyGrid;
            }
        }

        public FrameworkElement PropertyInspectorGrid
        {
            // Returns null unless debugging. The IsDebugging setter raises change notifications
            // for both grids so bindings read them again.
            get { return !IsDebugging ? null : _propertyInspectorGrid; }
        }

        public ObservableCollection<KeyValuePair<string, object>> DebugLocals { get; private set; }
        public bool IsModified
        {
            get { return _isModified; }
            // True appends one "*", and the Contains check keeps repeated edits from stacking
            // asterisks. False rebuilds the name from DisplayNameWithoutModifier, which also drops
            // the read-only suffix: "Main (ReadOnly)*" becomes "Main".
            private set
            {
                _isModified = value;

                if (_isModified)
                {
                    if (!DisplayName.Contains("*"))
                        DisplayName += "*";
                }
                else
                {
                    DisplayName = DisplayNameWithoutModifier;
                }
                NotifyOfPropertyChange(() => DisplayName);
            }
        }

        public override string FilePath
        {
            get { return _fullFilePath; }
            // The backup for the old path is deleted before the path is replaced. The name is then
            // rebuilt from scratch, which also drops any "*": "C:\w\Main.xaml" gives "Main", or
            // "Main (ReadOnly)" when read-only.
            protected set
            {
                Services.Recovery.DeleteBackupFile(_fullFilePath);
                _fullFilePath = value;
                FileDialogHelper.UpdateDefaultDirectory(Path.GetDirectoryName(_fullFilePath));
                DisplayName = Path.GetFileNameWithoutExtension(_fullFilePath);
                if (ReadOnly)
                {
                    DisplayName += ReadOnlySuffix;
                }
                NotifyOfPropertyChange(() => DisplayName);
                NotifyOfPropertyChange(() => FilePath);
            }
        }

        public string WorkflowText
        {
            // Read from the proxy on each access and never cached.
            get { return DesignerProxy.Text; }
        }
        #endregion

        #region Custom public methods

        public event FocusEventHandler FocusHandler;

        #region Constructor
        /// <summary>
        /// Runs once, before the first instance is created, to set up the expression editor's
        /// IntelliSense for all workflow documents.
        /// </summary>
        static WorkflowViewModel()
        {
            VBExpressionEditorSyntaxLanguage.InitIntellisense();
        }

        /// <summary>
        /// The proxy is initialized before FilePath is set because the FilePath setter reads
        /// ReadOnly, which queries the proxy. IsModified is set after FilePath so that a recovered
        /// document keeps its "*". Load runs last, with the final path.
        /// </summary>
        public WorkflowViewModel(string workflowFile, IXamlLoadErrorService errorService, bool recovered)
        {
            DocumentType = "Workflow";
            DesignerProxy = new DesignerAddIn(errorService);
            _hostAdapter = new DesignerHostAdapter(this);
            DebugLocals = new ObservableCollection<KeyValuePair<string, object>>();
            _propertyInspectorGrid = new PropertyInspectorGrid();
            _propertyInspectorGrid.DataContext = this;

            DesignerProxy.Initialize(_hostAdapter);

            FilePath = workflowFile;
            IsModified = recovered;
            DesignerProxy.Load(FilePath);
        }
        #endregion

        public string DisplayNameWithoutModifier
        {
            // Removes every "*" and the read-only suffix, so "Main (ReadOnly)*" becomes "Main".
            get { return DisplayName.Replace("*", "").Replace(ReadOnlySuffix, string.Empty); }
        }

        private void LoadDesignAppDomain()
        {
            var info = new AppDomainSetup
            {
                LoaderOptimization = LoaderOptimization.MultiDomainHost
            };

            _childDomain = AppDomain.CreateDomain("DesignerDomain", null, info);

            try
            {
                DesignerProxy = (IDesignerContract)_childDomain.CreateInstanceAndUnwrap(typeof(DesignerAddIn).Assembly.FullName, typeof(DesignerAddIn).FullName);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public bool IsDebugging
        {
            get
            {
                return _isDebugging;
            }
            set
            {
                _isDebugging = value;
                NotifyOfPropertyChange(() => IsDebugging);
                NotifyOfPropertyChange(() => PropertyGrid);
                NotifyOfPropertyChange(() => PropertyInspectorGrid);
            }
        }

        public bool ReadOnly
        {
            get
            {
                // The flag is stored in the designer's ReadOnlyState context item, not in this
                // class. The setter writes it there and then adds or strips the suffix, and the
                // EndsWith check keeps the suffix from being added twice.
                return DesignerProxy.GetContextItem<ReadOnlyState>().IsReadOnly;
            }
            set
            {
                DesignerProxy.GetContextItem<ReadOnlyState>().IsReadOnly = value;
                if (!value)
                {
                    DisplayName = DisplayName.Replace(ReadOnlySuffix, string.Empty);
                }
                else if (!DisplayName.EndsWith(ReadOnlySuffix))
                {
                    DisplayName += ReadOnlySuffix;
                }
                NotifyOfPropertyChange(() => DisplayName);
            }
        }

        public string Name
        {
            get { return DisplayNameWithoutModifier; }
        }

        /// <summary>
        /// Matches an event-handler signature, so any model change marks the document modified and
        /// adds the "*".
        /// </summary>
        public void NotifyModelChanged(object sender, EventArgs e)
        {
            IsModified = true;
        }

        internal void Close()
        {
            // Unregisters from the search service before closing the designer, so later searches
            // skip this document.
            ServiceLocator.Default.ResolveType<ISearchService>().RemoveLocation(this);
            DesignerProxy.Close();
        }

        public void SaveAsExcel()
        {
            var dialog = FileDialogHelper.CreateSaveAsExcelFileDialog(DisplayNameWithoutModifier);

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // A null root means a blank workflow: an error is shown and the method
                    // returns, while the finally block still resets the cursor.
                    ModelItem rootActivity = DesignerProxy.GetRootActivity();
                    if (rootActivity == null)
                    {
                        NativeMessageBox.ShowError(Resources.BlankWorkflowError);
                        return;
                    }

                    using (var package = new ExcelPackage(new FileInfo(dialog.FileName)))
                    {
                        // Export starts at the root activity's node, writes into a single sheet,
                        // and saves the package to the chosen file.
                        var sheet = package.Workbook.AddSheet("Sheet1");
                        var rootActivityNode = new ModelItemNode(rootActivity);
                        rootActivityNode.SaveToExcelFile(sheet, 1);
                        package.Save();
                    }

                    NativeMessageBox.ShowInfo(Resources.ExportWorkflowSucces);
                }
                catch (Exception ex)
                {
                    // Failures are logged and shown in full but not rethrown, so callers never see
                    // an export failure.
                    Trace.TraceError(ex.ToString());
                    NativeMessageBox.ShowError(ex.ToString());
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        public bool SaveAs()
        {
            var dialog = FileDialogHelper.CreateSaveWorkflowFileDialog(DisplayNameWithoutModifier);
            if (dialog.ShowDialog() == true)
            {
                // A new file name is trimmed of spaces around its base name, so "C:\w\ Main .xaml"
                // becomes "C:\w\Main.xaml". An existing file chosen to overwrite keeps its name
                // unchanged.
                var filePath = dialog.FileName;
                if (!File.Exists(filePath))
                {
                    var directory = Path.GetDirectoryName(filePath);
                    var fileName = Path.GetFileNameWithoutExtension(filePath).Trim() +
                        Path.GetExtension(filePath);

                    filePath = Path.Combine(directory, fileName);
                }

                Save(filePath);

                // True means the file was saved and false means the dialog was cancelled.
                // Exceptions from Save propagate to the caller.
                return true;
            }

            return false;
        }

        public bool Save()
        {
            try
            {
                MoveFocus();
                // A document with no path yet falls through to SaveAs, which prompts for a path.
                if (!string.IsNullOrEmpty(FilePath))
                {
                    Save(FilePath);
                    //as we may save on a temporary file, reset the file attributes to set if Temporary is raised.
                    File.SetAttributes(FilePath, FileAttributes.Normal);
                    return true;
                }

                return SaveAs();
            }
            catch (Exception ex)
            {
                // Any failure, including one from SaveAs, is rewrapped with the document name, and
                // the original is kept as the inner exception. CanClose catches it.
                throw new Exception(string.Format(Resources.SavingError, DisplayNameWithoutModifier, ex.Message), ex);
            }
        }

        public void MoveTo(string newPath)
        {
            // Goes through the FilePath setter, so the old backup is deleted and the display name
            // is rebuilt.
            FilePath = newPath;
        }

        private void Save(string workflowPath)
        {
            // The proxy writes first, so if it throws, the flag and path stay unchanged.
            // IsModified is cleared before FilePath is set, so the setter's rebuilt name,
            // including any read-only suffix, is the final one.
            DesignerProxy.Save(workflowPath);
            IsModified = false;
            FilePath = workflowPath;
        }

        /// <summary>
        /// CanClose calls the callback before it returns, so the returned task is already complete.
        /// </summary>
        public override System.Threading.Tasks.Task<bool> CanCloseAsync(System.Threading.CancellationToken cancellationToken = default) { var result = new System.Threading.Tasks.TaskCompletionSource<bool>(); CanClose(result.SetResult); return result.Task; }

        public void CanClose(Action<bool> callback)
        {
            // An unmodified document closes without a prompt. Yes uses Save's result, which is
            // false if SaveAs is cancelled or an error is shown. Cancel gives false. No gives
            // true.
            var result = true;
            if (IsModified)
            {
                var messageResult = NativeMessageBox.ShowYesNoCancelQuestion
                    (string.Format("Do you want to save the file {0}?", DisplayNameWithoutModifier));

                if (messageResult == NativeMessageBox.MessageBoxResult.Yes)
                {
                    try
                    {
                        result = Save();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.ShowError(ex, "UiPath Studio Error");
                        result = false;
                    }
                }

                if (messageResult == NativeMessageBox.MessageBoxResult.Cancel)
                {
                    result = false;
                }

                if (messageResult == NativeMessageBox.MessageBoxResult.NoIgnore)
                {
                    //check if the workspace is new - we want to delete the temporary files used
                    if (_fullFilePath == null)
                    {
                        // A null _fullFilePath means the document has no saved path yet, so
                        // there is no file on disk to delete.
                    }
                    else if (File.GetAttributes(FilePath).HasFlag(FileAttributes.Temporary)) //other legacy or invalid projects
                    {
                        // Only files marked Temporary are removed from the recent list and
                        // deleted. Save resets the attributes to Normal, so a saved file is kept.
                        RecentWorkflowProjectsAdapter.Instance.RemoveProjectFromRecent(FilePath);
                        File.Delete(FilePath);
                    }
                    result = true;
                }
            }

            if (result)
            {
                // The backup is deleted only when closing goes ahead, so cancelling keeps it
                // available for recovery.
                Services.Recovery.DeleteBackupFile(FilePath);
            }

            callback(result);
        }

        public void MoveFocus()
        {
            // Reading PropertyGrid creates the grid if it does not exist yet. Outside the grid,
            // the designer's move-focus command runs on the design view; inside it, focus moves to
            // the next element in the grid.
            if (!PropertyGrid.IsKeyboardFocusWithin)
            {
                ((RoutedCommand)DesignerView.MoveFocusCommand).Execute(DesignView, null);
            }
            else
            {
                PropertyGrid.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        public bool Validate()
        {
            return DesignerProxy.Validate();
        }

        public System.Activities.Presentation.Validation.ValidationErrorInfo GetFirstValidationError()
        {
            return DesignerProxy.GetFirstValidationError();
        }

        public void InsertActivity(ActivityViewModel activityModel)
        {
            // Builds an activity of the chosen type and inserts it at the current selection.
            DesignerProxy.InsertActivity(ActivityHelper.CreateActivityOfType(activityModel.ActivityType), null, false, InsertType.AtSelection);
        }
        #region  Search interface and search results

        public void Focus()
        {
            try
            {
                if (FocusHandler != null) FocusHandler(this);
            }
            catch
            {
            }
        }

        public IEnumerable<ISearchResult> GetSearchResults(string text, SearchOptions option)
        {
            var results = new List<ISearchResult>();

            // Each line of the generated text image is tested. A result stores the line's
            // zero-based position among all lines, matching or not, so a match on the third line
            // gets index 2.
            ModelSearchService searchService = DesignerProxy.GetSearchService();

            var index = 0;
            foreach (var line in searchService.GenerateTextImage().Lines)
            {
                if (SearchHelper.Match(line, text, option))
                {
                    var idx = index;

                    results.Add(new WorkflowSearchResult(idx, searchService, line, null));
                }

                index++;
            }

            return results;
        }


        public void RemoveFocus()
        {
            try
            {
                var searchService = DesignerProxy.GetSearchService();
                // Calls the search service's non-public RemoveToolTipAdorner method through
                // reflection, and a failure leaves the document as it is.
                searchService.GetType().InvokeMember("RemoveToolTipAdorner", System.Reflection.BindingFlags.Instance |
                           System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod, null,
                        searchService, null);
            }
            catch
            {

            }
        }

        public void FocusResult(ISearchResult result)
        {
            // Only results made by GetSearchResults can be cast here. The document is focused
            // before the result itself.
            var wkResult = (WorkflowSearchResult)result;
            Focus();
            wkResult.Focus();
        }

        public void RemoveFocusResult(ISearchResult result)
        {
            ((WorkflowSearchResult)result).RemoveFocus();
            // This is the reverse of FocusResult: the result's own focus is removed first, then
            // the document-level adorner.
            RemoveFocus();
        }


        #endregion
        #endregion
    }
}
