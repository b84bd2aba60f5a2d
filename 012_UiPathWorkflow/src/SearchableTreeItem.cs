/*
 * Adds text search and match highlighting to tree items. A display name is split into before,
 * match and after segments for highlighting. SearchText walks the tree depth-first, showing and
 * expanding only the branches that contain a match. GetSearchResults collects the matching leaves
 * as result objects. ClearSearch, ResetDisplay and CollapseAll restore the full unhighlighted
 * tree.
 */
using System;
using System.Collections.Generic;

using UiPath.Workflow.Search;

namespace UiPath.Workflow
{
	/// <summary>
	/// T is the concrete subclass, which lets Children and parent links be typed as that subclass.
	/// </summary>
	public class SearchableTreeItem<T> : BaseTreeItem<T> where T : SearchableTreeItem<T>
	{
		public override string DisplayName
		{
			get { return _displayName; }
			set
			{
				if (_displayName != value)
				{
					_displayName = value;
					this.NotifyOfPropertyChange(() => DisplayName);
					// Renaming drops any highlight, so the segments never show a stale name.
					ResetDisplayText();
				}
			}
		}

		public string BeforeMatch
		{
			get
			{
				// All three segments are null only before the first reset, so the whole name is
				// shown until a search sets them.
				if (_beforeMatch == null && _matchString == null && _afterMatch == null)
				{
					BeforeMatch = DisplayName;
				}
				return _beforeMatch;
			}
			set
			{
				if (value != _beforeMatch)
				{
					_beforeMatch = value;
					this.NotifyOfPropertyChange(() => BeforeMatch);
				}
			}
		}

		public string MatchString
		{
			get { return _matchString; }
			set
			{
				if (value != _matchString)
				{
					_matchString = value;
					this.NotifyOfPropertyChange(() => MatchString);
				}
			}
		}

		public string AfterMatch
		{
			get { return _afterMatch; }
			set
			{
				if (value != _afterMatch)
				{
					_afterMatch = value;
					this.NotifyOfPropertyChange(() => AfterMatch);
				}
			}
		}

		public string TreePath
		{
			get
			{
				// The path belongs to the parent, so an item's own name is not part of its
				// TreePath.
				var parent = Parent as SearchableTreeItem<T>;
				return parent != null ? parent.GetTreePath() : null;
			}
		}

		public SearchableTreeItem(T parent = null) : base(parent)
		{
		}

		public virtual bool SearchText(string text)
		{
			// Children are searched before the item and without stopping early, so every
			// descendant updates its highlight and visibility even when the item itself matches.
			var matchChildren = SearchChildren(text);
			var matchSelf = SearchDisplayName(text);
			var match = matchSelf || matchChildren;

			// A matching node is expanded so that matched descendants are visible, and a node that
			// does not match is hidden.
			IsExpanded = IsVisible = match;

			return match;
		}

		public void ResetDisplayText()
		{
			BeforeMatch = DisplayName;
			MatchString = string.Empty;
			AfterMatch = string.Empty;
		}

		public void ClearSearch()
		{
			IsVisible = true;
			ResetDisplayText();

			if (Children != null)
			{
				foreach (var node in Children)
				{
					node.ClearSearch();
				}
			}
		}

		public void ResetDisplay()
		{
			IsVisible = true;
			ResetDisplayText();

			if (Children != null)
			{
				foreach (var child in Children)
				{
					child.ResetDisplay();
				}
			}

			IsExpanded = false;
		}

		public override void ExpandAll()
		{
			IsVisible = true;
			ResetDisplayText();

			base.ExpandAll();
		}

		public override void CollapseAll()
		{
			ResetDisplay();
		}

		public virtual List<ISearchResult> GetSearchResults(string text, SearchOptions option)
		{
			List<ISearchResult> ret = null;

			// A leaf adds itself when its name matches; otherwise null is returned, and null means
			// no results at all.
			if (Children == null || Children.Count == 0)
			{
				if (SearchHelper.Match(DisplayName, text, option))
				{
					ret = new List<ISearchResult>();
					ret.Add(new TreeItemSearchResult<T>(this));
				}
			}
			else
			{
				if (SearchHelper.Match(DisplayName, text, option))
				{
					// A matching inner node returns every leaf below it instead of only the leaves
					// that match.
					return GetAllLeafsAsSearchResults();
				}

				foreach (var child in Children)
				{
					var childResults = child.GetSearchResults(text, option);
					if (childResults != null)
					{
						if (ret == null)
							ret = childResults;
						else
							ret.AddRange(childResults);
					}
				}
			}

			return ret;
		}

		protected bool SearchDisplayName(string searchText)
		{
			if (string.IsNullOrEmpty(DisplayName))
			{
				return false;
			}

			// Only the first case-insensitive occurrence is highlighted.
			var index = DisplayName.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase);
			if (index != -1)
			{
				SetDisplayText(index, searchText.Length);
				return true;
			}

			ResetDisplayText();
			return false;
		}

		protected bool SearchChildren(string searchText)
		{
			var ret = false;

			foreach (var child in Children)
			{
				var match = child.SearchText(searchText);
				child.IsVisible = match;

				// Once set to true, ret stays true; the loop still visits the remaining children.
				if (!ret)
				{
					ret = match;
				}
			}

			return ret;
		}

		private string GetTreePath()
		{
			if (Parent == null)
			{
				return DisplayName;
			}

			var parentTreePath = ((SearchableTreeItem<T>)Parent).GetTreePath();
			// A root with an empty or null name makes every path below it null. With a root
			// "Project" and a child "Main", the child's path is "Project > Main".
			if (string.IsNullOrEmpty(parentTreePath))
			{
				return null;
			}

			return parentTreePath + " > " + DisplayName;
		}

		private void SetDisplayText(int matchIndex, int matchLength)
		{
			// For "MainFlow" and the search "flow", the index is 4, giving "Main", "Flow" and an
			// empty after-match segment; the match keeps the name's own casing.
			if (matchIndex >= 1)
			{
				BeforeMatch = DisplayName.Substring(0, matchIndex);
			}
			else
			{
				BeforeMatch = string.Empty;
			}

			MatchString = DisplayName.Substring(matchIndex, matchLength);

			if ((matchIndex + matchLength) < DisplayName.Length)
			{
				AfterMatch = DisplayName.Substring(matchIndex + matchLength);
			}
			else
			{
				AfterMatch = string.Empty;
			}
		}

		private List<ISearchResult> GetAllLeafsAsSearchResults()
		{
			List<ISearchResult> ret = null;

			// Recursion ends at leaves, so each leaf below the starting item appears exactly once.
			if (Children == null || Children.Count == 0)
			{
				ret = new List<ISearchResult>();
				ret.Add(new TreeItemSearchResult<T>(this));
			}
			else
			{
				foreach (var child in Children)
				{
					var childResults = ((SearchableTreeItem<T>)child).GetAllLeafsAsSearchResults();
					if (childResults != null)
					{
						if (ret == null)
							ret = childResults;
						else
							ret.AddRange(childResults);
					}
				}
			}

			return ret;
		}

		#region Members
		private string _displayName;
		private string _beforeMatch;
		private string _matchString;
		private string _afterMatch;
		#endregion
	}
}
