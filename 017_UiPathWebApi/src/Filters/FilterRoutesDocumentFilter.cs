/*
 * Prunes the generated Swagger paths. It removes routes under /api/TypeScript and /api/Abp. It
 * also removes a path when a path with a shorter key has an operation with the same operationId
 * for the same HTTP verb. Paths starting with /odata are never treated as duplicates.
 */
using Swashbuckle.Swagger;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Description;

namespace UiPath.WebApi.Filters
{
    internal class FilterRoutesDocumentFilter : IDocumentFilter
    {
        public void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer)
        {
            swaggerDoc.paths =
                swaggerDoc.paths
                    .Where(p => !p.Key.StartsWith("/api/TypeScript") && !p.Key.StartsWith("/api/Abp"))
                    .Where(p => !Duplicated(p.Key, p.Value, swaggerDoc.paths.Where(_ => _.Value != p.Value && _.Key.Length < p.Key.Length).Select(x => x.Value)))
                    .ToDictionary(p => p.Key, p => p.Value);
        }

        public static bool Duplicated(string key, PathItem item, IEnumerable<PathItem> allItems)
        {
            // odata paths can be duplicated due to overloads
            if (key.StartsWith("/odata"))
            {
                return false;
            }

            // Only the first non-null verb is checked, in the order delete, get, patch, post, put.
            // A path with both get and post is judged by get alone.
            if (item.delete != null)
            {
                return AnyDuplicate(item.delete, allItems.Select(x => x.delete));
            }
            if (item.get!=null)
            {
                return AnyDuplicate(item.get, allItems.Select(x => x.get));
            }
            if (item.patch != null)
            {
                return AnyDuplicate(item.patch, allItems.Select(x => x.patch));
            }
            if (item.post != null)
            {
                return AnyDuplicate(item.post, allItems.Select(x => x.post));
            }
            if (item.put != null)
            {
                return AnyDuplicate(item.put, allItems.Select(x => x.put));
            }

            return false;
        }

        private static bool AnyDuplicate(Operation operation, IEnumerable<Operation> otherOperations)
        {
            // When another item lacks this verb, x?. yields a null operationId. That matches only
            // if this operation's own operationId is also null.
            return otherOperations.Any(x => x?.operationId == operation.operationId);
        }
    }
}
