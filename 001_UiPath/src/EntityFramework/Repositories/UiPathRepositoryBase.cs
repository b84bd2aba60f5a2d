/*
 * Provides a generic Entity Framework 6 repository that extends ABP's EfRepositoryBase with bulk
 * operations, query building and table or column name lookups. GetAll is overridden to return
 * GetQuery, so queries made through it are no-tracking by default. GetQuery in turn starts from
 * base.GetAll, applies string include paths and, optionally, AsNoTracking, and the Get, GetAsync
 * and Find methods build on it. The single-id lookups throw NotFoundException when nothing
 * matches. The mapping helpers go through the metadata workspace from the CLR type to the
 * conceptual entity set and then to its storage mapping.
 */
using Abp.Domain.Entities;
using Abp.EntityFramework;
using Abp.EntityFramework.Repositories;
using Abp.Extensions;
using EntityFramework.BulkExtensions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Core;
using UiPath.Core.Exceptions;
using UiPath.Core.Interfaces.Repositories;

namespace UiPath.EntityFramework.Repositories
{
    public class UiPathRepositoryBase<TEntity, TPrimaryKey> : EfRepositoryBase<UiPathDbContext, TEntity, TPrimaryKey>,
        IUiPathRepository<TEntity, TPrimaryKey>
        where TEntity : class, IEntity<TPrimaryKey>
    {
        /// <summary>
        /// Holds the cached property-to-column map for this repository instance. It is filled the
        /// first time _columnNames is read.
        /// </summary>
        private Dictionary<string, string> _columnNamesDict;

        public UiPathRepositoryBase(IDbContextProvider<UiPathDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }
        /// <summary>
        /// Entities returned here are not tracked, so changes made to them are not saved by
        /// SaveChanges unless they are attached.
        /// </summary>
        public override IQueryable<TEntity> GetAll()
        {
            return this.GetQuery();
        }

        public int BulkInsert(IEnumerable<TEntity> entities)
        {
            // The cast exposes the BulkExtensions methods on DbContext. OutputIdentity asks the
            // library to output the generated identity values, and the returned count comes from
            // the library.
            return ((DbContext)Context).BulkInsert(entities, InsertOptions.OutputIdentity);
        }

        public int BulkDelete(IEnumerable<TEntity> entities)
        {
            return ((DbContext)Context).BulkDelete(entities);
        }

        public int BulkInsertOrUpdate(IEnumerable<TEntity> entities)
        {
            return ((DbContext)Context).BulkInsertOrUpdate(entities, InsertOptions.OutputIdentity);
        }

        public int BulkUpdate(IEnumerable<TEntity> entities)
        {
            // OutputComputed asks the library to output database-computed column values after the
            // update.
            return ((DbContext)Context).BulkUpdate(entities, UpdateOptions.OutputComputed);
        }

        public void SaveChanges()
        {
            // Only tracked entities are saved, which excludes anything loaded through the
            // no-tracking queries.
            Context.SaveChanges();
        }

        #region Async methods

        public async Task<List<T>> ExecuteQueryAsync<T>(IQueryable<T> q, CancellationToken cancellationToken)
        {
            return await q.ToListAsync(cancellationToken);
        }

        public async Task<int> GetCountAsync<T>(IQueryable<T> q, CancellationToken cancellationToken)
        {
            return await q.CountAsync(cancellationToken);
        }

        public virtual IQueryable<TEntity> GetQuery(string[] includedPaths = null, bool noTracking = true)
        {
            // The base GetAll is used because this class's GetAll calls GetQuery, so calling it
            // here would recurse without end.
            var q = base.GetAll();
            if (includedPaths != null)
            {
                foreach (var path in includedPaths)
                {
                    q = q.Include(path);
                }
            }

            if (noTracking)
            {
                q = q.AsNoTracking();
            }

            return q;
        }

        public TEntity Get(TPrimaryKey id, string[] includedPaths, bool noTracking = true)
        {
            // A missing row throws NotFoundException instead of returning null.
            var result = GetQuery(includedPaths, noTracking).FirstOrDefault(CreateEqualityExpressionForId(id));
            if (result == null)
            {
                throw new NotFoundException(typeof(TEntity));
            }

            return result;
        }

        /// <summary>
        /// Get entity by given primary key and property to be included
        /// </summary>
        /// <typeparam name="TProperty">property to be included </typeparam>
        /// <param name="id">primary key of the entity</param>
        /// <param name="includePath">property to include</param>
        /// <returns>Entity</returns>
        public TEntity Get<TProperty>(TPrimaryKey id, Expression<Func<TEntity, TProperty>> includePath)
        {
            // Starting from GetAll means this overload always reads with no tracking and cannot
            // opt in to tracking.
            var query = GetAll();
            if (includePath != null)
            {
                query = query.Include(includePath);
            }

            var result = query.FirstOrDefault(CreateEqualityExpressionForId(id));

            if (result == null)
            {
                throw new NotFoundException(typeof(TEntity));
            }

            return result;
        }

        /// <summary>
        /// Unlike the synchronous Get, noTracking has no default here and must be passed.
        /// </summary>
        public async Task<TEntity> GetAsync(TPrimaryKey id, string[] includedPaths, bool noTracking)
        {
            var result = await GetQuery(includedPaths, noTracking).FirstOrDefaultAsync(CreateEqualityExpressionForId(id));
            if (result == null)
            {
                throw new NotFoundException(typeof(TEntity));
            }

            return result;
        }

        public async Task<IEnumerable<TEntity>> FindAsync(Expression<Func<TEntity, bool>> predicate, string[] includedPaths, bool noTracking)
        {
            return await GetQueryWithPredicate(predicate, includedPaths, noTracking).ToListAsync();
        }

        public async Task<IList<TPrimaryKey>> FindIdsAsync(Expression<Func<TEntity, bool>> predicate, string[] includedPaths, bool noTracking)
        {
            // Only the key column is projected, so the include paths have no effect on the values
            // returned.
            return await GetQueryWithPredicate(predicate, includedPaths, noTracking)
                .Select(x => x.Id)
                .ToListAsync();
        }
        #endregion

        private IQueryable<TEntity> GetQueryWithPredicate(Expression<Func<TEntity, bool>> predicate, string[] includedPaths, bool noTracking)
        {
            return GetQuery(includedPaths, noTracking).Where(predicate);
        }

        protected string TableName(Type type = null)
        {
            // Throws if the entity is mapped through more than one type mapping or fragment. The
            // "Table" metadata value is used when present, and the store entity set name
            // otherwise. A null type means TEntity.
            var entitySet = GetMapping(type).EntityTypeMappings.Single().Fragments.Single().StoreEntitySet;
            return (entitySet.MetadataProperties["Table"].Value ?? entitySet.Name).ToString();
        }

        protected string GetColumnName(Expression<Func<TEntity, object>> expression) => GetColumnName<TEntity>(expression);

        protected string GetColumnName<T>(Expression<Func<T, object>> expression)
        {
            // The body must be a conversion that wraps a member access, the shape produced for a
            // value-type property such as x => x.Id when it is boxed to object.
            var propertyName = ((expression.Body as UnaryExpression).Operand as MemberExpression).Member.Name;

            // The lookup runs against TEntity's scalar property mappings. When no scalar mapping
            // matches, for example for a navigation property, the method returns null.
            foreach (var item in GetMapping().EntityTypeMappings.Single().Fragments.Single().PropertyMappings.OfType<ScalarPropertyMapping>().ToList())
            {
                if (propertyName == item.Property.Name)
                {
                    return item.Column.Name;
                }
            }

            return null;
        }

        private Dictionary<string, string> _columnNames
        {
            get
            {
                // The map is built once per instance. Entries with empty names are skipped, and
                // when a property name repeats, the first column found is kept.
                if (_columnNamesDict == null)
                {
                    var dict = new Dictionary<string, string>();

                    foreach (var item in GetMapping().EntityTypeMappings.Single().Fragments.Single().PropertyMappings.OfType<ScalarPropertyMapping>().ToList())
                    {
                        var propertyName = item.Property.Name;
                        var columnName = item.Column.Name;
                        if (!string.IsNullOrEmpty(propertyName) && !string.IsNullOrWhiteSpace(columnName) && !dict.ContainsKey(propertyName))
                        {
                            dict.Add(propertyName, columnName);
                        }
                    }

                    _columnNamesDict = dict;
                }
                return _columnNamesDict;
            }
        }

        private EntitySetMapping GetMapping(Type type = null)
        {
            // Each Single below throws when the model does not contain exactly one match, for
            // example when the type is not mapped in this context.
            type = type ?? typeof(TEntity);

            // Example path: TEntity goes to its OSpace entity type, then to the CSpace entity set
            // whose element type has the same name, then to that set's CSSpace mapping.
            var metadata = ((IObjectContextAdapter)Context).ObjectContext.MetadataWorkspace;

            // Get the part of the model that contains info about the actual CLR types
            var objectItemCollection = ((System.Data.Entity.Core.Metadata.Edm.ObjectItemCollection)(metadata.GetItemCollection(System.Data.Entity.Core.Metadata.Edm.DataSpace.OSpace)));

            // Get the entity type from the model that maps to the CLR type
            var entityType = metadata
                    .GetItems<System.Data.Entity.Core.Metadata.Edm.EntityType>(System.Data.Entity.Core.Metadata.Edm.DataSpace.OSpace)
                    .Single(e => objectItemCollection.GetClrType(e) == type);

            // Get the entity set that uses this entity type
            var entitySet = metadata
                .GetItems<System.Data.Entity.Core.Metadata.Edm.EntityContainer>(System.Data.Entity.Core.Metadata.Edm.DataSpace.CSpace)
                .Single()
                .EntitySets
                .Single(s => s.ElementType.Name == entityType.Name);

            // Find the mapping between conceptual and storage model for this entity set
            return metadata.GetItems<System.Data.Entity.Core.Mapping.EntityContainerMapping>(System.Data.Entity.Core.Metadata.Edm.DataSpace.CSSpace)
                .Single()
                .EntitySetMappings
                .Single(s => s.EntitySet == entitySet);
        }
    }
}
