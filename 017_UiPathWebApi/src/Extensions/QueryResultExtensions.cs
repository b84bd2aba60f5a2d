/*
 * Wraps a query result as an OData page result with its data, no next-page link and the total
 * count widened to a nullable long.
 */
using Microsoft.OData.UriParser;
using Microsoft.AspNet.OData;
using UiPath.Core.Model;

namespace UiPath.WebApi.Extensions
{
    public static class QueryResultExtensions
    {
        public static PageResult<T> ToPageResult<T>(this QueryResult<T> queryResult) where T : class
        {
            var countLong = (long?)queryResult.TotalEntitiesNumber;

            return new PageResult<T>(queryResult.Data, null, countLong);
        }
    }
}
