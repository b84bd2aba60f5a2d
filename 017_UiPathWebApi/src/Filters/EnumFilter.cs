using System;
using System.Linq;
using Swashbuckle.Swagger;

namespace UiPath.WebApi.Filters
{
    /// <summary>
    ///  Enum filter that will iterate over the schema definitions and produce x-vendor extensions object expected in order to create proper enum names for the client library
    /// </summary>
    public class EnumFilter : ISchemaFilter
    {
        public void Apply(Schema schema, SchemaRegistry schemaRegistry, Type type)
        {
            UpdateEnumDefinitions(schema, type);
        }

        /// <summary>
        ///  Decorates schemas and fields with the vendor extension expected by the typescript code generator to produce proper enum names.
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="type"></param>
        private void UpdateEnumDefinitions(Schema schema, Type type)
        {
            // Only enum properties get x-ms-enum. The name joins the type and the property, so
            // property "state" on type Job gives "JobState". Add throws if the extension is
            // already present, so each schema must pass through here only once.
            if (schema.properties != null)
            {
                foreach (var p in schema.properties)
                {
                    if (p.Value.@enum != null)
                    {
                        p.Value.vendorExtensions.Add("x-ms-enum", new
                        {
                            name = type.Name+FirstCharToUpper(p.Key),
                            modelAsString = false
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Throws on a null or empty input. ToUpper uses the current culture.
        /// </summary>
        private string FirstCharToUpper(string input)
        {
            if (String.IsNullOrEmpty(input))
            {
                throw new ArgumentException("String must have at least 1 character!");
            }

            return input.First().ToString().ToUpper() + input.Substring(1);
        }
    }
}
