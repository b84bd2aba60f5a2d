// Stand-in for ASP.NET Boilerplate (Abp.EntityFramework.dll): AbpDbContext, the DbContext that
// declares the soft-delete and tenant filters and, on save, stamps ids, tenants and audit fields,
// turns deletes of ISoftDelete entities into IsDeleted updates, and raises entity change events.
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Events.Bus;
using Abp.Events.Bus.Entities;
using Abp.Extensions;
using Abp.Runtime.Session;
using Abp.Timing;
using Castle.Core.Logging;
using EntityFramework.DynamicFilters;

namespace Abp.EntityFramework
{
    public abstract class AbpDbContext : DbContext, IShouldInitialize
    {
        public IAbpSession AbpSession { get; set; }
        public IEntityChangeEventHelper EntityChangeEventHelper { get; set; }
        public ILogger Logger { get; set; }
        public IEventBus EventBus { get; set; }
        public IGuidGenerator GuidGenerator { get; set; }
        public ICurrentUnitOfWorkProvider CurrentUnitOfWorkProvider { get; set; }
        public IMultiTenancyConfig MultiTenancyConfig { get; set; }

        protected AbpDbContext() { SetNullsForInjectedProperties(); }
        protected AbpDbContext(string nameOrConnectionString) : base(nameOrConnectionString) { SetNullsForInjectedProperties(); }
        protected AbpDbContext(DbCompiledModel model) : base(model) { SetNullsForInjectedProperties(); }
        protected AbpDbContext(DbConnection existingConnection, bool contextOwnsConnection) : base(existingConnection, contextOwnsConnection) { SetNullsForInjectedProperties(); }
        protected AbpDbContext(string nameOrConnectionString, DbCompiledModel model) : base(nameOrConnectionString, model) { SetNullsForInjectedProperties(); }
        protected AbpDbContext(ObjectContext objectContext, bool dbContextOwnsObjectContext) : base(objectContext, dbContextOwnsObjectContext) { SetNullsForInjectedProperties(); }
        protected AbpDbContext(DbConnection existingConnection, DbCompiledModel model, bool contextOwnsConnection) : base(existingConnection, model, contextOwnsConnection) { SetNullsForInjectedProperties(); }

        private void SetNullsForInjectedProperties()
        {
            Logger = NullLogger.Instance;
            AbpSession = NullAbpSession.Instance;
            EntityChangeEventHelper = NullEntityChangeEventHelper.Instance;
            GuidGenerator = SequentialGuidGenerator.Instance;
            EventBus = NullEventBus.Instance;
        }

        /// <summary>Runs once the container has built the context and set its properties.</summary>
        public virtual void Initialize()
        {
            Database.Initialize(false);
            this.SetFilterScopedParameterValue(AbpDataFilters.MustHaveTenant, AbpDataFilters.Parameters.TenantId, AbpSession.TenantId ?? 0);
            this.SetFilterScopedParameterValue(AbpDataFilters.MayHaveTenant, AbpDataFilters.Parameters.TenantId, AbpSession.TenantId);
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Filter(AbpDataFilters.SoftDelete, (ISoftDelete d) => d.IsDeleted, false);
            modelBuilder.Filter(AbpDataFilters.MustHaveTenant, (IMustHaveTenant t, int tenantId) => t.TenantId == tenantId || (int?)t.TenantId == null, 0);
            modelBuilder.Filter(AbpDataFilters.MayHaveTenant, (IMayHaveTenant t, int? tenantId) => t.TenantId == tenantId, 0);
        }

        public override int SaveChanges()
        {
            try
            {
                var changeReport = ApplyAbpConcepts();
                var result = base.SaveChanges();
                EntityChangeEventHelper.TriggerEvents(changeReport);
                return result;
            }
            catch (DbEntityValidationException ex)
            {
                LogDbEntityValidationException(ex);
                throw;
            }
        }

        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            try
            {
                var changeReport = ApplyAbpConcepts();
                var result = await base.SaveChangesAsync(cancellationToken);
                await EntityChangeEventHelper.TriggerEventsAsync(changeReport);
                return result;
            }
            catch (DbEntityValidationException ex)
            {
                LogDbEntityValidationException(ex);
                throw;
            }
        }

