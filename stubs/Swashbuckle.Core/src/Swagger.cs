// Stands in for Swashbuckle.Core.dll: the Swagger 2.0 document model, the filter interfaces, and
// EnableSwagger/EnableSwaggerUi. "swagger/docs/{apiVersion}" answers with the document built from
// the API explorer's descriptions (one operation per action, "Controller_Action" ids, the schemas
// of the types they take and return), run through the configured filters and custom provider.
// "swagger/ui/index" names the document and the scripts to inject (no UI files are bundled here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Routing;
using Newtonsoft.Json;
using Swashbuckle.Swagger;

namespace Swashbuckle.Swagger
{
    public class SwaggerDocument
    {
        public string swagger = "2.0";
        public Info info;
        public string host;
        public string basePath;
        public IDictionary<string, PathItem> paths;
        public IDictionary<string, Schema> definitions;
    }

    public class Info
    {
        public string version;
        public string title;
    }

    public class PathItem
    {
        public Operation get;
        public Operation put;
        public Operation post;
        public Operation delete;
        public Operation patch;
    }

    public class Operation
    {
        public IList<string> tags;
        public string summary;
        public string description;
        public string operationId;
        public IList<string> consumes;
        public IList<string> produces;
        public IList<Parameter> parameters;
        public IDictionary<string, Response> responses;
    }

    public class Parameter
    {
        public string name;
        public string @in;
        public string description;
        public bool? required;
        public Schema schema;
        public string type;
        public string format;
    }

    public class Response
    {
        public string description;
        public Schema schema;
    }

