// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Domain.Repositories, the generic repository
// contract and the base class that builds every member on GetAll / Insert / Update / Delete.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Uow;

namespace Abp.Domain.Repositories
{
    public interface IRepository : ITransientDependency { }

    public interface IRepository<TEntity, TPrimaryKey> : IRepository where TEntity : class, IEntity<TPrimaryKey>
    {
        IQueryable<TEntity> GetAll();
        IQueryable<TEntity> GetAllIncluding(params Expression<Func<TEntity, object>>[] propertySelectors);
        List<TEntity> GetAllList();
        Task<List<TEntity>> GetAllListAsync();
        List<TEntity> GetAllList(Expression<Func<TEntity, bool>> predicate);
        Task<List<TEntity>> GetAllListAsync(Expression<Func<TEntity, bool>> predicate);
        T Query<T>(Func<IQueryable<TEntity>, T> queryMethod);
        TEntity Get(TPrimaryKey id);
        Task<TEntity> GetAsync(TPrimaryKey id);
        TEntity Single(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity> SingleAsync(Expression<Func<TEntity, bool>> predicate);
        TEntity FirstOrDefault(TPrimaryKey id);
        Task<TEntity> FirstOrDefaultAsync(TPrimaryKey id);
        TEntity FirstOrDefault(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);
        TEntity Load(TPrimaryKey id);
        TEntity Insert(TEntity entity);
        Task<TEntity> InsertAsync(TEntity entity);
        TPrimaryKey InsertAndGetId(TEntity entity);
        Task<TPrimaryKey> InsertAndGetIdAsync(TEntity entity);
        TEntity InsertOrUpdate(TEntity entity);
        Task<TEntity> InsertOrUpdateAsync(TEntity entity);
        TPrimaryKey InsertOrUpdateAndGetId(TEntity entity);
        Task<TPrimaryKey> InsertOrUpdateAndGetIdAsync(TEntity entity);
        TEntity Update(TEntity entity);
        Task<TEntity> UpdateAsync(TEntity entity);
        TEntity Update(TPrimaryKey id, Action<TEntity> updateAction);
        Task<TEntity> UpdateAsync(TPrimaryKey id, Func<TEntity, Task> updateAction);
        void Delete(TEntity entity);
        Task DeleteAsync(TEntity entity);
        void Delete(TPrimaryKey id);
        Task DeleteAsync(TPrimaryKey id);
        void Delete(Expression<Func<TEntity, bool>> predicate);
        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate);
        int Count();
        Task<int> CountAsync();
        int Count(Expression<Func<TEntity, bool>> predicate);
        Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate);
        long LongCount();
        Task<long> LongCountAsync();
        long LongCount(Expression<Func<TEntity, bool>> predicate);
        Task<long> LongCountAsync(Expression<Func<TEntity, bool>> predicate);
    }

    public interface IRepository<TEntity> : IRepository<TEntity, int> where TEntity : class, IEntity<int> { }

    public abstract class AbpRepositoryBase<TEntity, TPrimaryKey> : IRepository<TEntity, TPrimaryKey> where TEntity : class, IEntity<TPrimaryKey>
    {
        public IUnitOfWorkManager UnitOfWorkManager { get; set; }

        public abstract IQueryable<TEntity> GetAll();

        public virtual IQueryable<TEntity> GetAllIncluding(params Expression<Func<TEntity, object>>[] propertySelectors) => GetAll();

        public virtual List<TEntity> GetAllList() => GetAll().ToList();
        public virtual Task<List<TEntity>> GetAllListAsync() => Task.FromResult(GetAllList());
        public virtual List<TEntity> GetAllList(Expression<Func<TEntity, bool>> predicate) => GetAll().Where(predicate).ToList();
        public virtual Task<List<TEntity>> GetAllListAsync(Expression<Func<TEntity, bool>> predicate) => Task.FromResult(GetAllList(predicate));
        public virtual T Query<T>(Func<IQueryable<TEntity>, T> queryMethod) => queryMethod(GetAll());

        public virtual TEntity Get(TPrimaryKey id)
        {
            var entity = FirstOrDefault(id);
            if (entity == null) throw new EntityNotFoundException(typeof(TEntity), id);
            return entity;
        }

        public virtual async Task<TEntity> GetAsync(TPrimaryKey id)
        {
            var entity = await FirstOrDefaultAsync(id);
            if (entity == null) throw new EntityNotFoundException(typeof(TEntity), id);
            return entity;
        }

        public virtual TEntity Single(Expression<Func<TEntity, bool>> predicate) => GetAll().Single(predicate);
        public virtual Task<TEntity> SingleAsync(Expression<Func<TEntity, bool>> predicate) => Task.FromResult(Single(predicate));
        public virtual TEntity FirstOrDefault(TPrimaryKey id) => GetAll().FirstOrDefault(CreateEqualityExpressionForId(id));
        public virtual Task<TEntity> FirstOrDefaultAsync(TPrimaryKey id) => Task.FromResult(FirstOrDefault(id));
        public virtual TEntity FirstOrDefault(Expression<Func<TEntity, bool>> predicate) => GetAll().FirstOrDefault(predicate);
        public virtual Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => Task.FromResult(FirstOrDefault(predicate));
        public virtual TEntity Load(TPrimaryKey id) => Get(id);

        public abstract TEntity Insert(TEntity entity);
        public virtual Task<TEntity> InsertAsync(TEntity entity) => Task.FromResult(Insert(entity));
        public virtual TPrimaryKey InsertAndGetId(TEntity entity) => Insert(entity).Id;
        public virtual Task<TPrimaryKey> InsertAndGetIdAsync(TEntity entity) => Task.FromResult(InsertAndGetId(entity));
        public virtual TEntity InsertOrUpdate(TEntity entity) => entity.IsTransient() ? Insert(entity) : Update(entity);
        public virtual async Task<TEntity> InsertOrUpdateAsync(TEntity entity) => entity.IsTransient() ? await InsertAsync(entity) : await UpdateAsync(entity);
        public virtual TPrimaryKey InsertOrUpdateAndGetId(TEntity entity) => InsertOrUpdate(entity).Id;
        public virtual Task<TPrimaryKey> InsertOrUpdateAndGetIdAsync(TEntity entity) => Task.FromResult(InsertOrUpdateAndGetId(entity));

        public abstract TEntity Update(TEntity entity);
        public virtual Task<TEntity> UpdateAsync(TEntity entity) => Task.FromResult(Update(entity));

        public virtual TEntity Update(TPrimaryKey id, Action<TEntity> updateAction)
        {
            var entity = Get(id);
            updateAction(entity);
            return entity;
        }

        public virtual async Task<TEntity> UpdateAsync(TPrimaryKey id, Func<TEntity, Task> updateAction)
        {
            var entity = await GetAsync(id);
            await updateAction(entity);
            return entity;
        }

        public abstract void Delete(TEntity entity);
        public virtual Task DeleteAsync(TEntity entity) { Delete(entity); return Task.FromResult(0); }
        public abstract void Delete(TPrimaryKey id);
        public virtual Task DeleteAsync(TPrimaryKey id) { Delete(id); return Task.FromResult(0); }

        public virtual void Delete(Expression<Func<TEntity, bool>> predicate)
        {
            foreach (var entity in GetAll().Where(predicate).ToList()) Delete(entity);
        }

        public virtual Task DeleteAsync(Expression<Func<TEntity, bool>> predicate) { Delete(predicate); return Task.FromResult(0); }

        public virtual int Count() => GetAll().Count();
        public virtual Task<int> CountAsync() => Task.FromResult(Count());
        public virtual int Count(Expression<Func<TEntity, bool>> predicate) => GetAll().Where(predicate).Count();
        public virtual Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate) => Task.FromResult(Count(predicate));
        public virtual long LongCount() => GetAll().LongCount();
        public virtual Task<long> LongCountAsync() => Task.FromResult(LongCount());
        public virtual long LongCount(Expression<Func<TEntity, bool>> predicate) => GetAll().Where(predicate).LongCount();
        public virtual Task<long> LongCountAsync(Expression<Func<TEntity, bool>> predicate) => Task.FromResult(LongCount(predicate));

        protected virtual Expression<Func<TEntity, bool>> CreateEqualityExpressionForId(TPrimaryKey id)
        {
            var lambdaParam = Expression.Parameter(typeof(TEntity));
            var lambdaBody = Expression.Equal(
                Expression.PropertyOrField(lambdaParam, "Id"),
                Expression.Convert(((Expression<Func<object>>)(() => id)).Body, typeof(TPrimaryKey)));
            return Expression.Lambda<Func<TEntity, bool>>(lambdaBody, lambdaParam);
        }
    }
}
