/*
 * Declares the repository contract shared by the data layer's entity stores. A shorter form covers
 * entities keyed by long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;

namespace UiPath.Core.Interfaces.Repositories
{
    /// <summary>
    /// The framework's repository plus untracked queries with include paths, lookups that throw
    /// NotFoundException, and bulk writes.
    /// </summary>
    public interface IUiPathRepository<TEntity, TPrimaryKey> : IRepository<TEntity, TPrimaryKey>
        where TEntity : class, IEntity<TPrimaryKey>
    {
        /// <summary>
        /// The bulk writes take whole sequences of entities and return an int count.
        /// </summary>
        int BulkInsert(IEnumerable<TEntity> entities);

        int BulkDelete(IEnumerable<TEntity> entities);

        int BulkInsertOrUpdate(IEnumerable<TEntity> entities);

        int BulkUpdate(IEnumerable<TEntity> entities);

        void SaveChanges();

        /// <summary>
        /// Both methods take a query, typically one built from GetQuery, along with a cancellation
        /// token, so callers compose the query first and then run or count it in a single awaited
        /// call.
        /// </summary>
        Task<List<T>> ExecuteQueryAsync<T>(IQueryable<T> q, CancellationToken cancellationToken);

        Task<int> GetCountAsync<T>(IQueryable<T> q, CancellationToken cancellationToken);

        /// <summary>
        /// noTracking defaults to true here and in the synchronous Get, so entities come back
        /// untracked unless the caller asks otherwise. GetAsync, FindAsync and FindIdsAsync take
        /// the flag with no default.
        /// </summary>
        IQueryable<TEntity> GetQuery(string[] includedPaths = null, bool noTracking = true);

        TEntity Get(TPrimaryKey id, string[] includedPaths, bool noTracking = true);

        /// <summary>
        /// Names the single include path with a typed expression instead of strings, and has no
        /// noTracking parameter.
        /// </summary>
        TEntity Get<TProperty>(TPrimaryKey id, Expression<Func<TEntity, TProperty>> includePath);

        Task<TEntity> GetAsync(TPrimaryKey id, string[] includedPaths, bool noTracking);

        Task<IEnumerable<TEntity>> FindAsync(Expression<Func<TEntity, bool>> predicate, string[] includedPaths, bool noTracking);

        /// <summary>
        /// Returns only the keys of the entities that match the predicate.
        /// </summary>
        Task<IList<TPrimaryKey>> FindIdsAsync(Expression<Func<TEntity, bool>> predicate, string[] includedPaths, bool noTracking);
    }

    /// <summary>
    /// The tenant repository below uses the two-argument form with int keys instead.
    /// </summary>
    public interface IUiPathRepository<TEntity> : IUiPathRepository<TEntity, long>
        where TEntity : class, IEntity<long>
    {
    }
}
