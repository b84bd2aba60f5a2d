/*
 * Binds one search result to its owning location model, with NextResult and PreviousResult links
 * that callers set to chain neighbouring results.
 */
using Caliburn.Micro;

namespace UiPath.Workflow.Search
{
    public class SearchResultModel : PropertyChangedBase
    {
        bool _isSelected;

        public SearchResultModel(ISearchResult result, SearchLocationModel locationModel)
        {
            Result = result;
            LocationModel = locationModel;
        }

        public SearchLocationModel LocationModel { get; }
        public ISearchResult Result { get; }
        public SearchResultModel NextResult { get; set; }
        public SearchResultModel PreviousResult { get; set; }
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;

                    // Selecting asks the location to focus this result and expands the owning
                    // location; deselecting asks the location to remove that focus. These calls
                    // run before the change notification is raised.
                    if (_isSelected)
                    {
                        LocationModel.Location.FocusResult(Result);
                        LocationModel.IsExpanded = true;
                    }
                    else
                        LocationModel.Location.RemoveFocusResult(Result);

                    NotifyOfPropertyChange(() => IsSelected);
                }
            }
        }
    }
}