        protected virtual EntityChangeReport ApplyAbpConcepts()
        {
            var changeReport = new EntityChangeReport();
            var userId = GetAuditUserId();
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                switch (entry.State)
                {
                    case EntityState.Added:
                        CheckAndSetId(entry.Entity);
                        CheckAndSetMustHaveTenantIdProperty(entry.Entity);
                        CheckAndSetMayHaveTenantIdProperty(entry.Entity);
                        SetCreationAuditProperties(entry.Entity, userId);
                        changeReport.ChangedEntities.Add(new EntityChangeEntry(entry.Entity, EntityChangeType.Created));
                        break;
                    case EntityState.Modified:
                        if (entry.Entity is IHasCreationTime) entry.Property(nameof(IHasCreationTime.CreationTime)).IsModified = false;
                        SetModificationAuditProperties(entry.Entity, userId);
                        if (entry.Entity is ISoftDelete softDelete && softDelete.IsDeleted)
                        {
                            SetDeletionAuditProperties(entry.Entity, userId);
                            changeReport.ChangedEntities.Add(new EntityChangeEntry(entry.Entity, EntityChangeType.Deleted));
                        }
                        else
                        {
                            changeReport.ChangedEntities.Add(new EntityChangeEntry(entry.Entity, EntityChangeType.Updated));
                        }
                        break;
                    case EntityState.Deleted:
                        CancelDeletionForSoftDelete(entry);
                        SetDeletionAuditProperties(entry.Entity, userId);
                        changeReport.ChangedEntities.Add(new EntityChangeEntry(entry.Entity, EntityChangeType.Deleted));
                        break;
                }
            }
            // Unlike ABP, which also gathers the domain events of IGeneratesDomainEvents entities
            // into the report, this stub reports only entity changes.
            return changeReport;
        }

        protected virtual void CheckAndSetId(object entityAsObj)
        {
            if (entityAsObj is IEntity<Guid> entity && entity.Id == Guid.Empty)
                entity.Id = GuidGenerator.Create();
        }

        protected virtual void CheckAndSetMustHaveTenantIdProperty(object entityAsObj)
        {
            if (!(entityAsObj is IMustHaveTenant entity) || entity.TenantId != 0) return;
            var currentTenantId = GetCurrentTenantIdOrNull();
            if (currentTenantId == null) throw new AbpException("Can not set TenantId to 0 for IMustHaveTenant entities!");
            entity.TenantId = currentTenantId.Value;
        }

        /// <summary>Only a single-tenant application stamps its one tenant on IMayHaveTenant entities.</summary>
        protected virtual void CheckAndSetMayHaveTenantIdProperty(object entityAsObj)
        {
            if (!(entityAsObj is IMayHaveTenant entity) || entity.TenantId != null) return;
            if (MultiTenancyConfig?.IsEnabled ?? true) return;
            var currentTenantId = GetCurrentTenantIdOrNull();
            if (currentTenantId != null) entity.TenantId = currentTenantId;
        }

        protected virtual void SetCreationAuditProperties(object entityAsObj, long? userId)
        {
            if (entityAsObj is IHasCreationTime withCreationTime && withCreationTime.CreationTime == default(DateTime))
                withCreationTime.CreationTime = Clock.Now;
            if (userId.HasValue && entityAsObj is ICreationAudited entity && entity.CreatorUserId == null)
                entity.CreatorUserId = userId;
        }

        protected virtual void SetModificationAuditProperties(object entityAsObj, long? userId)
        {
            if (entityAsObj is IHasModificationTime withModificationTime)
                withModificationTime.LastModificationTime = Clock.Now;
            if (entityAsObj is IModificationAudited entity)
                entity.LastModifierUserId = userId;
        }

        protected virtual void CancelDeletionForSoftDelete(DbEntityEntry entry)
        {
            if (!(entry.Entity is ISoftDelete)) return;
            // ABP reloads the entry from the database before flagging it deleted. This stub keeps
            // the in-memory values, and setting the state to Modified marks every property for
            // writing.
            entry.State = EntityState.Unchanged;
            entry.Entity.As<ISoftDelete>().IsDeleted = true;
            entry.State = EntityState.Modified;
        }

        protected virtual void SetDeletionAuditProperties(object entityAsObj, long? userId)
        {
            if (entityAsObj is IHasDeletionTime withDeletionTime && withDeletionTime.DeletionTime == null)
                withDeletionTime.DeletionTime = Clock.Now;
            if (entityAsObj is IDeletionAudited entity && entity.DeleterUserId == null)
                entity.DeleterUserId = userId;
        }

        protected virtual long? GetAuditUserId() => AbpSession.UserId;

        protected virtual int? GetCurrentTenantIdOrNull()
            => CurrentUnitOfWorkProvider?.Current != null ? CurrentUnitOfWorkProvider.Current.GetTenantId() : AbpSession.TenantId;

        protected virtual void LogDbEntityValidationException(DbEntityValidationException exception)
        {
            Logger.Error("There are some validation errors while saving changes in EntityFramework:");
            foreach (var ve in exception.EntityValidationErrors.SelectMany(eve => eve.ValidationErrors))
                Logger.Error(" - " + ve.PropertyName + ": " + ve.ErrorMessage);
        }
    }
}
