/*
 * Operation filter that removes CancellationToken and ODataQueryOptions<T> action parameters from
 * the Swagger operation, so they are not offered as named inputs in the generated description.
 */
using System.Linq;
using System.Threading;
using System.Web.Http.Description;
using Microsoft.AspNet.OData.Query;
using Swashbuckle.Swagger;

#pragma warning disable 1591 

namespace UiPath.WebApi.Filters
{
    public class CancellationTokenOperationFilter : IOperationFilter
    {
        /// <summary>
        /// Each matching action parameter is looked up among the Swagger parameters by name.
        /// ToArray materializes the matches first, so the parameters list is not changed while the
        /// query is still enumerating it.
        /// </summary>
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            // Find all parameters with type equals CancellationToken or ODataQueryOptions.
            foreach (var p in (from p in apiDescription.ParameterDescriptions
                where p.ParameterDescriptor.ParameterType == typeof (CancellationToken) ||
                      (p.ParameterDescriptor.ParameterType.IsGenericType &&
                       p.ParameterDescriptor.ParameterType.GetGenericTypeDefinition() == typeof (ODataQueryOptions<>))
                select (from operationParam in operation.parameters
                    where operationParam.name == p.Name
                    select operationParam).FirstOrDefault()).ToArray())
            {
                // Remove from swagger definition.
                operation.parameters.Remove(p);
            }
        }
    }
}
