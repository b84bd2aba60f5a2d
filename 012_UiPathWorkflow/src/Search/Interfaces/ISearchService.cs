using System;
using System.Collections.Generic;

namespace UiPath.Workflow.Search.Interfaces
{
    /// <summary>
    /// Registry of search locations grouped by category, plus a search across chosen categories.
    /// </summary>
    public interface ISearchService
    {
        event EventHandler<EventArgs> LocationAdded;
        event EventHandler<EventArgs> LocationRemoved;

        void AddLocation<TLocation>(TLocation location, string category) where TLocation : ISearchLocation;
        void RemoveLocation<TLocation>(TLocation location) where TLocation : ISearchLocation;

        /// <summary>
        /// Results are keyed by the location that produced them; only locations in the given
        /// categories with at least one hit are included.
        /// </summary>
        IDictionary<ISearchLocation, IEnumerable<ISearchResult>> Search(string searchText, string[] locationCategories, SearchOptions searchOptions = SearchOptions.None);
        /// <summary>
        /// Maps each category to the locations registered under it, grouped by the category given
        /// when they were added.
        /// </summary>
        IDictionary<string, IEnumerable<ISearchLocation>> GetSearchLocations();
    }
}
