/*
 * Tree node placeholder with no model behind it, whose display name is fixed to a loading caption.
 */
using UiPath.Core;

namespace UiPath.SelectorEditor
{
    public class LoadingTreeItem : NodeViewModel
    {
        public LoadingTreeItem()
            : base(null)
        {
            _displayName = "Loading";
        }
    }
}
