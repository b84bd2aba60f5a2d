/*
 * Provides the same repository for entities whose primary key is long, so callers only supply the
 * entity type, with all behaviour coming from UiPathRepositoryBase<TEntity, long>.
 */
using Abp.Domain.Entities;
using System.Linq.Expressions;
using UiPath.Core.Interfaces.Repositories;
using System.Data.Entity;
using Abp.EntityFramework;
using Abp.EntityFramework.Repositories;
using Abp.Extensions;
using EntityFramework.BulkExtensions;
using UiPath.Core.Exceptions;
using UiPath.Core;
using System.Data.Entity.Core.Mapping;

namespace UiPath.EntityFramework.Repositories
{
    public class UiPathRepositoryBase<TEntity> : UiPathRepositoryBase<TEntity, long>, IUiPathRepository<TEntity>
        where TEntity : class, IEntity<long>
    {
        public UiPathRepositoryBase(IDbContextProvider<UiPathDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }
    }
}
