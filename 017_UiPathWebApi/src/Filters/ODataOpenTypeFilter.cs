/*
 * Schema filter that turns any property referencing the ExecutionSettingsValues definition into an
 * inline open object, so the generated schema shows a free-form dictionary instead of a named
 * intermediate type.
 */
using System.Collections.Generic;
using Swashbuckle.Swagger;
using UiPath.Core.Settings;

namespace UiPath.WebApi.Filters
{
    public class ODataOpenTypeFilter : ISchemaFilter
    {
        public void Apply(Schema schema, SchemaRegistry schemaRegistry, System.Type type)
        {
            // to produce a better OpenApi specification
            RemoveOpenTypeIntermediateLevel(schema, typeof(ExecutionSettingsValues).Name);
        }

        private static void RemoveOpenTypeIntermediateLevel(Schema schema, string type)
        {
            if (schema.properties != null)
            {
                foreach (KeyValuePair<string, Schema> p in schema.properties)
                {
                    // Only a direct $ref equal to "#/definitions/ExecutionSettingsValues" is
                    // rewritten: the ref is cleared and additionalProperties is typed object,
                    // making a string-keyed map of objects.
                    if (p.Value.@ref == $"#/definitions/{type}")
                    {
                        p.Value.@ref = null;
                        p.Value.type = "object";
                        p.Value.additionalProperties = new Schema {type = "object"};
                    }
                }
            }
        }
    }
}
