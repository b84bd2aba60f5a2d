// Stand-in for Microsoft.AspNet.Identity.Owin: ExternalLoginInfo, what an external sign-in (its
// provider and key, the user's name and e-mail, the external identity) hands to the application.
using System.Security.Claims;

namespace Microsoft.AspNet.Identity.Owin
{
    public class ExternalLoginInfo
    {
        public UserLoginInfo Login { get; set; }
        public string DefaultUserName { get; set; }
        public string Email { get; set; }
        public ClaimsIdentity ExternalIdentity { get; set; }
    }
}
