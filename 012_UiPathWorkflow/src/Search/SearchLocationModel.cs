/*
 * Wraps one search location for binding in the results view, holding its result models in a
 * bindable collection together with an expansion flag.
 */
using Caliburn.Micro;

namespace UiPath.Workflow.Search
{
    public class SearchLocationModel : PropertyChangedBase
    {
        bool _isExpanded;

        public SearchLocationModel(ISearchLocation location)
        {
            Location = location;
            Results = new BindableCollection<SearchResultModel>();
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                // Notifies only on a real change, so SearchResultModel can set it to true
                // repeatedly without raising extra notifications.
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    NotifyOfPropertyChange(() => IsExpanded);
                }
            }
        }

        public ISearchLocation Location { get; private set; }
        public BindableCollection<SearchResultModel> Results { get; private set; }
    }
}
