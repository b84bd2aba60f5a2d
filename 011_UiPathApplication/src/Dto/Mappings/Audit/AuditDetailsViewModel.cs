/*
 * Wraps an audit entry's before and after values and writes them as compact JSON, omitting null
 * properties so a missing OldValues simply disappears. The second Serialize overload also drops
 * properties whose names are in a given list, through DynamicContractResolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UiPath.Application.Dto.Mappings.Audit
{
    public class AuditDetailsViewModel<T>
    {
        public T OldValues { get; set; }
        public T Values { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }
        
        public string Serialize(List<string> ignoreProperties)
        {
            return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new DynamicContractResolver(ignoreProperties),
            });
        }
    }
    
    public class DynamicContractResolver : DefaultContractResolver
    {
        private readonly List<string> _ignoreProperties;
        public DynamicContractResolver(List<string> ignoreProperties)
        {
            _ignoreProperties = ignoreProperties;
        }

        /// <summary>
        /// Filters by JSON property name with a case-sensitive ordinal match; this runs for every
        /// type in the graph, so listing Values or OldValues would drop them from the wrapper
        /// itself.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(
            Type type,
            MemberSerialization memberSerialization)
        {
            return base.CreateProperties(type, memberSerialization)
                .Where(p => !_ignoreProperties.Any(x => x.Equals(p.PropertyName))).ToList();
        }
    }
}
