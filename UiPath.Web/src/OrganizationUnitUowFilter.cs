using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using UiPath.Core.Extensions;

namespace UiPath.Web
{
    /// <summary>
    /// Scopes the action's unit of work to the organization unit the request works in (the one the
    /// organization unit validation chose for the caller); a unit of work's unit is what the data
    /// layer reads while one is active. A call without a signed-in user (the robots' calls) sees
    /// every unit's rows, as the data context means for no user.
    /// </summary>
    public class OrganizationUnitUowFilter : IActionFilter, ITransientDependency
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IAbpSession _session;

        public OrganizationUnitUowFilter(IUnitOfWorkManager unitOfWorkManager, IAbpSession session)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _session = session;
        }

        public bool AllowMultiple => false;

        public async Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            var organizationUnitId = _session.GetOrganizationUnitId();
            if (_unitOfWorkManager.Current == null || !organizationUnitId.HasValue && _session.UserId.HasValue) return await continuation();

            using (_unitOfWorkManager.Current.SetOrganizationUnitId(organizationUnitId))
            {
                return await continuation();
            }
        }
    }
}
