using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace UiPath.Core.Settings
{
    /// <summary>
    /// Where execution settings are set: for the whole tenant or for one robot.
    /// </summary>
    public enum ExecutionSettingsConfigScope
    {
        Global = 0,
        Robot = 1
    }

    /// <summary>
    /// The settings a robot runs its jobs with (tracing level, screen resolution...), by name;
    /// in JSON they are the object's own properties.
    /// </summary>
    public class ExecutionSettingsValues
    {
        public ExecutionSettingsValues()
        {
        }

        public ExecutionSettingsValues(IDictionary<string, object> values)
        {
            MergeWith(values);
        }

        [JsonExtensionData]
        public Dictionary<string, object> DynamicProperties { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// The given values replace those of the same name.
        /// </summary>
        public void MergeWith(IDictionary<string, object> values)
        {
            foreach (var pair in values ?? new Dictionary<string, object>())
            {
                DynamicProperties[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// The execution settings of a scope with their saved values.
    /// </summary>
    public class ExecutionSettingsConfiguration
    {
        public ExecutionSettingsConfiguration(ExecutionSettingsConfigScope scope, Dictionary<string, object> savedValues)
        {
            Scope = scope;
            Values = savedValues ?? new Dictionary<string, object>();
        }

        public ExecutionSettingsConfigScope Scope { get; }

        public Dictionary<string, object> Values { get; }

        public IEnumerable<string> Keys => Values.Keys.ToList();
    }
}
