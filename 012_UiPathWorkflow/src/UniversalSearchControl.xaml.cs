/*
 * Runs a text search across every location the resolved search service reports, rebuilds a grouped
 * result tree bound to the view, and lets the user step through hits with the arrow keys.
 * UpdateSearchResults threads all hits, across groups, into one circular doubly linked list. The
 * navigation methods move selection along those links starting from _lastSelectedResult, which
 * tree selection also updates. Change notifications for HasResults and IsDropDownOpen are raised
 * by hand because both read state of the inner search control.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Catel.IoC;
using UiPath.Workflow.Search;
using UiPath.Workflow.Search.Interfaces;

#pragma warning disable 1591

namespace UiPath.Workflow.Views
{
    /// <summary>
    ///     Interaction logic for UniversalSearchControl.xaml
    /// </summary>
    public partial class UniversalSearchControl : INotifyPropertyChanged
    {
        /// <summary>
        /// Anchor for arrow-key navigation; set to the last hit after each search and to whichever
        /// result the tree selects.
        /// </summary>
        private SearchResultModel _lastSelectedResult;

        /// <summary>
        /// Passed as the options argument to each search call.
        /// </summary>
        private SearchOptions _option;

        public ObservableCollection<SearchLocationModel> SearchResults { get; } = new ObservableCollection<SearchLocationModel>();

        /// <summary>
        /// False while the inner control hides its close button, even if results remain; the change
        /// is never raised automatically, so callers must notify after altering either source.
        /// </summary>
        public bool HasResults => SearchResults.Count != 0 && SearchControl.IsCloseButtonVisible;

        private bool _isDropDownOpen;

        public bool IsDropDownOpen
        {
            // The stored flag alone is not enough: the drop-down reads as closed whenever the
            // search text is null or empty.
            get { return _isDropDownOpen && !string.IsNullOrEmpty(SearchControl.SearchText); }
            set
            {
                _isDropDownOpen = value;
                NotifyOfPropertyChange(nameof(IsDropDownOpen));
            }
        }

        public UniversalSearchControl()
        {
            InitializeComponent();
        }

        public void SearchControl_StartSearch(object sender, RoutedEventArgs e)
        {
            var args = e as TextRoutedEventArgs;
            // Ignores null, empty or whitespace-only text, and any event args that are not
            // TextRoutedEventArgs, leaving the previous results in place.
            if (string.IsNullOrWhiteSpace(args?.Text))
            {
                return;
            }

            UpdateSearchResults(args.Text);
        }

        public void SearchControl_ClearSearch(object sender, RoutedEventArgs e)
        {
            SearchResults.Clear();
            // Both getters depend on the now-empty collection, so bindings must be told to re-read
            // them.
            NotifyOfPropertyChange(nameof(HasResults));
            NotifyOfPropertyChange(nameof(IsDropDownOpen));
        }

        private void UpdateSearchResults(string searchValue)
        {
            // Resolved on every search rather than cached.
            var searchService = ServiceLocator.Default.ResolveType<ISearchService>();
            // Searches every known location key at once; the result maps each location to its
            // hits.
            var results = searchService.Search(searchValue, searchService.GetSearchLocations().Keys.ToArray(), _option);

            if (results == null || !results.Any())
            {
                SearchResults.Clear();
            }
            else
            {
                SearchResults.Clear();

                SearchResultModel first = null;
                SearchResultModel last = null;

                var count = results.Count;
                var locations = results.Keys.ToArray();
                // Walks locations from the last key to the first, so groups appear in reverse of
                // the key order; with keys A, B, C the tree shows C, B, A.
                for (int j = count - 1; j >= 0; j--)
                {
                    var location = locations[j];
                    var item = new SearchLocationModel(location);
                    foreach (var result in results[location])
                    {
                        var model = new SearchResultModel(result, item);
                        // Links each hit to the one before it across group boundaries, so
                        // navigation flows from one group's last hit into the next group's first.
                        if (first == null)
                        {
                            first = model;
                            last = model;
                        }
                        else
                        {
                            last.NextResult = model;
                            model.PreviousResult = last;
                            last = model;
                        }
                        item.Results.Add(model);
                    }

                    SearchResults.Add(item);
                }

                // Only the top group opens; results is non-empty here, so SearchResults has at
                // least one item.
                SearchResults.First().IsExpanded = true;
                // Starts navigation at the last hit, so the first step forward wraps to the first
                // hit.
                _lastSelectedResult = last;
                // Closes the ring: with hits h1, h2, h3, h3.Next becomes h1 and h1.Previous
                // becomes h3; a single hit links to itself.
                if (last != null)
                {
                    last.NextResult = first;
                    first.PreviousResult = last;
                }
            }

            // Opens the drop-down even when nothing was found.
            IsDropDownOpen = true;
            NotifyOfPropertyChange(nameof(HasResults));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyOfPropertyChange(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is SearchResultModel item)
            {
                _lastSelectedResult = item;
            }
        }

        private void MoveNext()
        {
            // Does nothing before any search; _lastSelectedResult is not moved here and changes
            // only through SelectedItemChanged or a new search.
            if (_lastSelectedResult?.PreviousResult == null)
            {
                return;
            }

            _lastSelectedResult.IsSelected = false;
            _lastSelectedResult.NextResult.IsSelected = true;
            IsDropDownOpen = true;
            // Returns focus to the text box so typing and further arrow keys keep reaching this
            // control.
            SearchControl.FocusTextBox();
        }

        private void MovePrevious()
        {
            if (_lastSelectedResult?.PreviousResult == null)
            {
                return;
            }

            _lastSelectedResult.IsSelected = false;
            _lastSelectedResult.PreviousResult.IsSelected = true;
            IsDropDownOpen = true;
            SearchControl.FocusTextBox();
        }

        private void SearchControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_lastSelectedResult == null)
            {
                return;
            }

            // Left and Right act like Up and Down; marking the event handled stops the key from
            // reaching later handlers.
            if (e.Key == Key.Up || e.Key == Key.Left)
            {
                MovePrevious();
                e.Handled = true;
            }
            else if (e.Key == Key.Down || e.Key == Key.Right)
            {
                MoveNext();
                e.Handled = true;
            }
        }

        private void SearchControl_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking the search box reruns the search with the current text and reopens the
            // drop-down; unlike StartSearch, this path does not skip blank text.
            Keyboard.ClearFocus();
            UpdateSearchResults(SearchControl.SearchText);
        }

        private void UniversalSearchControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes the drop-down but leaves the results and the text in place.
            if (e.Key == Key.Escape)
            {
                IsDropDownOpen = false;
                e.Handled = true;
            }
        }
    }
}
