/*
 * Keeps search locations grouped by category in one dictionary and runs a text search over the
 * categories a caller asks for. Adding or removing a location raises the matching event after the
 * dictionary is updated. A search queries each location in the requested categories and keeps only
 * those returning at least one result, keyed by location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UiPath.Workflow.Search.Interfaces;

namespace UiPath.Workflow.Search
{
	public sealed class SearchService : Interfaces.ISearchService
	{
		public void AddLocation<TLocation>(TLocation location, string category) where TLocation : ISearchLocation
		{
			if (category == null)
				throw new ArgumentException("Null category string");
			// Each category maps to a List, which the cast relies on; no duplicate check is made,
			// so a location can be added twice or under several categories.
			if (_locations.ContainsKey(category))
				((List<ISearchLocation>)(_locations[category])).Add(location);
			else
				_locations[category] = new List<ISearchLocation>() { location };

			if (LocationAdded != null)
				LocationAdded(this, EventArgs.Empty);
		}

		public void RemoveLocation<TLocation>(TLocation location) where TLocation : ISearchLocation
		{
			// Only the first category list containing the location loses one occurrence; copies
			// under other categories remain.
			var location1 = _locations.Select(x => x.Value).Where(x => x.Contains(location)).FirstOrDefault();
			if (location1 == null)
				throw new ArgumentException("Location was not added.");

			(location1 as List<ISearchLocation>).Remove(location);

			if (LocationRemoved != null)
				LocationRemoved(this, EventArgs.Empty);
		}

		public IDictionary<ISearchLocation, IEnumerable<ISearchResult>> Search(string searchText, string[] locationCategories, SearchOptions searchOptions = SearchOptions.None)
		{
			var dictionary = new Dictionary<ISearchLocation, IEnumerable<ISearchResult>>();
			foreach (KeyValuePair<string, IEnumerable<ISearchLocation>> location in _locations)
			{
				var category = location.Key;
				if (locationCategories.Contains(category))
				{
					foreach (var loc in _locations[category])
					{
						var searchResults = loc.GetSearchResults(searchText, searchOptions);

						// A location whose results are null or empty is left out of the
						// dictionary.
						if (searchResults != null && searchResults.Count() > 0)
							dictionary[loc] = searchResults;
					}
				}
			}
			return dictionary;
		}

		public IDictionary<string, IEnumerable<ISearchLocation>> GetSearchLocations()
		{
			// The dictionary is new but its lists are shared with the service.
			return new Dictionary<string, IEnumerable<ISearchLocation>>(_locations);
		}

		private Dictionary<string, IEnumerable<ISearchLocation>> _locations = new Dictionary<string, IEnumerable<ISearchLocation>>();
		public event EventHandler<EventArgs> LocationAdded;

		public event EventHandler<EventArgs> LocationRemoved;
	}
}
