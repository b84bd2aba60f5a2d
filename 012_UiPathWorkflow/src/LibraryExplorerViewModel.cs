/*
 * Backs a library explorer panel that shows folder trees of workflow files. The roots come from
 * two sources: the subfolders of the deployed library folder, and user-added folders persisted in
 * application settings. RefreshTree rebuilds the roots from both sources and then drops any root
 * left without children. Search and expand calls fan out to each root FolderViewModel, and the
 * class also acts as a named search location that returns results and focuses them. A double-click
 * on a file opens it through the parent MainViewModel; a single click selects it and starts a drag
 * that carries a template factory type.
 */
using Caliburn.Micro;

using Ookii.Dialogs.Wpf;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ActiproSoftware.Windows.Controls.Docking;

using System.Activities.Presentation;

using UiPath.Configuration;
using UiPath.Workflow.Search;
using UiPath.Workflow.ViewModels;

namespace UiPath.Workflow
{
    public class LibraryExplorerViewModel : Screen, ISearchLocation
    {
        /// <summary>
        /// The label under which this panel appears as a search location.
        /// </summary>
        public string Name { get; } = "Library";
        public BindableCollection<FolderViewModel> LibraryDirectories { get; private set; }

        /// <summary>
        /// Filled once in the constructor. These folders are not persisted, and CanRemoveFolder
        /// refuses to delete them.
        /// </summary>
        private List<string> _defaultLibraryFolders = new List<string>();
        /// <summary>
        /// Holds the last search text; empty means no active search.
        /// </summary>
        private string _searchValue = string.Empty;

        ICommand _deleteCommand;
        public ICommand DeleteCommand
		{
			get
			{
				// Created on first access and cached; its can-execute check allows only user-added
				// top-level folders.
				return _deleteCommand ?? (_deleteCommand = new RelayCommand(param => this.RemoveDirectory(param as FolderViewModel), (param) => CanRemoveFolder(param as FolderViewModel)));
			}
		}

        public LibraryExplorerViewModel()
        {
            // Only the subfolders of the deployed folder become default roots, not the folder
            // itself. On failure the list stays empty and the error is traced.
            if (Directory.Exists(MachineConfiguration.DeployedLibraryFolder))
            {
                try
                {                    
                    var directories = Directory.GetDirectories(MachineConfiguration.DeployedLibraryFolder);
                    if (directories != null && directories.Length > 0)
                    {
                        _defaultLibraryFolders.AddRange(directories);
                    }            
                }
                catch(Exception ex)
                {
					Trace.TraceError(ex.ToString());
				}
            }
            // Later code calls Contains and Add on this settings collection, so it must not be
            // null.
            if (Properties.Settings.Default.LibraryDirectories == null) Properties.Settings.Default.LibraryDirectories = new System.Collections.Specialized.StringCollection();
            LibraryDirectories = new BindableCollection<FolderViewModel>();
            // RefreshTree runs on a background task, so the constructor returns before the tree is
            // filled. LibraryDirectories is therefore created on the line before.
            Task.Factory.StartNew(() => { RefreshTree(); });
        }

        /// <summary>
        /// The folder always leaves the view, but settings are changed and saved only when the
        /// folder was persisted. A default folder therefore comes back on the next RefreshTree.
        /// </summary>
        public void RemoveDirectory(FolderViewModel folder)
        {
            try
            {
                if (folder != null)
                {
                    LibraryDirectories.Remove(folder);
                    if (Properties.Settings.Default.LibraryDirectories.Contains(folder.Path))
                    {
                        Properties.Settings.Default.LibraryDirectories.Remove(folder.Path);
                        Properties.Settings.Default.Save();
                    }
                }
            }
            catch(Exception ex)
            {
				Trace.TraceError(ex.ToString());
			}            
        }

