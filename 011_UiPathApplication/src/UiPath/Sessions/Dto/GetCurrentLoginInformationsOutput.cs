/*
 * Pairs the signed-in user with the tenant, which stays null outside a tenant.
 */
namespace UiPath.Sessions.Dto
{
    public class GetCurrentLoginInformationsOutput
    {
        public UserLoginInfoDto User { get; set; }

        public TenantLoginInfoDto Tenant { get; set; }
    }
}
