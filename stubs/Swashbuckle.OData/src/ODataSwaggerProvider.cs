// Stands in for Swashbuckle.OData.dll: adds to the default Swagger document a path per entity set
// (and per entity, by key) of every OData route of the given configuration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.Edm;
using Swashbuckle.Application;
using Swashbuckle.Swagger;

namespace Swashbuckle.OData
{
    public class ODataSwaggerDocsConfig
    {
        internal bool NavigationProperties;
        /// <summary>
        /// GetSwagger never reads this flag, so navigation-property paths are not added here as
        /// they are by the library; only the two GET paths per entity set appear, and the
        /// SwaggerDocsConfig passed to the constructor is ignored too.
        /// </summary>
        public ODataSwaggerDocsConfig IncludeNavigationProperties() { NavigationProperties = true; return this; }
    }

    public class ODataSwaggerProvider : ISwaggerProvider
    {
        private readonly ISwaggerProvider _defaultProvider;
        private readonly HttpConfiguration _httpConfig;
        private readonly ODataSwaggerDocsConfig _config = new ODataSwaggerDocsConfig();

        public ODataSwaggerProvider(ISwaggerProvider defaultProvider, SwaggerDocsConfig swaggerDocsConfig, HttpConfiguration httpConfig)
        {
            _defaultProvider = defaultProvider;
            _httpConfig = httpConfig;
        }

        public ODataSwaggerProvider Configure(Action<ODataSwaggerDocsConfig> configure)
        {
            configure(_config);
            return this;
        }

        public SwaggerDocument GetSwagger(string rootUrl, string apiVersion)
        {
            var document = _defaultProvider.GetSwagger(rootUrl, apiVersion);
            var paths = document.paths = new SortedDictionary<string, PathItem>(document.paths.Where(p => !p.Key.Contains("{*odataPath}")).ToDictionary(p => p.Key, p => p.Value));
            foreach (var route in _httpConfig.Routes.OfType<ODataRoute>())
            {
                IEdmModel model;
                using (var request = new System.Net.Http.HttpRequestMessage())
                {
                    request.SetConfiguration(_httpConfig);
                    request.CreateRequestContainer(route.PathRouteConstraint.RouteName);
                    model = request.GetModel();
                }
                foreach (var set in model?.EntityContainer?.EntitySets() ?? Enumerable.Empty<IEdmEntitySet>())
                {
                    var prefix = "/" + route.RoutePrefix + "/" + set.Name;
                    // Only GET operations are made here, and the key is always typed as a string,
                    // unlike the library, which also describes POST, PUT, PATCH and DELETE and
                    // types the key from the model.
                    paths[prefix] = new PathItem { get = Operation(set.Name + "_Get", set.Name) };
                    paths[prefix + "({key})"] = new PathItem
                    {
                        get = Operation(set.Name + "_GetById", set.Name, new Parameter { name = "key", @in = "path", required = true, type = "string" })
                    };
                }
            }
            return document;
        }

        private static Operation Operation(string id, string tag, params Parameter[] parameters) => new Operation
        {
            operationId = id,
            tags = new List<string> { tag },
            produces = new List<string> { "application/json" },
            parameters = parameters.ToList(),
            responses = new Dictionary<string, Response> { ["200"] = new Response { description = "OK" } }
        };
    }
}