        public void AddDirectory()
        {
            VistaFolderBrowserDialog folderDialog = new VistaFolderBrowserDialog();
            folderDialog.Description = "Select a folder";

            var result = folderDialog.ShowDialog();
            // A cancelled or closed dialog changes nothing.
            if (!result.HasValue || !result.Value) return;            

            try
            {
                string selectedPath = folderDialog.SelectedPath;
                // Skips blank paths, default folders and folders already added. The checks use
                // exact string comparison, so a difference in case or a trailing separator counts
                // as a new folder.
                if (!string.IsNullOrWhiteSpace(selectedPath) && !_defaultLibraryFolders.Contains(selectedPath) && !Properties.Settings.Default.LibraryDirectories.Contains(selectedPath))
                {
                    Properties.Settings.Default.LibraryDirectories.Add(selectedPath);
                    Properties.Settings.Default.Save();

                    LibraryDirectories.Add(new FolderViewModel(selectedPath, new ExplorerViewOptions(ExplorerViewType.ShowOnlyWorkflowsAndSubfolders, new string[] { Properties.Resources.ImageFolder })));
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex, "UiPath Studio Error", false);
            }
            // Runs even when nothing was added. A newly added folder whose HasChildren is false
            // after pruning leaves the view but stays in settings.
            RemoveEmptyFolders();
        }

        /// <summary>
        /// Default folders are added first, unless they are also in settings so they do not appear
        /// twice; settings folders follow in their stored order.
        /// </summary>
        public void RefreshTree()
        {
            try
            {
                LibraryDirectories.Clear();
                foreach (var item in _defaultLibraryFolders)
                {
                    if (!Properties.Settings.Default.LibraryDirectories.Contains(item))
                    {
                        LibraryDirectories.Add(new FolderViewModel(item, new ExplorerViewOptions(ExplorerViewType.ShowOnlyWorkflowsAndSubfolders, new string[] { Properties.Resources.ImageFolder })));
                    }
                }
                foreach (var directory in Properties.Settings.Default.LibraryDirectories)
                {
                    LibraryDirectories.Add(new FolderViewModel(directory, new ExplorerViewOptions(ExplorerViewType.ShowOnlyWorkflowsAndSubfolders, new string[] { Properties.Resources.ImageFolder })));
                }
                // Pruning runs after both sources are loaded, and the search box is then cleared
                // because the rebuilt tree holds no search state.
                RemoveEmptyFolders();
                ClearSearchString();
            }
            catch(Exception ex)
            {
				Trace.TraceError(ex.ToString());
			}                        
        }

        /// <summary>
        /// A right-click selects the tree item under the pointer, so a context menu acts on that
        /// item.
        /// </summary>
        public static void MouseRightButtonDown(object source)
        {
            var treeItem = source as WorkspaceTreeItem;
            if (treeItem != null)
            {
                treeItem.IsSelected = true;
            }
        }

        /// <summary>
        /// The view is absent until attached; the ?. makes this a no-op then, and other failures
        /// are traced.
        /// </summary>
        public void ClearSearchString()
        {
            try
            {
                (GetView() as LibraryExplorerView)?.SearchControl.ClearSearchText();
            }
            catch (Exception ex)
            {
				Trace.TraceError(ex.ToString());
			}            
        }

        public void CollapseAll()
        {
            ClearSearchString();
            if (LibraryDirectories == null || LibraryDirectories.Count == 0) return;

            foreach (FolderViewModel dir in LibraryDirectories)
            {
                dir.CollapseAll();
            }
        }

        public void ExpandAll()
        {
            ClearSearchString();

            if (LibraryDirectories == null || LibraryDirectories.Count == 0) return;
            foreach (FolderViewModel dir in LibraryDirectories)
            {
                dir.ExpandAll();
            }
        }

        /// <summary>
        /// Blank text or an empty tree leaves the stored search text unchanged; otherwise the text
        /// is stored and every root is searched.
        /// </summary>
        public void SearchControl_StartSearch(TextRoutedEventArgs args)
        {
            if (args == null
                || string.IsNullOrWhiteSpace(args.Text)
                || LibraryDirectories == null
                || LibraryDirectories.Count == 0) return;

            _searchValue = args.Text;
            SearchTree();
        }

        public void SearchControl_ClearSearch()
        {
            // Reset before the empty check, so the stored text is cleared even when there are no
            // roots.
            _searchValue = string.Empty;
            if (LibraryDirectories == null || LibraryDirectories.Count == 0) return;
            foreach (FolderViewModel directory in LibraryDirectories)
            {
                directory.ClearSearch();
            }
        }

