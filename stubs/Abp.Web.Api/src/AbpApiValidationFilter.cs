// Stand-in for ASP.NET Boilerplate (Abp.Web.Api.dll): AbpApiValidationFilter, which lets each
// argument of an API action that checks itself (ICustomValidate) add its errors and refuses the
// action with an AbpValidationException when there are any ([DisableValidation] skips it). The
// data-annotation checks are Web API's own model state.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Abp.Dependency;
using Abp.Runtime.Validation;
using Abp.WebApi.Configuration;

namespace Abp.WebApi.Validation
{
    public class AbpApiValidationFilter : IActionFilter, ITransientDependency
    {
        private readonly IIocResolver _iocResolver;
        private readonly IAbpWebApiConfiguration _configuration;

        public AbpApiValidationFilter(IIocResolver iocResolver, IAbpWebApiConfiguration configuration)
        {
            _iocResolver = iocResolver;
            _configuration = configuration;
        }

        public bool AllowMultiple => false;

        public async Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            var methodInfo = actionContext.ActionDescriptor.GetMethodInfoOrNull();
            if (methodInfo != null && _configuration.IsValidationEnabledForControllers && !actionContext.ActionDescriptor.IsDynamicAbpAction()
                && !methodInfo.IsDefined(typeof(DisableValidationAttribute), true) && methodInfo.DeclaringType?.IsDefined(typeof(DisableValidationAttribute), true) != true)
            {
                var results = new List<ValidationResult>();
                foreach (var argument in actionContext.ActionArguments.Values.OfType<ICustomValidate>())
                    argument.AddValidationErrors(new CustomValidationContext(results, _iocResolver));
                if (results.Any()) throw new AbpValidationException("Method arguments are not valid! See ValidationErrors for details.", results);
            }
            return await continuation();
        }
    }
}
