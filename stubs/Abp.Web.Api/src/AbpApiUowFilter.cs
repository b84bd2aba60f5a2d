// Stand-in for ASP.NET Boilerplate (Abp.Web.Api.dll): AbpApiUowFilter, which runs every API action
// in a unit of work as its UnitOfWork attribute (if any) sets it, completed when the action succeeds.
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.WebApi.Validation;

namespace Abp.WebApi.Uow
{
    public class AbpApiUowFilter : IActionFilter, ITransientDependency
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public AbpApiUowFilter(IUnitOfWorkManager unitOfWorkManager) { _unitOfWorkManager = unitOfWorkManager; }

        public bool AllowMultiple => false;

        public async Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            var methodInfo = actionContext.ActionDescriptor.GetMethodInfoOrNull();
            // Without a UnitOfWork attribute on the method, this stub falls back to a plain new
            // UnitOfWorkAttribute, whereas the library takes its default from the Web API
            // configuration.
            var attribute = methodInfo?.GetCustomAttribute<UnitOfWorkAttribute>(true) ?? new UnitOfWorkAttribute();
            if (methodInfo == null || attribute.IsDisabled) return await continuation();

            using (var uow = _unitOfWorkManager.Begin(new UnitOfWorkOptions
            {
                Scope = attribute.Scope,
                IsTransactional = attribute.IsTransactional,
                Timeout = attribute.Timeout,
                IsolationLevel = attribute.IsolationLevel
            }))
            {
                var response = await continuation();
                if (response == null || response.IsSuccessStatusCode) await uow.CompleteAsync();
                return response;
            }
        }
    }
}