    public class Schema
    {
        [JsonProperty("$ref")] public string @ref;
        public string type;
        public string format;
        public IList<object> @enum;
        public Schema items;
        public IDictionary<string, Schema> properties;
        public Schema additionalProperties;
        [JsonExtensionData] public Dictionary<string, object> vendorExtensions = new Dictionary<string, object>();
    }

    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    public interface IDocumentFilter
    {
        void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer);
    }

    public interface ISchemaFilter
    {
        void Apply(Schema schema, SchemaRegistry schemaRegistry, Type type);
    }

    public interface ISwaggerProvider
    {
        SwaggerDocument GetSwagger(string rootUrl, string apiVersion);
    }

    /// <summary>Schemas of the types operations use: primitives inline, complex types and enums as definitions.</summary>
    public class SchemaRegistry
    {
        private readonly IEnumerable<ISchemaFilter> _schemaFilters;
        private readonly bool _enumsAsStrings;

        public SchemaRegistry(IEnumerable<ISchemaFilter> schemaFilters, bool enumsAsStrings)
        {
            _schemaFilters = schemaFilters;
            _enumsAsStrings = enumsAsStrings;
        }

        public IDictionary<string, Schema> Definitions { get; } = new SortedDictionary<string, Schema>();

        private readonly HashSet<Type> _visiting = new HashSet<Type>();

        /// <summary>A type met again inside its own schema (a sequence of itself) is an object there.</summary>
        public Schema GetOrRegister(Type type)
        {
            if (!_visiting.Add(type)) return new Schema { type = "object" };
            try
            {
                return Create(type);
            }
            finally
            {
                _visiting.Remove(type);
            }
        }

        private Schema Create(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan))
                return new Schema { type = "string", format = type == typeof(string) ? null : type.Name.ToLowerInvariant() };
            if (type == typeof(bool)) return new Schema { type = "boolean" };
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)) return new Schema { type = "integer", format = type == typeof(long) ? "int64" : "int32" };
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return new Schema { type = "number", format = type.Name.ToLowerInvariant() };
            if (type == typeof(object) || typeof(System.Net.Http.HttpContent).IsAssignableFrom(type)) return new Schema { type = "object" };
            var framework = type.Namespace != null && (type.Namespace.StartsWith("System") || type.Namespace.StartsWith("Microsoft"));
            if (type.IsEnum)
                return _enumsAsStrings
                    ? new Schema { type = "string", @enum = Enum.GetNames(type).Cast<object>().ToList() }
                    : new Schema { type = "integer", format = "int32", @enum = Enum.GetValues(type).Cast<object>().Select(Convert.ToInt64).Cast<object>().ToList() };
            var dictionary = type.GetInterfaces().Concat(new[] { type }).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            if (dictionary != null) return new Schema { type = "object", additionalProperties = GetOrRegister(dictionary.GetGenericArguments()[1]) };
            if (type.IsArray) return new Schema { type = "array", items = GetOrRegister(type.GetElementType()) };
            var enumerable = type.GetInterfaces().Concat(new[] { type }).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (enumerable != null) return new Schema { type = "array", items = GetOrRegister(enumerable.GetGenericArguments()[0]) };

            if (framework) return new Schema { type = "object" };
            var id = type.IsGenericType ? type.Name.Split('`')[0] + "[" + string.Join(",", type.GetGenericArguments().Select(a => a.Name)) + "]" : type.Name;
            if (!Definitions.ContainsKey(id))
            {
                var schema = new Schema { type = "object", properties = new SortedDictionary<string, Schema>() };
                Definitions[id] = schema;
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
                    schema.properties[property.Name] = GetOrRegister(property.PropertyType);
                foreach (var filter in _schemaFilters) filter.Apply(schema, this, type);
            }
            return new Schema { @ref = "#/definitions/" + id };
        }
    }

    public class SwaggerGenerator : ISwaggerProvider
    {
        private readonly IApiExplorer _apiExplorer;
        private readonly Application.SwaggerDocsConfig _config;

        public SwaggerGenerator(IApiExplorer apiExplorer, Application.SwaggerDocsConfig config)
        {
            _apiExplorer = apiExplorer;
            _config = config;
        }

        public SwaggerDocument GetSwagger(string rootUrl, string apiVersion)
        {
            var registry = new SchemaRegistry(_config.SchemaFilters.Select(Activator.CreateInstance).Cast<ISchemaFilter>().ToList(), _config.EnumsAsStrings);
            var operationFilters = _config.OperationFilters.Select(Activator.CreateInstance).Cast<IOperationFilter>().ToList();
            var paths = new SortedDictionary<string, PathItem>();
            foreach (var group in _apiExplorer.ApiDescriptions.GroupBy(d => "/" + d.RelativePath.Split('?')[0]))
            {
                var pathItem = new PathItem();
                foreach (var byMethod in group.GroupBy(d => d.HttpMethod.Method.ToLowerInvariant()))
                {
                    var description = _config.ConflictingActionsResolver(byMethod);
                    var operation = CreateOperation(description, registry);
                    foreach (var filter in operationFilters) filter.Apply(operation, registry, description);
                    // Only the five verbs PathItem has fields for are kept: a HEAD or OPTIONS
                    // action finds no field, so its operation is built and run through the filters
                    // but left out of the document, whereas the library's path item also holds
                    // head and options.
                    typeof(PathItem).GetField(byMethod.Key)?.SetValue(pathItem, operation);
                }
                paths[group.Key] = pathItem;
            }

            var uri = new Uri(rootUrl);
            var document = new SwaggerDocument
            {
                info = new Info { version = apiVersion, title = _config.Title },
                host = uri.Authority,
                basePath = uri.AbsolutePath == "/" ? null : uri.AbsolutePath,
                paths = paths,
                definitions = registry.Definitions
            };
            foreach (var filter in _config.DocumentFilters.Select(Activator.CreateInstance).Cast<IDocumentFilter>())
                filter.Apply(document, registry, _apiExplorer);
            return document;
        }

        private static Operation CreateOperation(ApiDescription description, SchemaRegistry registry)
        {
            var responseType = description.ResponseDescription.ResponseType ?? description.ResponseDescription.DeclaredType;
            // Consumes and produces are always application/json, whatever formatters the
            // configuration has; the library lists the media types of those formatters instead.
            return new Operation
            {
                tags = new List<string> { description.ActionDescriptor.ControllerDescriptor.ControllerName },
                operationId = description.ActionDescriptor.ControllerDescriptor.ControllerName + "_" + description.ActionDescriptor.ActionName,
                description = description.Documentation,
                consumes = new List<string> { "application/json" },
                produces = new List<string> { "application/json" },
                parameters = description.ParameterDescriptions.Select(p => p.Source == ApiParameterSource.FromBody
                    ? new Parameter { name = p.Name, @in = "body", required = true, schema = registry.GetOrRegister(p.ParameterDescriptor.ParameterType) }
                    : new Parameter { name = p.Name, @in = description.RelativePath.Contains("{" + p.Name + "}") ? "path" : "query", required = !p.ParameterDescriptor.IsOptional, type = registry.GetOrRegister(p.ParameterDescriptor.ParameterType).type ?? "string" }).ToList(),
                responses = new Dictionary<string, Response>
                {
                    [responseType == null || responseType == typeof(void) ? "204" : "200"] = new Response
                    {
                        description = "OK",
                        schema = responseType == null || responseType == typeof(void) || typeof(IHttpActionResult).IsAssignableFrom(responseType) ? null : registry.GetOrRegister(responseType)
                    }
                }
            };
        }
    }
}

