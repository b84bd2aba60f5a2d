/*
 * A named place to search. It returns matches for a text under SearchOptions flags, and it can set
 * or clear focus on one result.
 */
using System.Collections.Generic;

namespace UiPath.Workflow.Search
{
    public interface ISearchLocation
    {
        string Name { get; }

        IEnumerable<ISearchResult> GetSearchResults(string text, SearchOptions option);

        void FocusResult(ISearchResult result);

        void RemoveFocusResult(ISearchResult result);
    }
}
