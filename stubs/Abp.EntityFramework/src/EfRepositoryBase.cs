// Stand-in for ASP.NET Boilerplate (Abp.EntityFramework.dll): Abp.EntityFramework.Repositories,
// the generic repository over the DbContext of the current unit of work.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;

namespace Abp.EntityFramework.Repositories
{
    public interface IRepositoryWithDbContext
    {
        DbContext GetDbContext();
    }

    public class EfRepositoryBase<TDbContext, TEntity, TPrimaryKey> : AbpRepositoryBase<TEntity, TPrimaryKey>, IRepositoryWithDbContext
        where TEntity : class, IEntity<TPrimaryKey>
        where TDbContext : DbContext
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public virtual TDbContext Context => _dbContextProvider.GetDbContext(MultiTenancySide);
        public virtual DbSet<TEntity> Table => Context.Set<TEntity>();
        /// <summary>
        /// This is always null in this stub, so Context never asks for a tenancy side's connection.
        /// ABP's repository base takes this value from a MultiTenancySide attribute on the entity
        /// type, when the entity has one.
        /// </summary>
        protected virtual MultiTenancySides? MultiTenancySide => null;

        public EfRepositoryBase(IDbContextProvider<TDbContext> dbContextProvider) { _dbContextProvider = dbContextProvider; }

        public override IQueryable<TEntity> GetAll() => Table;

        public override IQueryable<TEntity> GetAllIncluding(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            var query = GetAll();
            if (propertySelectors != null)
                foreach (var propertySelector in propertySelectors) query = query.Include(propertySelector);
            return query;
        }

        public override Task<List<TEntity>> GetAllListAsync() => GetAll().ToListAsync();
        public override Task<List<TEntity>> GetAllListAsync(Expression<Func<TEntity, bool>> predicate) => GetAll().Where(predicate).ToListAsync();
        public override Task<TEntity> SingleAsync(Expression<Func<TEntity, bool>> predicate) => GetAll().SingleAsync(predicate);
        public override Task<TEntity> FirstOrDefaultAsync(TPrimaryKey id) => GetAll().FirstOrDefaultAsync(CreateEqualityExpressionForId(id));
        public override Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => GetAll().FirstOrDefaultAsync(predicate);

        public override TEntity Insert(TEntity entity) => Table.Add(entity);
        public override Task<TEntity> InsertAsync(TEntity entity) => Task.FromResult(Table.Add(entity));

        public override TPrimaryKey InsertAndGetId(TEntity entity)
        {
            entity = Insert(entity);
            if (entity.IsTransient()) Context.SaveChanges();
            return entity.Id;
        }

        public override async Task<TPrimaryKey> InsertAndGetIdAsync(TEntity entity)
        {
            entity = await InsertAsync(entity);
            if (entity.IsTransient()) await Context.SaveChangesAsync();
            return entity.Id;
        }

        public override TPrimaryKey InsertOrUpdateAndGetId(TEntity entity)
        {
            entity = InsertOrUpdate(entity);
            if (entity.IsTransient()) Context.SaveChanges();
            return entity.Id;
        }

        public override async Task<TPrimaryKey> InsertOrUpdateAndGetIdAsync(TEntity entity)
        {
            entity = await InsertOrUpdateAsync(entity);
            if (entity.IsTransient()) await Context.SaveChangesAsync();
            return entity.Id;
        }

        public override TEntity Update(TEntity entity)
        {
            AttachIfNot(entity);
            Context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public override Task<TEntity> UpdateAsync(TEntity entity)
        {
            AttachIfNot(entity);
            Context.Entry(entity).State = EntityState.Modified;
            return Task.FromResult(entity);
        }

        public override void Delete(TEntity entity)
        {
            AttachIfNot(entity);
            Table.Remove(entity);
        }

        public override void Delete(TPrimaryKey id)
        {
            var entity = Table.Local.FirstOrDefault(CreateEqualityExpressionForId(id).Compile()) ?? FirstOrDefault(id);
            if (entity != null) Delete(entity);
        }

        public override async Task<int> CountAsync() => await GetAll().CountAsync();
        public override async Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate) => await GetAll().Where(predicate).CountAsync();
        public override async Task<long> LongCountAsync() => await GetAll().LongCountAsync();
        public override async Task<long> LongCountAsync(Expression<Func<TEntity, bool>> predicate) => await GetAll().Where(predicate).LongCountAsync();

        protected virtual void AttachIfNot(TEntity entity)
        {
            if (!Table.Local.Contains(entity)) Table.Attach(entity);
        }

        public DbContext GetDbContext() => Context;
    }

    public class EfRepositoryBase<TDbContext, TEntity> : EfRepositoryBase<TDbContext, TEntity, int>, IRepository<TEntity>
        where TEntity : class, IEntity<int>
        where TDbContext : DbContext
    {
        public EfRepositoryBase(IDbContextProvider<TDbContext> dbContextProvider) : base(dbContextProvider) { }
    }
}
