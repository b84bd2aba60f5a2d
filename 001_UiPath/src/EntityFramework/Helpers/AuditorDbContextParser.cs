/*
 * Converts the entries tracked by an Entity Framework 6 DbContext into AuditorEntry records for
 * auditing. GetAuditorDbEntityEntries first copies the change tracker's entries into four lists by
 * state. The per-state methods then skip types the configuration ignores and turn each remaining
 * entry into an audit record with its type's configuration, through ToAuditorEntry. The modified
 * pass changes the shared collection: soft-deleted entries are appended to its Deleted list, so
 * that list must be read after this pass. ToAuditorEntry records property values by action and
 * then uses the component configuration to set the primary id, display name and related-entity
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Reflection;
using UiPath.Core.Audit;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Helpers;
using UiPath.EntityFramework.Extensions;

namespace UiPath.EntityFramework.Helpers
{
    public static class AuditorDbContextParser
    {
        public static DbEntityEntryCollection GetAuditorDbEntityEntries(DbContext context)
        {
            // Each list is built with ToList at this moment, so later state changes, such as those
            // made by a save, do not move entries between lists. Detached entries land in none of
            // the four lists.
            var entityEntryCollection = new DbEntityEntryCollection
            {
                Unchanged = context.ChangeTracker.Entries().Where(e => e.State == EntityState.Unchanged).ToList(),
                Modified = context.ChangeTracker.Entries().Where(e => e.State == EntityState.Modified).ToList(),
                Added = context.ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList(),
                Deleted = context.ChangeTracker.Entries().Where(e => e.State == EntityState.Deleted).ToList()
            };
            return entityEntryCollection;
        }

        /// <summary>
        /// Returns Modified records for modified entries and Deleted records for deleted ones. The
        /// caller's collection is changed: a soft-deleted entry is appended to
        /// entryCollection.Deleted and also stays in Modified, so calling this twice on the same
        /// collection appends it to Deleted a second time.
        /// </summary>
        public static List<AuditorEntry> GetAuditorModifiedEntries(
            DbEntityEntryCollection entryCollection,
            IAuditorComponentConfigurator componentConfig,
            IAuditorConfiguration config)
        {
            var list = new List<AuditorEntry>();

            foreach (var e in entryCollection.Modified)
            {
                var objType = e.GetObjectType();

                if (config.ShouldIgnoreType(objType))
                {
                    continue;
                }

                // The name must be exactly "IsDeleted". A missing property, a non-bool value or
                // false keeps the entry as a plain modification.
                var deletedPropertyName = e.CurrentValues.PropertyNames.FirstOrDefault(p => p == "IsDeleted");
                if (deletedPropertyName != null &&
                    e.CurrentValues[deletedPropertyName] is bool isDeleted &&
                    isDeleted)
                {
                    // The entry is appended to the list that the second loop walks, so it is
                    // reported once, as Deleted, with its OriginalValues, which are the values it
                    // had before the change.
                    entryCollection.Deleted.Add(e);
                    continue;
                }

                var typeConfig = config.GetConfigurationForType(objType);

                list.Add(e.ToAuditorEntry(AuditAction.Modified, componentConfig, typeConfig));
            }

            foreach (var e in entryCollection.Deleted)
            {
                var objType = e.GetObjectType();

                if (config.ShouldIgnoreType(objType))
                {
                    continue;
                }

                var typeConfig = config.GetConfigurationForType(objType);

                list.Add(e.ToAuditorEntry(AuditAction.Deleted, componentConfig, typeConfig));
            }

            return list;
        }

        public static List<AuditorEntry> GetAuditorAddedEntries(
            DbEntityEntryCollection entryCollection,
            IAuditorComponentConfigurator componentConfig,
            IAuditorConfiguration config)
        {
            var list = new List<AuditorEntry>();

            foreach (var e in entryCollection.Added)
            {
                var objType = e.GetObjectType();

                if (config.ShouldIgnoreType(objType))
                {
                    continue;
                }

                var typeConfig = config.GetConfigurationForType(objType);

                list.Add(e.ToAuditorEntry(AuditAction.Added, componentConfig, typeConfig));
            }

            return list;
        }

        /// <summary>
        /// Unchanged entries carry no property values, so they are kept only when they identify the
        /// audited entity or give it a name.
        /// </summary>
        public static List<AuditorEntry> GetAuditorUnchangedEntries(
            DbEntityEntryCollection entryCollection,
            IAuditorComponentConfigurator componentConfig,
            IAuditorConfiguration config)
        {
            var list = new List<AuditorEntry>();

            foreach (var e in entryCollection.Unchanged)
            {
                var objType = e.GetObjectType();

                if (config.ShouldIgnoreType(objType))
                {
                    continue;
                }

                var typeConfig = config.GetConfigurationForType(objType);

                var auditorEntry = e.ToAuditorEntry(AuditAction.Unchanged, componentConfig, typeConfig);

                // For example, an unchanged entry whose type is neither the primary type nor the
                // display-name type has IsPrimary false and a null DisplayName, so it is dropped
                // even if relationship values were added to it.
                if (auditorEntry.IsPrimary || !string.IsNullOrWhiteSpace(auditorEntry.DisplayName))
                {
                    list.Add(auditorEntry);
                }
            }

            return list;
        }

        /// <summary>
        /// Transforms a DbEntityEntry to an AuditorEntry
        /// </summary>
        public static AuditorEntry ToAuditorEntry(
            this DbEntityEntry entityEntry, 
            AuditAction action,
            IAuditorComponentConfigurator componentConfigurator = null,
            IAuditorTypeConfigurator typeConfigurator = null)
        {
            // A type configurator's EntityType takes precedence over the entry's own type. Its
            // Name becomes the audit entity name, and this type is the one compared against the
            // component configuration below.
            var entityType = typeConfigurator?.EntityType ?? entityEntry.GetObjectType();
            var auditorEntry = AuditorEntry.Create(entityType.Name, entityEntry.GetEntityId());

            auditorEntry.Action = action;

            switch (action)
            {
                case AuditAction.Added:
                case AuditAction.Modified:
                    // Ignored properties and null current values are left out. A property set to
                    // null therefore has no key in Values.
                    foreach (var propertyName in entityEntry.CurrentValues.PropertyNames)
                    {
                        if (typeConfigurator == null || !typeConfigurator.ShouldIgnoreProperty(propertyName))
                        {
                            var value = entityEntry.CurrentValues[propertyName];
                            if (value != null)
                            {
                                auditorEntry.Values.Add(propertyName, value.ToString());
                            }
                        }
                    }
                    break;

                case AuditAction.Deleted:
                    // Deleted entries read OriginalValues, the values the row had before deletion.
                    foreach (var propertyName in entityEntry.OriginalValues.PropertyNames)
                    {
                        if (typeConfigurator == null || !typeConfigurator.ShouldIgnoreProperty(propertyName))
                        {
                            var value = entityEntry.OriginalValues[propertyName];
                            if (value != null)
                            {
                                auditorEntry.Values.Add(propertyName, value.ToString());
                            }
                        }
                    }
                    break;

                // Unchanged records carry only the id, the primary flag, the display name and the
                // relationships set below.
                case AuditAction.Unchanged:
                    break;

                default:
                    // Any other AuditAction value throws.
                    throw new ArgumentOutOfRangeException(nameof(action), action, null);
            }

            if (componentConfigurator != null)
            {
                // Types are compared for exact equality, so a derived type does not match.
                if (componentConfigurator.PrimaryEntityType == entityType)
                {
                    // When GetEntityId gives no id, the configured property is read from the
                    // entity. Only long and int values are accepted, so any other type leaves
                    // EntityId null while the entry is still marked primary.
                    if (!auditorEntry.EntityId.HasValue)
                    {
                        var entityIdProp =
                            componentConfigurator.PrimaryEntityIdPropertyInfo.GetValue(entityEntry.Entity);
                        if (entityIdProp != null)
                        {
                            if (entityIdProp is long lId)
                            {
                                auditorEntry.EntityId = lId;
                            }
                            else if (entityIdProp is int iId)
                            {
                                auditorEntry.EntityId = iId;
                            }
                        }
                    }

                    auditorEntry.IsPrimary = true;
                }

                if (componentConfigurator.DisplayNameEntityType == entityType)
                {
                    // The value is taken through a chain of nested properties. A null result
                    // leaves DisplayName null.
                    auditorEntry.DisplayName = ReflectionHelpers
                        .GetNestedPropertiesValue(entityEntry.Entity,
                            componentConfigurator.DisplayNamePropertiesInfo)?.ToString();
                }

                // include relationships
                var includedRelationships = componentConfigurator.GetIncludedRelationships(entityType);
                if (includedRelationships != null)
                {
                    var rels = GetIncludedRelationships(entityEntry.Entity, includedRelationships);
                    foreach (var kv in rels.Keys)
                    {
                        // The indexer is used instead of Add, so a relationship value replaces a
                        // scalar value that has the same name.
                        auditorEntry.Values[kv] = rels[kv];
                    }
                }
            }

            return auditorEntry;
        }

        /// <summary>
        /// Returns all the included relationships of an audited Entity.
        /// </summary>
        private static Dictionary<string, object> GetIncludedRelationships(
            object entity,
            Dictionary<PropertyInfo, IAuditorTypeConfigurator> relationshipsDict)
        {
            // Null navigation values are skipped. Any IEnumerable value goes to ParseList, which
            // includes a string, and every other value goes to ParseObject.
            var dict = new Dictionary<string, object>();

            foreach (var propInfo in relationshipsDict.Keys)
            {
                var rel = propInfo.GetValue(entity);
                if (rel != null)
                {
                    var relConfig = relationshipsDict[propInfo];

                    if (rel is IEnumerable enumerable)
                    {
                        dict.Add(propInfo.Name, relConfig.ParseList(enumerable));
                    }
                    else
                    {
                        dict.Add(propInfo.Name, relConfig.ParseObject(rel));
                    }
                }
            }
            return dict;
        }
    }
}
