/*
 * Creates and refreshes application users from Windows directory accounts through the identity
 * user manager. CreateUserFromPrincipalAsync builds a user with a Windows login keyed by the
 * account's SID and stores it. Only then does it assign roles and organization units. Identity
 * failures from creation or role assignment become user-facing exceptions through CheckErrors.
 * UpdateUserFromPrincialAsync copies the directory's names and e-mail onto an existing user and
 * hands the update result back unchecked.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.UI;
using Microsoft.AspNet.Identity;
using UiPath.Core.Enums;
using UiPath.Core.Model.Users;
using UiPath.Core.Services.Users;

namespace UiPath.Users
{
    /// <summary>
    /// The users of directory accounts (kept beside the user service: only it reads the directory).
    /// </summary>
    public static class UserPrincipalExtensions
    {
        /// <summary>
        /// A user for a directory account: its names, e-mail and SID login, with the roles and
        /// organization units given.
        /// </summary>
        public static async Task<UiUser> CreateUserFromPrincipalAsync(this UserManager userManager, UserPrincipal principal, IEnumerable<string> roles, IEnumerable<long> organizationUnitIds)
        {
            // A missing given name or surname falls back to the account name, so an account with
            // only "svc01" gets Name and Surname "svc01". A missing e-mail becomes an empty
            // string. The password is the hash of a fresh GUID that is never returned, so nobody
            // holds the plain password.
            var user = new UiUser
            {
                TenantId = userManager.AbpSession.TenantId,
                UserName = principal.SamAccountName,
                Name = principal.GivenName ?? principal.SamAccountName,
                Surname = principal.Surname ?? principal.SamAccountName,
                EmailAddress = principal.EmailAddress ?? string.Empty,
                IsActive = true,
                IsEmailConfirmed = true,
                Type = UserType.Human,
                Password = new PasswordHasher().HashPassword(Guid.NewGuid().ToString()),
                Logins = new List<UserLogin> { new UserLogin { TenantId = userManager.AbpSession.TenantId, LoginProvider = UiPath.Authorization.UiPathAuthorizationProvider.WindowsProvider, ProviderKey = principal.Sid.Value } },
                Roles = new List<UserRole>()
            };
            CheckErrors(await userManager.CreateAsync(user));
            // Null roles or unit ids become empty arrays, so the user ends with no roles or units
            // instead of failing on null.
            CheckErrors(await userManager.SetRoles(user, (roles ?? new string[0]).ToArray()));
            await userManager.SetOrganizationUnitsAsync(user, (organizationUnitIds ?? new long[0]).ToArray());
            return user;
        }

        /// <summary>
        /// Takes the directory account's names and e-mail over.
        /// </summary>
        public static Task<IdentityResult> UpdateUserFromPrincialAsync(this UserManager userManager, UiUser user, UserPrincipal principal)
        {
            // Only values the directory provides overwrite the user's; a null given name, surname
            // or e-mail keeps the stored value.
            user.Name = principal.GivenName ?? user.Name;
            user.Surname = principal.Surname ?? user.Surname;
            user.EmailAddress = principal.EmailAddress ?? user.EmailAddress;
            return userManager.UpdateAsync(user);
        }

        private static void CheckErrors(IdentityResult result)
        {
            if (!result.Succeeded)
            {
                // The errors are joined with single spaces, so a result with errors "A" and "B"
                // gives the message "A B".
                throw new UserFriendlyException(string.Join(" ", result.Errors));
            }
        }
    }
}
