/*
 * The audit rules live in three public collections that callers fill. Lookups return null when
 * nothing is registered, which the audit code treats as "audit every property". ShouldIgnoreType
 * also matches derived types and implementations, while the type lookup matches exact types only.
 * AuditorTypeConfigurator turns related entities into name-to-string dictionaries, and
 * AuditorComponentConfigurator records which relationships each entity type brings into its entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Enums;

namespace UiPath.Core.Audit
{
    /// <summary>
    /// The audit configuration as registered: types left out, per-type ignored properties and
    /// per-component primary entity, display name and relationships. A type or component with no
    /// registration is audited with every property.
    /// </summary>
    public class AuditorConfiguration : IAuditorConfiguration
    {
        public HashSet<Type> IgnoredTypes { get; } = new HashSet<Type>();

        public Dictionary<Type, AuditorTypeConfigurator> Types { get; } = new Dictionary<Type, AuditorTypeConfigurator>();

        public Dictionary<AuditComponent, AuditorComponentConfigurator> Components { get; } = new Dictionary<AuditComponent, AuditorComponentConfigurator>();

        /// <summary>
        /// IsAssignableFrom makes ignoring a base class or interface also ignore every type that
        /// derives from or implements it. The check scans all ignored types on each call.
        /// </summary>
        public bool ShouldIgnoreType(Type type) => IgnoredTypes.Any(t => t.IsAssignableFrom(type));

        /// <summary>
        /// Exact-type lookup: a configuration registered for a base type does not apply to its
        /// subclasses.
        /// </summary>
        public IAuditorTypeConfigurator GetConfigurationForType(Type type) =>
            Types.TryGetValue(type, out var config) ? config : null;

        public IAuditorComponentConfigurator GetConfigurationForComponent(AuditComponent component) =>
            Components.TryGetValue(component, out var config) ? config : null;
    }

    public class AuditorTypeConfigurator : IAuditorTypeConfigurator
    {
        public AuditorTypeConfigurator(Type entityType, params string[] ignoredProperties)
        {
            EntityType = entityType;
            // Duplicate names collapse. Names are matched with the default case-sensitive string
            // comparison, and an empty params array ignores nothing.
            IgnoredProperties = new HashSet<string>(ignoredProperties);
        }

        public Type EntityType { get; }

        public HashSet<string> IgnoredProperties { get; }

        public bool ShouldIgnoreProperty(string propertyName) => IgnoredProperties.Contains(propertyName);

        /// <summary>
        /// The related entity's public simple-typed properties that are not ignored, as strings.
        /// </summary>
        public object ParseObject(object entity)
        {
            var values = new Dictionary<string, string>();
            foreach (var property in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Unwrapping Nullable lets int? or DateTime? count as simple types, the same as
                // int or DateTime.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                // Navigation and collection properties fail this test, so related entities are
                // never walked recursively.
                if ((type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid))
                    && !ShouldIgnoreProperty(property.Name))
                {
                    var value = property.GetValue(entity);
                    // Null values are left out instead of being stored, so a missing key means the
                    // value was null, non-simple or ignored.
                    if (value != null)
                    {
                        values[property.Name] = value.ToString();
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Each element becomes one ParseObject dictionary. The sequence itself must not be null,
        /// since Cast enumerates it.
        /// </summary>
        public object ParseList(IEnumerable entities) => entities.Cast<object>().Select(ParseObject).ToList();
    }

    public class AuditorComponentConfigurator : IAuditorComponentConfigurator
    {
        public Type PrimaryEntityType { get; set; }

        public PropertyInfo PrimaryEntityIdPropertyInfo { get; set; }

        public Type DisplayNameEntityType { get; set; }

        public PropertyInfo[] DisplayNamePropertiesInfo { get; set; }

        /// <summary>
        /// Keyed first by entity type, then by the navigation property, whose related values are
        /// parsed with the given configurator.
        /// </summary>
        public Dictionary<Type, Dictionary<PropertyInfo, IAuditorTypeConfigurator>> Relationships { get; } =
            new Dictionary<Type, Dictionary<PropertyInfo, IAuditorTypeConfigurator>>();

        public Dictionary<PropertyInfo, IAuditorTypeConfigurator> GetIncludedRelationships(Type entityType) =>
            Relationships.TryGetValue(entityType, out var relationships) ? relationships : null;
    }
}
