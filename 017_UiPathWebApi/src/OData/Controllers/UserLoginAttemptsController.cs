/*
 * Returns a paged list of login attempts for one user id. Callers may read their own attempts with
 * no extra permission. Reading another user's attempts also needs Users.View, which is checked
 * before the query runs.
 */
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using System.Web.Security;
using Abp;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Localization;
using Abp.Runtime.Session;
using UiPath.Application.Dto.UserLoginAttempts;
using UiPath.Application.Interfaces;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    public class UserLoginAttemptsController : BaseODataController
    {
        private readonly IUserLoginAttemptsService _loginAttemptsService;
        private readonly IPermissionChecker _permissionChecker;

        public UserLoginAttemptsController(IUserLoginAttemptsService loginAttemptsService, IPermissionChecker permissionChecker)
        {
            _loginAttemptsService = loginAttemptsService;
            _permissionChecker = permissionChecker;
        }


        [UiPathApiAuthorize]
        [ResponseType(typeof(PageResult<UserLoginAttemptDto>))]
        public async Task<PageResult<UserLoginAttemptDto>> Get([FromODataUri] long key, ODataQueryOptions<UserLoginAttemptDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);
            // For example, session user 7 asking for key 7 skips the check. Key 8, or a session
            // with no user id, calls AuthorizeAsync, which in ABP throws when Users.View is not
            // granted.
            if (key != AbpSession.UserId)
            {
                await _permissionChecker.AuthorizeAsync("Users.View");
            }
            // The key selects the user, and the wrapped OData options are applied to that user's
            // attempts.
            var loginAttemptsCollection = _loginAttemptsService.FindAllByUserId(key,new UIODataQueryOptions<UserLoginAttemptDto, long>(queryOptions));
            PreserveOdataExpandMembers(queryOptions, loginAttemptsCollection.Data);
            // No next-page link is built; the result holds only the page's data and the total
            // count.
            return new PageResult<UserLoginAttemptDto>(loginAttemptsCollection.Data, null, loginAttemptsCollection.TotalEntitiesNumber);
        }
    }
}
