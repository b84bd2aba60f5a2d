// Stand-in for ASP.NET Boilerplate (Abp.Web.Api.dll): the Web API module (controllers built by
// the container, the ABP authorization and exception filters), its configuration, the API
// controller base class, the authorize attribute and the action-descriptor helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Filters;
using Abp.Authorization;
using Abp.Configuration;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Abp.Events.Bus;
using Abp.Localization;
using Abp.Localization.Sources;
using Abp.Logging;
using Abp.Modules;
using Abp.Runtime.Session;
using Abp.Runtime.Validation;
using Abp.Web;
using Abp.Web.Models;
using Abp.WebApi.Authorization;
using Abp.WebApi.Configuration;
using Abp.WebApi.Controllers;
using Abp.WebApi.ExceptionHandling;
using Castle.Core.Logging;
using Castle.MicroKernel.Registration;

namespace Abp.WebApi.Configuration
{
    /// <summary>
    /// The library's interface has more settings than these two, among them a default unit-of-work
    /// attribute and result-wrapping defaults; this stub keeps only what its filters read.
    /// </summary>
    public interface IAbpWebApiConfiguration
    {
        HttpConfiguration HttpConfiguration { get; set; }
        bool IsValidationEnabledForControllers { get; set; }
    }

    /// <summary>A plain HttpConfiguration (not IIS's GlobalConfiguration), so any host can serve it.</summary>
    public class AbpWebApiConfiguration : IAbpWebApiConfiguration
    {
        public HttpConfiguration HttpConfiguration { get; set; } = new HttpConfiguration();
        public bool IsValidationEnabledForControllers { get; set; } = true;
    }

}

namespace Abp.Configuration.Startup
{
    public static class AbpWebApiConfigurationExtensions
    {
        public static IAbpWebApiConfiguration AbpWebApi(this IModuleConfigurations configurations)
            => configurations.AbpConfiguration.Get<IAbpWebApiConfiguration>();
    }
}

namespace Abp.WebApi
{
    [DependsOn(typeof(AbpWebModule))]
    public class AbpWebApiModule : AbpModule
    {
        public override void PreInitialize()
        {
            IocManager.AddConventionalRegistrar(new ApiControllerConventionalRegistrar());
            IocManager.Register<IAbpWebApiConfiguration, AbpWebApiConfiguration>();
        }

        public override void Initialize() => IocManager.RegisterAssemblyByConvention(typeof(AbpWebApiModule).Assembly);

        public override void PostInitialize()
        {
            // The library's module sets up more here, including its own controller and action
            // selectors, audit and anti-forgery filters, result wrapping and the dynamic API
            // routes; this stub installs only the activator and four filters.
            var httpConfiguration = Configuration.Modules.AbpWebApi().HttpConfiguration;
            httpConfiguration.Services.Replace(typeof(IHttpControllerActivator), new AbpApiControllerActivator(IocManager));
            httpConfiguration.Filters.Add(IocManager.Resolve<AbpApiAuthorizeFilter>());
            httpConfiguration.Filters.Add(IocManager.Resolve<AbpApiExceptionFilterAttribute>());
            httpConfiguration.Filters.Add(IocManager.Resolve<Validation.AbpApiValidationFilter>());
            httpConfiguration.Filters.Add(IocManager.Resolve<Uow.AbpApiUowFilter>());
        }
    }

    /// <summary>Registers every ApiController of an assembly as a transient component.</summary>
    public class ApiControllerConventionalRegistrar : IConventionalDependencyRegistrar
    {
        public void RegisterAssembly(IConventionalRegistrationContext context)
            => context.IocManager.IocContainer.Register(
                Classes.FromAssembly(context.Assembly).BasedOn<ApiController>()
                    .Unless(type => context.IocManager.IsRegistered(type))
                    .LifestyleTransient());
    }

    /// <summary>Controllers come from the container and are released with the request.</summary>
    public class AbpApiControllerActivator : IHttpControllerActivator
    {
        private readonly IIocResolver _iocResolver;
        public AbpApiControllerActivator(IIocResolver iocResolver) { _iocResolver = iocResolver; }

        public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
        {
            var controller = (IHttpController)_iocResolver.Resolve(controllerType);
            request.RegisterForDispose(new DisposeAction(() => _iocResolver.Release(controller)));
            return controller;
        }
    }
}