namespace Swashbuckle.Application
{
    public class SwaggerDocsConfig
    {
        internal string Version = "v1";
        internal string Title = "API";
        internal bool EnumsAsStrings;
        /// <summary>
        /// When several actions share a path and HTTP method, this default takes the first
        /// description, whereas the library's default throws and requires
        /// ResolveConflictingActions, so a clash that fails there still yields a document here.
        /// </summary>
        internal Func<IEnumerable<ApiDescription>, ApiDescription> ConflictingActionsResolver = descriptions => descriptions.First();
        internal Func<ISwaggerProvider, ISwaggerProvider> CustomProviderFactory = provider => provider;
        internal readonly List<Type> DocumentFilters = new List<Type>();
        internal readonly List<Type> OperationFilters = new List<Type>();
        internal readonly List<Type> SchemaFilters = new List<Type>();
        internal readonly List<string> XmlCommentsPaths = new List<string>();

        public void SingleApiVersion(string version, string title) { Version = version; Title = title; }
        public void ResolveConflictingActions(Func<IEnumerable<ApiDescription>, ApiDescription> conflictingActionsResolver) => ConflictingActionsResolver = conflictingActionsResolver;
        public void CustomProvider(Func<ISwaggerProvider, ISwaggerProvider> customProviderFactory) => CustomProviderFactory = customProviderFactory;
        /// <summary>
        /// The camelCase argument is ignored, so enum names keep their declared casing; the library
        /// camel-cases them when it is true.
        /// </summary>
        public void DescribeAllEnumsAsStrings(bool camelCase = false) => EnumsAsStrings = true;
        public void DocumentFilter<TFilter>() where TFilter : IDocumentFilter, new() => DocumentFilters.Add(typeof(TFilter));
        public void OperationFilter<TFilter>() where TFilter : IOperationFilter, new() => OperationFilters.Add(typeof(TFilter));
        public void SchemaFilter<TFilter>() where TFilter : ISchemaFilter, new() => SchemaFilters.Add(typeof(TFilter));
        /// <summary>The XML documentation file; the descriptions come from the API explorer's documentation provider.</summary>
        public void IncludeXmlComments(string filePath) => XmlCommentsPaths.Add(filePath);
    }

    public class SwaggerUiConfig
    {
        internal readonly List<string> InjectedScripts = new List<string>();
        /// <summary>
        /// The assembly is ignored and only the resource name is kept, to be listed by
        /// swagger/ui/index; the library serves that embedded resource and injects it into its UI
        /// page.
        /// </summary>
        public void InjectJavaScript(Assembly resourceAssembly, string resourceName) => InjectedScripts.Add(resourceName);
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _docsConfig;

        public SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            _httpConfig = httpConfig;
            _docsConfig = docsConfig;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure = null)
        {
            var uiConfig = new SwaggerUiConfig();
            configure?.Invoke(uiConfig);
            _httpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/index", null, null,
                new DelegateHandler(request => request.CreateResponse(HttpStatusCode.OK, new
                {
                    docs = "swagger/docs/" + _docsConfig.Version,
                    scripts = uiConfig.InjectedScripts
                })));
        }
    }

    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure = null)
        {
            var docsConfig = new SwaggerDocsConfig();
            configure?.Invoke(docsConfig);
            httpConfig.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null,
                new DelegateHandler(request =>
                {
                    var provider = docsConfig.CustomProviderFactory(new SwaggerGenerator(httpConfig.Services.GetApiExplorer(), docsConfig));
                    var root = request.RequestUri.GetLeftPart(UriPartial.Authority);
                    // Any apiVersion in the URL is accepted and copied into info.version, whereas
                    // the library answers a version it was not configured with by 404 rather than
                    // a document.
                    var document = provider.GetSwagger(root, (string)request.GetRouteData().Values["apiVersion"]);
                    var json = JsonConvert.SerializeObject(document, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
                }));
            return new SwaggerEnabledConfiguration(httpConfig, docsConfig);
        }
    }

    internal class DelegateHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;
        public DelegateHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) { _respond = respond; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(_respond(request));
    }
}
