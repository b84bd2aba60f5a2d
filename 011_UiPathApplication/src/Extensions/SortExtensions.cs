/*
 * Sorts any IQueryable by a property path given as text, building the OrderBy call as an
 * expression tree so the query provider can translate it.
 */
using System.Linq;
using System.Linq.Expressions;

namespace UiPath.Application.Extensions
{
    public static class SortExtensions
    {
        /// <summary>
        /// Orders by the named property (a dotted path for nested ones).
        /// </summary>
        public static IQueryable<T> SortBy<T>(this IQueryable<T> query, string propertyPath, bool ascending)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            Expression body = parameter;
            // Each segment must name a property or field of the type before it, or PropertyOrField
            // throws; for example, "Robot.Name" on JobDto gives x => x.Robot.Name, and a null path
            // fails at Split.
            foreach (var name in propertyPath.Split('.'))
            {
                body = Expression.PropertyOrField(body, name);
            }

            var lambda = Expression.Lambda(body, parameter);
            // The type arguments are T and the last member's type, as
            // Queryable.OrderBy<TSource,TKey> needs; the lambda is quoted because Queryable
            // methods take expression trees.
            var call = Expression.Call(typeof(Queryable), ascending ? "OrderBy" : "OrderByDescending",
                new[] { typeof(T), body.Type }, query.Expression, Expression.Quote(lambda));
            return query.Provider.CreateQuery<T>(call);
        }
    }
}
