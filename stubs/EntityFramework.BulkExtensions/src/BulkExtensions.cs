// Stand-in for EntityFramework.BulkExtensions: inserts, updates, upserts and deletes a batch of
// entities in one save through the context's ObjectContext, so, as with the bulk SQL the library
// sends, DbContext.SaveChanges overrides (audit stamping, soft delete) do not run. Generated keys
// (OutputIdentity) and computed columns (OutputComputed) come back onto the entities, which are
// left untracked afterwards. Other changes pending in the context are saved with the batch.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;

namespace EntityFramework.BulkExtensions
{
    [Flags]
    public enum InsertOptions { Default = 0, OutputIdentity = 1, OutputComputed = 2 }

    [Flags]
    public enum UpdateOptions { Default = 0, OutputComputed = 1 }

    public static class BulkExtensions
    {
        public static int BulkInsert<TEntity>(this DbContext context, IEnumerable<TEntity> entities, InsertOptions options = InsertOptions.Default) where TEntity : class
            => Save(context, entities, e => EntityState.Added);

        public static int BulkUpdate<TEntity>(this DbContext context, IEnumerable<TEntity> entities, UpdateOptions options = UpdateOptions.Default) where TEntity : class
            => Save(context, entities, e => EntityState.Modified);

        public static int BulkDelete<TEntity>(this DbContext context, IEnumerable<TEntity> entities) where TEntity : class
            => Save(context, entities, e => EntityState.Deleted);

        /// <summary>Rows whose key is still the default are inserted; the others are updated.</summary>
        public static int BulkInsertOrUpdate<TEntity>(this DbContext context, IEnumerable<TEntity> entities, InsertOptions options = InsertOptions.Default) where TEntity : class
        {
            var objectContext = ((IObjectContextAdapter)context).ObjectContext;
            var keyNames = objectContext.CreateObjectSet<TEntity>().EntitySet.ElementType.KeyMembers.Select(k => k.Name).ToList();
            return Save(context, entities, e => keyNames.All(k => IsDefault(typeof(TEntity).GetProperty(k).GetValue(e))) ? EntityState.Added : EntityState.Modified);
        }

        private static bool IsDefault(object value) => value == null || (value.GetType().IsValueType && value.Equals(Activator.CreateInstance(value.GetType())));

        private static int Save<TEntity>(DbContext context, IEnumerable<TEntity> entities, Func<TEntity, EntityState> state) where TEntity : class
        {
            var list = entities.ToList();
            if (list.Count == 0) return 0;
            var set = context.Set<TEntity>();
            foreach (var entity in list)
            {
                var entry = context.Entry(entity);
                var target = state(entity);
                if (entry.State == EntityState.Detached && target != EntityState.Added) set.Attach(entity);
                entry.State = target;
            }

            ((IObjectContextAdapter)context).ObjectContext.SaveChanges();
            foreach (var entity in list)
            {
                var entry = context.Entry(entity);
                if (entry.State != EntityState.Detached) entry.State = EntityState.Detached;
            }
            return list.Count;
        }
    }
}
