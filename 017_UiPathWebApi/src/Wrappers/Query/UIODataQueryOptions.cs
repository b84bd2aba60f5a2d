using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.OData.Query;
using Abp.Application.Services.Dto;
using UiPath.Core.Model.Query;
using UiPath.WebApi.Extensions;

namespace UiPath.WebApi.Wrappers.Query
{
    /// <summary>
    /// Wraps OData query options so services can count rows and fetch pages through IQueryOptions
    /// without depending on OData types.
    /// </summary>
    public class UIODataQueryOptions<TEntity, TPrimaryKey> : IQueryOptions<TEntity, TPrimaryKey>
        where TEntity : EntityDto<TPrimaryKey>
    {
        private readonly ODataQueryOptions<TEntity> _inner;

        public UIODataQueryOptions(ODataQueryOptions<TEntity> inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// Applies only the filtering options. Ordering, paging, projection and expansion are
        /// ignored, so the count covers every matching row, not just one page.
        /// </summary>
        public IQueryable<TEntity> GetCountQuery(IQueryable<TEntity> query)
        {
            var ignoredOptions = AllowedQueryOptions.Expand |
                                 AllowedQueryOptions.Select |
                                 AllowedQueryOptions.OrderBy |
                                 AllowedQueryOptions.Top |
                                 AllowedQueryOptions.Skip |
                                 AllowedQueryOptions.Format |
                                 AllowedQueryOptions.SkipToken;

            return (IQueryable<TEntity>)_inner.ApplyTo(query, ignoredOptions);
        }
        public int GetCount(IQueryable<TEntity> query)
        {
            return GetCountQuery(query).Count();
        }

        /// <summary>
        /// $select is always ignored, so results keep the entity type and the cast succeeds.
        /// </summary>
        public IQueryable<TEntity> ApplyTo(IQueryable<TEntity> query, bool stripExpand = false)
        {
            var ignoredQueryOptions = stripExpand ?
                AllowedQueryOptions.Expand | AllowedQueryOptions.Select :
                AllowedQueryOptions.Select;

            var result = _inner.ApplyTo(query, ignoredQueryOptions) as IQueryable<TEntity>;
            return result ?? (IQueryable<TEntity>)_inner.ApplyTo(query, AllowedQueryOptions.Expand | AllowedQueryOptions.Select);
        }

        public List<TEntity> GetList(IQueryable<TEntity> query, bool? ensureStableOrdering = null)
        {
            return GetListQuery(query, ensureStableOrdering).ToList();
        }

        /// <summary>
        /// Fetches results in two steps. First, ids are found with filter, order and paging but
        /// without $expand. Then the full entities are loaded by joining on those ids.
        /// </summary>
        public IQueryable<TEntity> GetListQuery(IQueryable<TEntity> query, bool? ensureStableOrdering = null)
        {
            // Do query without $expand to avoid overhead of joins when sorting.
            var idOfList =
                ApplyTo(query,
                        AllowedQueryOptions.Expand | AllowedQueryOptions.Select,
                        ensureStableOrdering ?? !HasOrderByQueryOption())
                    .Select(item => item.Id);

            /**
             * The following behaviour differs from the default enitity framework query.
             * The default query, would return a set of the matching entities where $expand is included in the underlying ef query.
             * 
             * This block, performs a $select on a minimal set of properties when determining the result set to avoid the overhead of joins etc.
             * Then a second query is performed agaisnt the entity to bring back the full object including $expand matches. The second query is performed
             * with the entity ids from the first query.  In effect, it performs an inner join returning the requested entitires in the order specified
             * in the $filter/$order though requiring to queries.
             * It is conceptually similar to:
             * 
             * SELECT *
             * FROM [odata($filter=XYZ)$orderby=ABC](Entity)
             * JOIN Entity 
             * ON Entity.ID == [odata($filter=XYZ)$orderby=ABC].ID
             * 
             * One limitation to the approach is that there isn't a clear solution to selecting specific columns on the Entity REST io.
             * In such as case, the $select is ignored and all columns are requested from Entity.  To support this functionality, there is potential
             * for deriving the projection from the $select book and applying this where possible.
             * 
             * @see https://msdn.microsoft.com/en-us/library/hh230801.aspx#SelectQueryOption 
             */
            query = query.Join(
                        idOfList,
                        left => left.Id,
                        right => right,
                        (left, right) => left);

            // Ordering is applied again on the joined set, because a join does not keep the order
            // of its inner sequence. Paging is ignored because the id list is already paged.
            query = ApplyTo(query,
                            AllowedQueryOptions.Expand |
                            AllowedQueryOptions.Select |
                            AllowedQueryOptions.Top |
                            AllowedQueryOptions.Skip |
                            AllowedQueryOptions.Count |
                            AllowedQueryOptions.Format |
                            AllowedQueryOptions.SkipToken,
                            ensureStableOrdering ?? !HasOrderByQueryOption());

            return query;
        }

        /// <summary>
        /// When stable ordering is on, OData adds ordering by key. This makes paging repeatable
        /// across requests. $select and $expand are always ignored (the serializer applies
        /// $expand), so the cast succeeds.
        /// </summary>
        public IQueryable<TEntity> ApplyTo(
            IQueryable<TEntity> query,
            AllowedQueryOptions ignoredQueryOptions,
            bool ensureStableOrdering = true)
        {
            return (IQueryable<TEntity>)_inner.ApplyTo(
                query,
                new ODataQuerySettings { EnsureStableOrdering = ensureStableOrdering }, 
                ignoredQueryOptions | AllowedQueryOptions.Select | AllowedQueryOptions.Expand
            );
        }

        /// <summary>
        /// Stable ordering defaults to on only when no $orderby is given. A client ordering is then
        /// kept as it is.
        /// </summary>
        public bool HasOrderByQueryOption()
        {
            return _inner.OrderBy != null;
        }

        public string[] GetExpandProperties()
        {
            return _inner.GetExpandProperties<TEntity>().ToArray();
        }
    }
}
