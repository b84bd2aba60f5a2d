/*
 * Root tree node with no UI element, whose display name is fixed to a localized search-results
 * caption.
 */
using UiPath.SelectorEditor;
using UiPath.SelectorEditor.LocalizationResources;

namespace UiPath.SelectorEditor
{
    public class SearchResultsNodeViewModel : NodeViewModel
    {
        public SearchResultsNodeViewModel() : base(null)
        {
            this._displayName = strings.SearchResultsNodeViewModel_DisplayName;
        }
    }
}
