/*
 * Builds login details for an authorized caller: the current user is always mapped, while the
 * tenant is loaded and mapped just when the session carries a tenant id.
 */
using System.Threading.Tasks;
using Abp.AutoMapper;
using Abp.Authorization;
using UiPath.Sessions.Dto;

namespace UiPath.Sessions
{
    [AbpAuthorize]
    public class SessionAppService : UiPathAppServiceBase, ISessionAppService
    {
        public async Task<GetCurrentLoginInformationsOutput> GetCurrentLoginInformations()
        {
            var output = new GetCurrentLoginInformationsOutput
            {
                User = (await GetCurrentUserAsync()).MapTo<UserLoginInfoDto>()
            };

            // Without a tenant id, Tenant stays null and no tenant lookup is made.
            if (AbpSession.TenantId.HasValue)
            {
                output.Tenant = (await GetCurrentTenantAsync()).MapTo<TenantLoginInfoDto>();
            }

            return output;
        }
    }
}
