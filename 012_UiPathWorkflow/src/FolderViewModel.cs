/*
 * Builds a lazily loaded folder node for the workspace tree. The constructor only checks whether
 * the folder holds anything to show and, if so, adds a dummy placeholder child. Expanding a folder
 * whose only child is that placeholder calls RefreshChildren, which creates the real sorted child
 * nodes. The shared view options decide which files and subfolders appear. RemoveEmptyFolders
 * prunes the loaded tree, and OpenFolder shows the folder in Windows Explorer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Microsoft.Win32;

using UiPath.Project.Properties;

namespace UiPath.Workflow
{
	public class FolderViewModel : WorkspaceTreeItem
	{
		public override string DisplayName
		{
			// Takes the last backslash-separated segment; empty entries are dropped, so
			// "C:\Proj\Main\" gives "Main".
			get { return Path.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault(); }
		}

		public override bool IsExpanded
		{
			get { return _isExpanded; }
			set
			{
				if (_isExpanded == value) return;

				_isExpanded = value;

				// Loading happens only while the placeholder is the sole child, so collapsing and
				// re-expanding a loaded folder keeps its existing children.
				if (_isExpanded && Children != null && Children.Count() == 1 && Children.First().IsDummyNode())
				{
					RefreshChildren();
				}

				this.NotifyOfPropertyChange(() => IsExpanded);
			}
		}

		public FolderViewModel(string path, ExplorerViewOptions viewOptions, FolderViewModel parent = null) : base(path, parent)
		{
			_viewOptions = viewOptions;

			bool hasChildren = false;

			// Directories are enumerated only when no visible file was found, since existence
			// alone decides whether a placeholder is needed.
			var files = GetFiles();
			hasChildren = files != null && files.Count() > 0;

			if (!hasChildren)
			{
				var dirs = GetDirectories();
				hasChildren = dirs != null && dirs.Count() > 0;
			}

			if (hasChildren)
			{
				// The placeholder lets the tree show an expander without building the child nodes
				// up front.
				Children.Add(DummyNode);
			}
		}

		public void RefreshChildren()
		{
			Children.Clear();

			try
			{
				var directories = GetDirectories();
				var dirs = directories != null ? directories.ToList() : null;
				if (dirs != null && dirs.Count() > 0)
				{
					// Subfolders are sorted by full path with the default string comparer and
					// added before files.
					dirs.Sort();
					foreach (var dir in dirs)
					{
						// Only directories are checked against the ignore rules; files are added
						// without that check.
						if (!_viewOptions.IsIgnored(dir))
							Children.Add(new FolderViewModel(dir, _viewOptions, this));
					}
				}

				var files = GetFiles().ToList();
				if (files != null && files.Count() > 0)
				{
					files.Sort();
					foreach (var file in files)
					{
						Children.Add(new FileViewModel(file, this));
					}
				}
			}
			catch (Exception ex)
			{
				// On failure the error is traced and any children already added stay in place.
				Trace.TraceError(ex.ToString());
			}
		}

		public void RemoveEmptyFolders()
		{
			if (HasChildren == false)
			{
				return;
			}

			// go backwards through the children, so after removing an item in the collection,
			// an item with an index less than the current index aren't affected by it's removal.
			for (var i = Children.Count - 1; i >= 0; i--)
			{
				// check every child if it's a folder, and if it is, check also if it's empty
				var folder = Children.ElementAt(i) as FolderViewModel;
				if (folder != null)
				{
					// Recursing first means a folder whose subfolders were all pruned is itself
					// removed on the way back up.
					folder.RemoveEmptyFolders();
					if (folder.HasChildren == false)
					{
						Children.Remove(folder);
					}
				}
			}
		}

		public void OpenFolder()
		{
			var windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
			var explorer = System.IO.Path.Combine(windows, "explorer.exe");

			// The path is quoted so that folders with spaces reach Explorer as one argument.
			Process.Start(explorer, $"\"{Path}\"");
		}

		private IEnumerable<string> GetFiles()
		{
			try
			{
				// Hidden files are excluded in every view mode.
				var files = Directory.GetFiles(Path).Where(file => (File.GetAttributes(file) & FileAttributes.Hidden) != (FileAttributes.Hidden));
				if (_viewOptions.ViewType != ExplorerViewType.ShowAllFilesAndSubfolders)
				{
					// Unless all files are shown, only files with the workflow extension remain.
					files = files.Where(x => System.IO.Path.GetExtension(x) == Resources.WorkflowExtension);
				}
				return files;
			}
			catch (Exception e)
			{
				Trace.TraceError(e.ToString());
			}

			return null;
		}

		private IEnumerable<string> GetDirectories()
		{
			// The workflows-only view returns no subfolders, so such a folder only ever lists
			// files.
			if (_viewOptions.ViewType == ExplorerViewType.ShowOnlyWorkflows)
			{
				return null;
			}

			try
			{
				return Directory.GetDirectories(Path)
								.Where(dir =>
								{
									var dirInfo = new DirectoryInfo(dir);
									return (dirInfo.Attributes & FileAttributes.Hidden) != (FileAttributes.Hidden);
								});
			}
			catch (Exception e)
			{
				Trace.TraceError(e.ToString());
			}

			return null;
		}

		private bool _isExpanded;
		private ExplorerViewOptions _viewOptions;
	}
}
