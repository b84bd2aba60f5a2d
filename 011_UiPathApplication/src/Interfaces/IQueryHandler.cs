/*
 * Generic query handler that maps an IQuery to an IQueryResult; its in and out variance allows
 * substituting more general handlers.
 */
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IQueryHandler<in TParameter, out TResult>
        where TParameter : IQuery
        where TResult : IQueryResult
    {
        TResult Retrieve(TParameter query);
    }
}
