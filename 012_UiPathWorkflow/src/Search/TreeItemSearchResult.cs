/*
 * Adapts a searchable tree item as a search result: the tree path is its description, the display
 * name its name, and focusing selects and expands the item while removing focus only deselects it.
 */
namespace UiPath.Workflow.Search
{
    public class TreeItemSearchResult<T> : ISearchResult where T : SearchableTreeItem<T>
    {
        readonly SearchableTreeItem<T> _result;

        public TreeItemSearchResult(SearchableTreeItem<T> result)
        {
            _result = result;
        }

        public string Description => _result.TreePath;
        public string Name => _result.DisplayName;

        public void Focus()
        {
            _result.IsSelected = true;
            _result.IsExpanded = true;
           
        }

        public void RemoveFocus()
        {
            _result.IsSelected = false;
        }
    }
}