        /// <summary>
        /// Concatenates each root's results in root order, skipping roots that return null.
        /// </summary>
        public IEnumerable<ISearchResult> GetSearchResults(string text, SearchOptions option)
        {
            List<ISearchResult> searchResults = new List<ISearchResult>();
            foreach (FolderViewModel directory in LibraryDirectories)
            {
                List<ISearchResult> results = directory.GetSearchResults(text, option);
                if (results != null)
                {
                    searchResults.AddRange(results);
                }
            }
            return searchResults;
        }

        /// <summary>
        /// Clears the search text and, if the panel is hidden, docks and activates its tool window.
        /// Any failure, such as no view or a different parent chain, is swallowed.
        /// </summary>
        public void Focus()
        {
            try
            {
                LibraryExplorerView parent = GetView() as LibraryExplorerView;
                parent.SearchControl.ClearSearchText();
                if (!parent.IsVisible)
                {
                    // Walks the view's parents: a ContentControl, then the ToolWindow that hosts
                    // it.
                    var wnd = (parent.Parent as ContentControl).Parent as ToolWindow;
                    (wnd.ParentContainer as ToolWindowContainer).Dock();
                    wnd.Activate(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Collapses everything, then expands the top-level folders again so only their first level
        /// shows.
        /// </summary>
        public void RemoveFocus()
        {
            CollapseAll();
            foreach (FolderViewModel directory in LibraryDirectories)
            {
                directory.IsExpanded = true;
            }
        }

        public void FocusResult(ISearchResult result)
        {
            // The result must be a TreeItemSearchResult<WorkspaceTreeItem>; any other type throws
            // InvalidCastException.
            TreeItemSearchResult<WorkspaceTreeItem> searchResult = (TreeItemSearchResult<WorkspaceTreeItem>)result;

            // The panel is brought up first so the result is visible when it is focused.
            Focus();
            searchResult.Focus();
        }

        public void RemoveFocusResult(ISearchResult result)
        {
            TreeItemSearchResult<WorkspaceTreeItem> searchResult = (TreeItemSearchResult<WorkspaceTreeItem>)result;
            searchResult.RemoveFocus();
            RemoveFocus();
        }

        void SearchTree()
        {
            if (!string.IsNullOrEmpty(_searchValue))
            {
                foreach (FolderViewModel directory in LibraryDirectories)
                {
                    directory.SearchText(_searchValue);
                }
            }
        }

        /// <summary>
        /// A ClickCount of 2 or more opens the workflow through the parent, which must be a
        /// MainViewModel. A single click selects the file and starts a drag. Errors are shown to
        /// the user.
        /// </summary>
        public void FileClicked(StackPanel sender, FileViewModel fileModel, MouseButtonEventArgs e)
        {
            try
            {
                if (fileModel == null) return;

                if (e.ClickCount >= 2)
                {
                    ((MainViewModel)this.Parent).OpenWorkflow(fileModel.Path, false);
                }
                else
                {                    
                    fileModel.IsSelected = true;
                    // The drag data carries only the factory's type name, so the file path travels
                    // through the static LibraryTemplateFactory.FilePath, set before the drag
                    // starts.
                    LibraryTemplateFactory.FilePath = fileModel.Path;
                    var data = new DataObject(DragDropHelper.WorkflowItemTypeNameFormat, typeof(LibraryTemplateFactory).AssemblyQualifiedName);
                    DragDrop.DoDragDrop(sender, data, DragDropEffects.All);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex, "UiPath Studio Error", false);
            }
        }

        /// <summary>
        /// Walks backwards so removals don't shift unvisited indexes; an exception stops the
        /// pruning partway and is swallowed.
        /// </summary>
        void RemoveEmptyFolders()
        {
            try
            {
                for (int index = this.LibraryDirectories.Count - 1; index >= 0; index--)
                {
                    FolderViewModel dir = this.LibraryDirectories[index];
                    dir.RemoveEmptyFolders();
                    if (!dir.HasChildren)
                    {
                        this.LibraryDirectories.Remove(dir);
                    }
                }
            }
            catch { }
        }

        bool CanRemoveFolder(FolderViewModel folder)
        {
            if (folder == null) return false;

            // Only top-level folders that are not default folders can be removed.
            return folder.Parent == null && !this._defaultLibraryFolders.Contains(folder.Path);
        }
    }
}
