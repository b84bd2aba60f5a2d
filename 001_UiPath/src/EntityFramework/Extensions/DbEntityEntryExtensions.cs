/*
 * Extension methods for Entity Framework change-tracker entries: they resolve the entity's real
 * type, even behind a proxy, and read its Id as a long. GetObjectTypeName builds on GetObjectType.
 */
using System;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;

namespace UiPath.EntityFramework.Extensions
{
    public static class DbEntityEntryExtensions
    {
        public static Type GetObjectType(this DbEntityEntry entry)
        {
            // ObjectContext.GetObjectType maps a generated proxy type back to its entity type; for
            // a plain entity it returns that type unchanged.
            return ObjectContext.GetObjectType(entry.Entity.GetType());
        }

        public static string GetObjectTypeName(this DbEntityEntry entry)
        {
            return entry.GetObjectType().Name;
        }

        public static long? GetEntityId(this DbEntityEntry entry)
        {
            try
            {
                // If the entity has no Id property this call throws; the catch below turns that
                // into null.
                var property = entry.Property("Id");
                if (property != null)
                {
                    // Only int or long Ids convert (an int 5 becomes 5L); a Guid, string or null
                    // Id yields null.
                    if (property.CurrentValue is long || property.CurrentValue is int)
                    {
                        return Convert.ToInt64(property.CurrentValue);
                    }
                }
            }
            catch (Exception)
            {
                //eat it
            }
            return null;
        }
    }
}