namespace Abp.WebApi.Controllers
{
    public abstract class AbpApiController : ApiController
    {
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;
        public IEventBus EventBus { get; set; } = NullEventBus.Instance;
        public IPermissionManager PermissionManager { get; set; }
        public ISettingManager SettingManager { get; set; }
        public IPermissionChecker PermissionChecker { protected get; set; } = NullPermissionChecker.Instance;
        public ILocalizationManager LocalizationManager { protected get; set; } = NullLocalizationManager.Instance;
        public ILogger Logger { get; set; } = NullLogger.Instance;
        protected string LocalizationSourceName { get; set; }
        private ILocalizationSource _localizationSource;
        private IUnitOfWorkManager _unitOfWorkManager;

        public IUnitOfWorkManager UnitOfWorkManager
        {
            get => _unitOfWorkManager ?? throw new AbpException("Must set UnitOfWorkManager before use it.");
            set => _unitOfWorkManager = value;
        }

        protected IActiveUnitOfWork CurrentUnitOfWork => UnitOfWorkManager.Current;

        protected ILocalizationSource LocalizationSource
        {
            get
            {
                if (LocalizationSourceName == null) throw new AbpException("Must set LocalizationSourceName before, in order to get LocalizationSource");
                if (_localizationSource == null || _localizationSource.Name != LocalizationSourceName)
                    _localizationSource = LocalizationManager.GetSource(LocalizationSourceName);
                return _localizationSource;
            }
        }

        protected virtual string L(string name) => LocalizationSource.GetString(name);
        protected string L(string name, params object[] args) => LocalizationSource.GetString(name, args);
        protected virtual string L(string name, CultureInfo culture) => LocalizationSource.GetString(name, culture);
        protected virtual Task<bool> IsGrantedAsync(string permissionName) => PermissionChecker.IsGrantedAsync(permissionName);
        protected virtual bool IsGranted(string permissionName) => PermissionChecker.IsGranted(permissionName);
    }
}

namespace Abp.WebApi.Controllers.Dynamic.Selectors
{
    /// <summary>The descriptor of an action of a controller built at run time for an application service.</summary>
    public class DynamicHttpActionDescriptor : ReflectedHttpActionDescriptor
    {
        public DynamicHttpActionDescriptor(HttpControllerDescriptor controllerDescriptor, MethodInfo methodInfo) : base(controllerDescriptor, methodInfo) { }
    }
}

namespace Abp.WebApi.Validation
{
    public static class HttpActionDescriptorExtensions
    {
        public static MethodInfo GetMethodInfoOrNull(this HttpActionDescriptor actionDescriptor)
            => (actionDescriptor as ReflectedHttpActionDescriptor)?.MethodInfo;

        public static bool IsDynamicAbpAction(this HttpActionDescriptor actionDescriptor)
            => actionDescriptor is Controllers.Dynamic.Selectors.DynamicHttpActionDescriptor;
    }
}

