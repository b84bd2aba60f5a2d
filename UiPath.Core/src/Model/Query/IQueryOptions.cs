/*
 * Declares how services run a client's OData options over a DTO query: counting, applying the
 * options, and returning a page as a query or a list.
 */
using System.Collections.Generic;
using System.Linq;
using Abp.Application.Services.Dto;
using Microsoft.AspNet.OData.Query;

namespace UiPath.Core.Model.Query
{
    /// <summary>
    /// A client's query (filter, order, paging, expand) that services apply to their DTO queries.
    /// </summary>
    public interface IQueryOptions<TEntity, TPrimaryKey>
        where TEntity : EntityDto<TPrimaryKey>
    {
        IQueryable<TEntity> GetCountQuery(IQueryable<TEntity> query);

        int GetCount(IQueryable<TEntity> query);

        IQueryable<TEntity> ApplyTo(IQueryable<TEntity> query, bool stripExpand = false);

        /// <summary>
        /// This overload takes the option kinds to skip as flags instead of a single expand switch.
        /// </summary>
        IQueryable<TEntity> ApplyTo(IQueryable<TEntity> query, AllowedQueryOptions ignoredQueryOptions, bool ensureStableOrdering = true);

        /// <summary>
        /// GetList runs the query and returns a list, while GetListQuery returns the query still
        /// unrun.
        /// </summary>
        List<TEntity> GetList(IQueryable<TEntity> query, bool? ensureStableOrdering = null);

        IQueryable<TEntity> GetListQuery(IQueryable<TEntity> query, bool? ensureStableOrdering = null);

        bool HasOrderByQueryOption();

        string[] GetExpandProperties();
    }
}
