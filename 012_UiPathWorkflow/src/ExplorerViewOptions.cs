/*
 * Carries the chosen explorer view type and an optional list of folder names to hide, which the
 * list copies at construction.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Workflow
{
    public class ExplorerViewOptions
    {
        public ExplorerViewType ViewType { get; private set; }

        public ExplorerViewOptions(ExplorerViewType viewType, IEnumerable<string> ignoredFolders = null)
        {
            ViewType = viewType;
            if (ignoredFolders != null)
            {
                _ignoredFolders = new List<string>(ignoredFolders);
            }
        }

        public bool IsIgnored(string folder)
        {
            if (_ignoredFolders == null)
            {
                return false;
            }
            // Matches the last path segment exactly and case-sensitively, so C:\p\bin is ignored
            // when "bin" is listed; with no list nothing is ignored.
            return _ignoredFolders.Contains(System.IO.Path.GetFileName(folder));
        }

        private List<string> _ignoredFolders;
    }
}