namespace Abp.WebApi.Authorization
{
    /// <summary>Lets only signed-in users with the given permissions run the action.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class AbpApiAuthorizeAttribute : AuthorizeAttribute, IAbpAuthorizeAttribute
    {
        public string[] Permissions { get; set; }
        public bool RequireAllPermissions { get; set; }

        public AbpApiAuthorizeAttribute(params string[] permissions) { Permissions = permissions; }

        /// <summary>
        /// This stub does not override HandleUnauthorizedRequest, so a refused request gets Web
        /// API's default 401 response; the library answers authenticated users with 403 and
        /// suppresses the forms-authentication redirect.
        /// </summary>
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            if (!base.IsAuthorized(actionContext)) return false;
            try
            {
                using (var helper = IocManager.Instance.ResolveAsDisposable<IAuthorizationHelper>())
                    Threading.AsyncHelper.RunSync(() => helper.Object.AuthorizeAsync(new IAbpAuthorizeAttribute[] { this }));
                return true;
            }
            catch (AbpAuthorizationException ex)
            {
                LogHelper.Logger.Warn(ex.ToString(), ex);
                return false;
            }
        }
    }

    /// <summary>Runs the authorization checks of the action's ABP attributes; a failure becomes a 401/403 AJAX response.</summary>
    public class AbpApiAuthorizeFilter : IAuthorizationFilter, ITransientDependency
    {
        public bool AllowMultiple => false;
        private readonly IAuthorizationHelper _authorizationHelper;
        private readonly IAbpWebApiConfiguration _configuration;
        private readonly ILocalizationManager _localizationManager;
        private readonly IEventBus _eventBus;

        public AbpApiAuthorizeFilter(IAuthorizationHelper authorizationHelper, IAbpWebApiConfiguration configuration, ILocalizationManager localizationManager, IEventBus eventBus)
        {
            _authorizationHelper = authorizationHelper;
            _configuration = configuration;
            _localizationManager = localizationManager;
            _eventBus = eventBus;
        }

        /// <summary>
        /// Unlike the library, this stub does not pass dynamic application-service actions straight
        /// through. On failure it does not trigger an AbpHandledExceptionData event either, so the
        /// injected event bus goes unused.
        /// </summary>
        public virtual async Task<HttpResponseMessage> ExecuteAuthorizationFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            if (actionContext.ActionDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any()
                || actionContext.ActionDescriptor.ControllerDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any())
                return await continuation();

            var methodInfo = Validation.HttpActionDescriptorExtensions.GetMethodInfoOrNull(actionContext.ActionDescriptor);
            if (methodInfo == null) return await continuation();

            try
            {
                await _authorizationHelper.AuthorizeAsync(methodInfo, actionContext.ControllerContext.ControllerDescriptor.ControllerType);
            }
            catch (AbpAuthorizationException ex)
            {
                LogHelper.Logger.Warn(ex.ToString(), ex);
                return CreateUnAuthorizedResponse(actionContext);
            }
            return await continuation();
        }

        /// <summary>
        /// The library takes the message and detail from the AbpWeb localization source
        /// (DefaultError401 or DefaultError403 and their detail texts); this stub writes fixed
        /// English messages with no detail, and its localization manager goes unused.
        /// </summary>
        protected virtual HttpResponseMessage CreateUnAuthorizedResponse(HttpActionContext actionContext)
        {
            var statusCode = actionContext.RequestContext.Principal?.Identity?.IsAuthenticated == true ? HttpStatusCode.Forbidden : HttpStatusCode.Unauthorized;
            return new HttpResponseMessage(statusCode)
            {
                Content = new ObjectContent<AjaxResponse>(
                    new AjaxResponse(new ErrorInfo(statusCode == HttpStatusCode.Forbidden ? "You are not authorized to perform this operation." : "You are not authenticated!"), true),
                    _configuration.HttpConfiguration.Formatters.JsonFormatter)
            };
        }
    }
}

namespace Abp.WebApi.ExceptionHandling
{
    /// <summary>Logs an action's exception and answers with the AJAX error envelope and a matching status code.</summary>
    public class AbpApiExceptionFilterAttribute : ExceptionFilterAttribute, ITransientDependency
    {
        public ILogger Logger { get; set; } = NullLogger.Instance;
        public IEventBus EventBus { get; set; } = NullEventBus.Instance;
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;
        protected IAbpWebApiConfiguration Configuration { get; }

        public AbpApiExceptionFilterAttribute(IAbpWebApiConfiguration configuration) { Configuration = configuration; }

        public override void OnException(HttpActionExecutedContext context)
        {
            var exception = context.Exception;
            LogHelper.LogException(Logger, exception);
            // The library builds the error with its error-info builder, which also carries a
            // user-friendly exception's code and details and the validation errors of an
            // AbpValidationException; here only the message is set, WrapResult settings are not
            // consulted and no AbpHandledExceptionData event is triggered.
            context.Response = context.Request.CreateResponse(GetStatusCode(context),
                new AjaxResponse(new ErrorInfo(exception is UI.UserFriendlyException ufe ? ufe.Message : "An internal error occurred during your request!"),
                    exception is AbpAuthorizationException));
        }

        protected virtual HttpStatusCode GetStatusCode(HttpActionExecutedContext context)
        {
            switch (context.Exception)
            {
                case AbpAuthorizationException _: return AbpSession.UserId.HasValue ? HttpStatusCode.Forbidden : HttpStatusCode.Unauthorized;
                case AbpValidationException _: return HttpStatusCode.BadRequest;
                case EntityNotFoundException _: return HttpStatusCode.NotFound;
                default: return HttpStatusCode.InternalServerError;
            }
        }
    }
}
