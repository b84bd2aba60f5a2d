using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UiPath.Core.Enums;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Audit.Interfaces
{
    /// <summary>
    /// Collects the entries of one audited operation and stores them on commit.
    /// </summary>
    public interface IAuditor
    {
        string Id { get; }

        AuditorInfo Info { get; }

        IAuditorConfiguration Configuration { get; }

        void Begin();

        void InsertEntries(IEnumerable<AuditorEntry> entries);

        void Commit();
    }

    /// <summary>
    /// Gives the auditor of the operation in progress, if any.
    /// </summary>
    public interface IAuditorProvider
    {
        IAuditor Current { get; set; }

        void SetCurrentDisplayName(string displayName);

        void SetCurrentEntityId(long entityId);

        void SetCurrentAuditInfo(string displayName, long entityId);

        void SetUserAndTenantId(UiUser user);

        void SetUserIdToNull();

        void SetTenantIdToNull();
    }

    /// <summary>
    /// Which entity types and properties are audited, and how each component's entries are read.
    /// </summary>
    public interface IAuditorConfiguration
    {
        bool ShouldIgnoreType(Type type);

        IAuditorTypeConfigurator GetConfigurationForType(Type type);

        IAuditorComponentConfigurator GetConfigurationForComponent(AuditComponent component);
    }

    public interface IAuditorTypeConfigurator
    {
        Type EntityType { get; }

        bool ShouldIgnoreProperty(string propertyName);

        /// <summary>
        /// The audited form of a related entity.
        /// </summary>
        object ParseObject(object entity);

        object ParseList(IEnumerable entities);
    }

    public interface IAuditorComponentConfigurator
    {
        /// <summary>
        /// The entity the component's operations are about; its entry is the primary one.
        /// </summary>
        Type PrimaryEntityType { get; }

        /// <summary>
        /// Where the primary entity's id is read from when its entry has none.
        /// </summary>
        PropertyInfo PrimaryEntityIdPropertyInfo { get; }

        Type DisplayNameEntityType { get; }

        /// <summary>
        /// The property path of the display name, read with ReflectionHelpers.GetNestedPropertiesValue.
        /// </summary>
        PropertyInfo[] DisplayNamePropertiesInfo { get; }

        /// <summary>
        /// The relationships of the type whose values are audited with its entry, or null.
        /// </summary>
        Dictionary<PropertyInfo, IAuditorTypeConfigurator> GetIncludedRelationships(Type entityType);
    }
}
