/*
 * Configures the Web API layer across the three ABP startup phases. PreInitialize builds the EDM
 * model once, defers OData route mapping to a callback that reuses it, registers the HTTP context
 * auditor and replaces the client info provider. Initialize registers this assembly by convention
 * and sets up Swagger. PostInitialize replaces ABP's default exception and authorization filters
 * with the application's own and adds audit, execution, patch and organization unit filters. It
 * also switches JSON output to camel case and adds a message handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing.Conventions;
using Abp.Auditing;
using Abp.Collections.Extensions;
using Abp.Configuration.Startup;
using Abp.Modules;
using Abp.WebApi;
using Abp.WebApi.OData;
using Abp.WebApi.OData.Configuration;
using Castle.MicroKernel.Registration;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Newtonsoft.Json.Serialization;
using UiPath.Application;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Exceptions;
using UiPath.WebApi.Api.Configuration;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Filters;
using UiPath.WebApi.Handlers;
using UiPath.WebApi.Helpers;
using UiPath.WebApi.OData.Configuration;
using Swashbuckle.Application;
using Swashbuckle.OData;

namespace UiPath.WebApi
{
    /// <summary>
    /// ABP initializes these modules first, so their configuration exists before PreInitialize here
    /// reads it.
    /// </summary>
    [DependsOn(typeof(AbpWebApiModule),
        typeof(UiPathApplicationModule),
        typeof(AbpWebApiODataModule))]
    public class UiPathWebApiModule : AbpModule
    {
        /// <summary>
        /// Built once in PreInitialize and returned by the singleton IEdmModel service, so every
        /// OData request shares this one model.
        /// </summary>
        private IEdmModel _edmModel;

        public override void PreInitialize()
        {
            // The builder has to be configured before GetEdmModel is called, since the model is
            // built from the builder's state at that point.
            ODataConfig.ConfigureModelBuilder(Configuration.Modules.AbpWebApiOData().ODataModelBuilder);
            _edmModel = Configuration.Modules.AbpWebApiOData().ODataModelBuilder.GetEdmModel();
            // The callback is only stored here; the OData module invokes it later with the startup
            // configuration to map the odata route.
            Configuration.Modules.AbpWebApiOData().MapAction = configuration =>
            {
                configuration.Modules.AbpWebApi().HttpConfiguration.MapODataServiceRoute(
                    routeName: "ODataRoute",
                    routePrefix: "odata",
                    configureAction: (builder) =>
                    {
                        builder.AddService<IEdmModel>(Microsoft.OData.ServiceLifetime.Singleton, sp => _edmModel);
                        builder.AddService<IEnumerable<IODataRoutingConvention>>(
                            Microsoft.OData.ServiceLifetime.Singleton,
                            sp => ODataRoutingConventions.CreateDefaultWithAttributeRouting(
                                "ODataRoute",
                                configuration.Modules.AbpWebApi().HttpConfiguration));

                        // Hack to override the default enum query parameter binding which required an enum type qualifier when convering from
                        // string to enum.
                        builder.AddService<ODataUriResolver>(Microsoft.OData.ServiceLifetime.Singleton, sp => new StringAsEnumResolver());
                    });
            };

            // Registered as the named default singleton, so this implementation is the one
            // returned when IAuditorProvider is resolved.
            IocManager.IocContainer.Register(
                Component
                    .For<IAuditorProvider>()
                    .ImplementedBy<HttpContextAuditorProvider>()
                    .Named(nameof(HttpContextAuditorProvider))
                    .IsDefault()
                    .LifestyleSingleton());

            Configuration.ReplaceService<IClientInfoProvider, UiWebClientInfoProvider>(Abp.Dependency.DependencyLifeStyle.Transient);
        }

        public override void Initialize()
        {
            // Conventional registration of this assembly's types takes place before PostInitialize
            // resolves filters and the handler from the container.
            IocManager.RegisterAssemblyByConvention(Assembly.GetExecutingAssembly());

            WebApiConfig.Initialize(Configuration.Modules.AbpWebApi().HttpConfiguration);
            ConfigureSwaggerUi();
        }

        public override void PostInitialize()
        {
            base.PostInitialize();

            var httpConfig = Configuration.Modules.AbpWebApi().HttpConfiguration;
            WebApiConfig.PostInitialize(httpConfig);

            // Applies to all JSON responses: a DTO property named UnreadCount is written as
            // unreadCount.
            httpConfig.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();

            // Action parameters of this type are skipped by ABP validation and audit logging;
            // AddIfNotContains keeps repeated runs from adding duplicate entries.
            Configuration.Validation.IgnoredTypes.AddIfNotContains(typeof(Microsoft.AspNet.OData.Query.ODataQueryOptions));
            Configuration.Auditing.IgnoredTypes.AddIfNotContains(typeof(Microsoft.AspNet.OData.Query.ODataQueryOptions));

            httpConfig.Filters.Add(IocManager.Resolve<AuditExecutionFilter>());

            // ABP's exception filter is removed before the application's filter is added, so it no
            // longer handles exceptions alongside it.
            var existingExceptionFilter = httpConfig.Filters.FirstOrDefault(f => f.Instance is Abp.WebApi.ExceptionHandling.AbpApiExceptionFilterAttribute);
            if (existingExceptionFilter != null)
                httpConfig.Filters.Remove(existingExceptionFilter.Instance);
            
            var exceptionFilter = Abp.Dependency.IocManager.Instance.IocContainer.Resolve<UiApiExceptionFilterAttribute>();
            httpConfig.Filters.Add(exceptionFilter);            

            var executionFilter = new WebApiExecutionFilter();
            httpConfig.Filters.Add(executionFilter);

            var patchFilter = new PatchValidationFilterAttribute();
            httpConfig.Filters.Add(patchFilter);

            // The same swap as for exceptions: ABP's authorize filter is taken out and
            // UiApiAuthorizeFilter, resolved from the container, is added in its place.
            var existingAuthorizeFilter = httpConfig.Filters.FirstOrDefault(f => f.Instance is Abp.WebApi.Authorization.AbpApiAuthorizeFilter);
            if (existingAuthorizeFilter != null)
                httpConfig.Filters.Remove(existingAuthorizeFilter.Instance);

            var authorizeFilter = Abp.Dependency.IocManager.Instance.IocContainer.Resolve<UiApiAuthorizeFilter>();
            httpConfig.Filters.Add(authorizeFilter);

            var organizationUnitFilter = new OrganizationUnitValidationFilter();
            httpConfig.Filters.Add(organizationUnitFilter);

            // Joins the global handler pipeline, so it sees every request before controller
            // selection and the filters above.
            httpConfig.MessageHandlers.Add(IocManager.Resolve<UiODataDecodeQueryOptionsHandler>());
        }

        void ConfigureSwaggerUi()
        {
            Configuration.Modules.AbpWebApi().HttpConfiguration
                .EnableSwagger(c =>
                {
                    c.SingleApiVersion("V2", "UiPath.WebApi");
                    // When several actions share a path and method, only the first description is
                    // kept, so document generation does not fail.
                    c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
                    // The OData provider wraps the default provider so OData controllers appear in
                    // the document, including their navigation properties.
                    c.CustomProvider(defaultProvider => new ODataSwaggerProvider(defaultProvider, c, Configuration.Modules.AbpWebApi().HttpConfiguration)
                        .Configure(odataConfig => odataConfig.IncludeNavigationProperties()));
                    // False keeps enum string names as declared instead of camel-casing them.
                    c.DescribeAllEnumsAsStrings(false);
                    c.DocumentFilter<FilterRoutesDocumentFilter>();
                    c.OperationFilter<CancellationTokenOperationFilter>();
                    c.OperationFilter<AddFileUploadParams>();
                    c.SchemaFilter<EnumFilter>();
                    c.SchemaFilter<ODataOpenTypeFilter>();
                    c.OperationFilter<AssignOAuth2SecurityRequirements>();
                    // XML documentation for the three assemblies is read from the bin folder under
                    // the application base directory.
                    c.IncludeXmlComments(string.Format(
                        "{0}/bin/UiPath.WebApi.XML",
                        AppDomain.CurrentDomain.BaseDirectory));
                    c.IncludeXmlComments(string.Format(
                        "{0}/bin/UiPath.Application.XML",
                        AppDomain.CurrentDomain.BaseDirectory));
                    c.IncludeXmlComments(string.Format(
                        "{0}/bin/UiPath.Core.XML",
                        AppDomain.CurrentDomain.BaseDirectory));
                })
                .EnableSwaggerUi(c =>
                {
                    // Adds a script embedded in this module's assembly to the Swagger UI page,
                    // located by its manifest resource name.
                    c.InjectJavaScript(
                        Assembly.GetAssembly(typeof(UiPathWebApiModule)),
                        "UiPath.WebApi.Scripts.Swagger-Custom.js");
                });
        }
    }
}
