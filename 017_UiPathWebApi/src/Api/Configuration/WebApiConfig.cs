/*
 * Sets up the Web API pipeline in two phases. Initialize adds the bearer authentication filter,
 * the conventional routes and header-based API versioning. PostInitialize must run after the
 * configuration is finalized, and it turns on the OData query operators and UTC time handling.
 */
using System.Web.Http;
using System.Web.Http.Filters;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Batch;
using Microsoft.Web.Http;
using Microsoft.Web.Http.Versioning;
using System.Net.Http.Headers;
using System;
using System.Net.Http;

namespace UiPath.WebApi.Api.Configuration
{
    public static class WebApiConfig
    {
        public static void Initialize(HttpConfiguration config)
        {
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly;

            config.Filters.Add(new HostAuthenticationFilter("Bearer"));

            // Mapped ahead of the generic route so that api/logs reaches the Logs controller's
            // Post action, because routes are matched in registration order.
            config.Routes.MapHttpRoute(
              "LogsPost", "api/logs",
              new { controller = "Logs", action = "Post" });

            // Web API routes
            config.Routes.MapHttpRoute(
                name: "API Default",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            config.AddApiVersioning(o =>
            {
                o.ReportApiVersions = true;
                // Requests without an api-version header are accepted, and the selector set below
                // chooses which version serves them.
                o.AssumeDefaultVersionWhenUnspecified = true;
                o.DefaultApiVersion = new ApiVersion(4, 0);

                o.ApiVersionReader = new HeaderApiVersionReader("api-version");
                o.ApiVersionSelector = new CurrentImplementationApiVersionSelector(o);
            });
        }

        public static void PostInitialize(HttpConfiguration config)
        {
            config.EnsureInitialized();

            // Needs to be in post config initialize because it has overwrites that would
            // cause instability using SwaggerConfig
            config.Count().Filter().OrderBy().Expand().Select().MaxTop(null);
            // DateTime values in OData payloads are converted through UTC.
            config.SetTimeZoneInfo(TimeZoneInfo.Utc);
        }        
    }
}
