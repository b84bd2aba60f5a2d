/*
 * Swashbuckle operation filter that rewrites the Swagger description of two upload operations,
 * which it matches by operation id. Each of them then accepts multipart form data with one
 * required file field.
 */
using Swashbuckle.Swagger;
using System.Web.Http.Description;

#pragma warning disable 1591 

namespace UiPath.WebApi.Filters
{
    public class AddFileUploadParams : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            if (operation.operationId == "Processes_UploadPackage" || operation.operationId == "Settings_UploadLicense")
            {
                operation.consumes.Add("multipart/form-data");
                // A new array replaces every generated parameter rather than adding to them;
                // operations with other ids pass through untouched.
                operation.parameters = new[]
                {
                    new Parameter
                    {
                        name = "file",
                        @in = "formData",
                        required = true,
                        type = "file"
                    }
                };
            }
        }
    }
}
