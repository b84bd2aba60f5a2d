using System.Collections.Generic;

namespace UiPath.Core.Model
{
    /// <summary>
    /// One page of a query and the number of entities the whole query matches.
    /// </summary>
    public class QueryResult<T>
    {
        public QueryResult(IEnumerable<T> data, int totalEntitiesNumber)
        {
            Data = data;
            TotalEntitiesNumber = totalEntitiesNumber;
        }

        public IEnumerable<T> Data { get; }

        public int TotalEntitiesNumber { get; }
    }
}
