/*
 * A generic domain service over one repository of long-keyed entities, with virtual read, create,
 * update and delete steps that subclasses override to add their own rules. Reads are untracked
 * unless a caller asks otherwise, and GetInstance builds on FindAll. CreateAsync writes the
 * generated id back onto the entity it returns. DeleteAsync loads a tracked instance before
 * removing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Services;
using UiPath.Core.Exceptions;
using UiPath.Core.Interfaces.Repositories;

namespace UiPath.Core.Services
{
    /// <summary>
    /// Base of the server's domain services.
    /// </summary>
    public abstract class DomainServiceBase : DomainService
    {
    }

    /// <summary>
    /// The entity's reads and writes over its repository; specific managers add their rules.
    /// </summary>
    public class EntityManager<TEntity> : DomainServiceBase
        where TEntity : class, IEntity<long>
    {
        protected IUiPathRepository<TEntity> Repository { get; }

        public EntityManager(IUiPathRepository<TEntity> repository)
        {
            Repository = repository;
        }

        public virtual IQueryable<TEntity> FindAll(string[] navigationProperties = null, bool changeTracking = false)
        {
            // The repository's second argument is a no-tracking flag, so changeTracking is
            // negated: the default false gives an untracked query.
            return Repository.GetQuery(navigationProperties, !changeTracking);
        }

        public virtual TEntity GetInstance(Expression<Func<TEntity, bool>> predicate, string[] navigationProperties = null, bool changeTracking = false)
        {
            return FindAll(navigationProperties, changeTracking).FirstOrDefault(predicate);
        }

        /// <summary>
        /// Throws NotFoundException when no entity has the id; untracked unless change tracking
        /// is asked for.
        /// </summary>
        public virtual Task<TEntity> GetInstanceAsync(long id, string[] expandProperties = null, bool asNoTracking = true, bool changeTracking = false)
        {
            // Tracking is off only when asNoTracking is true and changeTracking is false. For
            // example, (true, true) passes false and returns a tracked entity.
            return Repository.GetAsync(id, expandProperties, asNoTracking && !changeTracking);
        }

        public virtual Task<TEntity> GetAsync(long id, string[] navigationProperties, bool allowNoTracking = true)
        {
            return Repository.GetAsync(id, navigationProperties, allowNoTracking);
        }

        public virtual async Task<TEntity> CreateAsync(TEntity entity)
        {
            // The id from InsertAndGetIdAsync is copied onto the same instance, so callers read
            // the stored id from the entity they passed in.
            entity.Id = await Repository.InsertAndGetIdAsync(entity);
            return entity;
        }

        public virtual async Task UpdateAsync(TEntity entity)
        {
            await Repository.UpdateAsync(entity);
        }

        public virtual async Task DeleteAsync(long id)
        {
            // The false flag asks for a tracked entity, which is then the instance handed to
            // DeleteAsync.
            var entity = await Repository.GetAsync(id, null, false);
            await Repository.DeleteAsync(entity);
        }

        public long InsertAndGetId(TEntity entity)
        {
            return Repository.InsertAndGetId(entity);
        }

        public TEntity Update(TEntity entity)
        {
            return Repository.Update(entity);
        }

        public int BulkInsert(IEnumerable<TEntity> entities)
        {
            return Repository.BulkInsert(entities);
        }

        public int Count()
        {
            return Repository.Count();
        }

        public async Task<long> CountAsync()
        {
            return await Repository.CountAsync();
        }

        public Task<List<T>> ExecuteQueryAsync<T>(IQueryable<T> query, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Repository.ExecuteQueryAsync(query, cancellationToken);
        }

        public Task<int> GetCountAsync<T>(IQueryable<T> query, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Repository.GetCountAsync(query, cancellationToken);
        }

        /// <summary>
        /// The ids of the list that no stored entity has.
        /// </summary>
        public async Task<IList<long>> GetNonExistentEntities(IEnumerable<long> ids)
        {
            var wanted = ids.Distinct().ToList();
            // Distinct removes repeats before the query. For example, ids {3, 3, 7} with only 3
            // stored give wanted {3, 7}, found {3} and a result of {7}.
            var found = await Repository.FindIdsAsync(e => wanted.Contains(e.Id), null, true);
            return wanted.Except(found).ToList();
        }
    }
}
