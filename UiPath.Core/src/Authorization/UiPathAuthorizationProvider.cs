using System.Linq;
using Abp.Authorization;
using UiPath.Core.Services.Authorization;

namespace UiPath.Authorization
{
    /// <summary>
    /// Robots sign in through an external login of this provider; their user names end with
    /// "@" and the provider name.
    /// </summary>
    public class UiPathAuthorizationProvider : AuthorizationProvider
    {
        public const string RobotProvider = "Robot";

        /// <summary>
        /// Windows users sign in through an external login of this provider (the SID as key).
        /// </summary>
        public const string WindowsProvider = "Windows";

        /// <summary>
        /// The claim types of a sign-in's tenant and of the provider that authenticated it.
        /// </summary>
        public const string TenantIdentifier = "UiPath.TenantIdentifier";
        public const string IdentityProvider = "http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider";

        /// <summary>
        /// One permission per group of <see cref="PermissionsList"/> and action of
        /// <see cref="PermissionTypes"/>: "Robots.View", "Robots.Edit"...
        /// </summary>
        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            var actions = typeof(PermissionTypes).GetProperties().Where(p => p.PropertyType == typeof(bool)).Select(p => p.Name).ToList();
            foreach (var group in typeof(PermissionsList).GetProperties().Where(p => p.PropertyType == typeof(PermissionTypes)))
            {
                foreach (var action in actions)
                {
                    context.CreatePermission(group.Name + "." + action);
                }
            }
        }
    }
}
