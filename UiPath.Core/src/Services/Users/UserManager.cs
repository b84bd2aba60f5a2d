/*
 * Extends ABP's Identity-based user manager with the user queries and changes the application
 * needs. These cover defaults for robot accounts at creation, lookups by id, external login, role,
 * organization unit and permission, password checks, activation, forced sign-out for a whole
 * tenant, and changes to role and unit membership. It also sends password-reset and confirmation
 * mail. The constructor fixes the password rules and the token provider for every later call. The
 * three extra repositories feed the role, permission and membership queries. Methods returning
 * IQueryable only compose a query on Users, so it runs when the caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Net.Mail;
using Abp.Threading;
using Abp.UI;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security.DataProtection;
using UiPath.Core.Enums;
using UiPath.Core.Extensions;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Organizations;
using Abp.Runtime.Caching;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.Users;
using UiPath.Core.Services.Authorization.Roles;

namespace UiPath.Core.Services.Users
{
    /// <summary>
    /// Users: identity, roles, organization units and permissions.
    /// </summary>
    public class UserManager : AbpUserManager<UiRole, UiUser>
    {
        public UserManager(
            UserStore userStore,
            RoleManager roleManager,
            IPermissionManager permissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            ICacheManager cacheManager,
            IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository,
            ISettingManager settingManager,
            IRepository<UserRole, long> userRoleRepository,
            IRepository<RolePermissionSetting, long> rolePermissionRepository,
            IRepository<UserPermissionSetting, long> userPermissionRepository)
            : base(userStore, roleManager, permissionManager, unitOfWorkManager, cacheManager, organizationUnitRepository, userOrganizationUnitRepository, settingManager)
        {
            _userRoleRepository = userRoleRepository;
            _rolePermissionRepository = rolePermissionRepository;
            _userPermissionRepository = userPermissionRepository;
            // A password needs at least 8 characters, a digit and a lowercase letter.
            // RequireUppercase and RequireNonLetterOrDigit keep Identity's default of false, so
            // "abcdefg1" passes.
            PasswordValidator = new PasswordValidator { RequiredLength = 8, RequireDigit = true, RequireLowercase = true };
            // Reset and confirmation tokens are protected with the application name "UiPath" and
            // the purpose "ASP.NET Identity". A token can be checked only by a protector made with
            // that same name and purpose.
            UserTokenProvider = new DataProtectorTokenProvider<UiUser, long>(new DpapiDataProtectionProvider("UiPath").Create("ASP.NET Identity"));
        }

        /// <summary>
        /// These are the link and grant tables the base class does not expose: user-role links for
        /// role membership, and role and user permission settings for GetUsersWithPermission.
        /// </summary>
        private readonly IRepository<UserRole, long> _userRoleRepository;
        private readonly IRepository<RolePermissionSetting, long> _rolePermissionRepository;
        private readonly IRepository<UserPermissionSetting, long> _userPermissionRepository;

        /// <summary>
        /// A robot's account gets its name for names, an e-mail of the robot provider
        /// ("name@Robot") and a random password nobody signs in with.
        /// </summary>
        public override Task<IdentityResult> CreateAsync(UiUser user)
        {
            // Only robots get defaults, and each ?? fills a field only when the caller left it
            // null. For example, UserName "bot1" alone gives Name and Surname "bot1" and an e-mail
            // of "bot1@" followed by RobotProvider.
            if (user.Type == UserType.Robot)
            {
                user.Name = user.Name ?? user.UserName;
                user.Surname = user.Surname ?? user.UserName;
                user.EmailAddress = user.EmailAddress ?? user.UserName + "@" + UiPath.Authorization.UiPathAuthorizationProvider.RobotProvider;
                // The hasher's output is stored as the password, and the GUID it came from is kept
                // nowhere.
                user.Password = user.Password ?? new PasswordHasher().HashPassword(Guid.NewGuid().ToString());
            }

            return base.CreateAsync(user);
        }

        public IQueryable<UiUser> GetAll() => Users;

        /// <summary>
        /// Returns null when no user has the id.
        /// </summary>
        public UiUser GetUserById(long userId) => Users.FirstOrDefault(u => u.Id == userId);

        /// <summary>
        /// The user whose external login is the provider's key, or null.
        /// </summary>
        public UiUser GetByExternalLogin(string loginProvider, string providerKey)
        {
            // Blocks the calling thread until the store's asynchronous lookup finishes.
            return AsyncHelper.RunSync(() => AbpStore.FindAsync(new UserLoginInfo(loginProvider, providerKey)));
        }

        /// <summary>
        /// The projection reads only the password column, and a missing user gives null.
        /// </summary>
        public string GetHashedPassword(long userId) => Users.Where(u => u.Id == userId).Select(u => u.Password).FirstOrDefault();

        /// <summary>
        /// The cast to DateTime? makes a missing user give null instead of DateTime.MinValue, which
        /// FirstOrDefault would return for a plain DateTime.
        /// </summary>
        public DateTime? GetLastPasswordChangeDate(long userId) => Users.Where(u => u.Id == userId).Select(u => (DateTime?)u.LastPasswordChangeDate).FirstOrDefault();

        /// <summary>
        /// Throws when the password does not meet the complexity rules.
        /// </summary>
        public async Task ValidatePasswordAsync(string password)
        {
            // A null password is checked as an empty string, so it fails the 8-character rule like
            // any short password.
            var result = await PasswordValidator.ValidateAsync(password ?? string.Empty);
            if (!result.Succeeded)
            {
                throw new UserFriendlyException(string.Join(" ", result.Errors));
            }
        }

        public async Task SetActiveAsync(long userId, bool isActive)
        {
            // CheckErrors turns a failed update into a UserFriendlyException.
            var user = await GetUserByIdAsync(userId);
            user.IsActive = isActive;
            CheckErrors(await UpdateAsync(user));
        }

        /// <summary>
        /// Signs out every user of the tenant at their next request.
        /// </summary>
        public async Task ResetSecurityStampForTenant(int tenantId)
        {
            // UnitOfWorkManager.Current must be set, since a call outside a unit of work
            // dereferences null here. Disposing the returned scope puts back the tenant that was
            // current before.
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                // ToList loads all of the tenant's users first, so no query is still being read
                // while the updates run.
                foreach (var user in Users.ToList())
                {
                    // Each user gets a distinct new stamp. AbpStore.UpdateAsync writes it without
                    // the manager's UpdateAsync and the user validation that would run there.
                    user.SecurityStamp = Guid.NewGuid().ToString();
                    await AbpStore.UpdateAsync(user);
                }
            }
        }

        public List<long> GetUserIdsByRoleId(int roleId) => _userRoleRepository.GetAll().Where(ur => ur.RoleId == roleId).Select(ur => ur.UserId).ToList();

        public List<long> GetUserIdsByOrganizationUnitId(long organizationUnitId)
            => UserOrganizationUnitRepository.GetAll().Where(uou => uou.OrganizationUnitId == organizationUnitId).Select(uou => uou.UserId).ToList();

        /// <summary>The ids of the organization units the user belongs to.</summary>
        [UnitOfWork]
        public virtual List<long> GetOrganizationUnitsForUser(long userId)
            => UserOrganizationUnitRepository.GetAll().Where(uou => uou.UserId == userId).Select(uou => uou.OrganizationUnitId).ToList();

        /// <summary>
        /// For each user, the ids of the organization units it belongs to.
        /// </summary>
        public async Task<Dictionary<long, List<long>>> GetOrganizationUnitsForUsersAsync(IEnumerable<long> userIds)
        {
            var ids = userIds.ToList();
            // Task.FromResult only wraps the query, which runs synchronously on this thread.
            // Materializing ids once lets Contains compare against a fixed list.
            var links = await Task.FromResult(UserOrganizationUnitRepository.GetAll().Where(uou => ids.Contains(uou.UserId)).ToList());
            // Distinct keeps ToDictionary from throwing on repeated ids, and every requested id
            // gets an entry. For example, ids [1,1,2] with a single link (1,10) give {1:[10],
            // 2:[]}.
            return ids.Distinct().ToDictionary(id => id, id => links.Where(l => l.UserId == id).Select(l => l.OrganizationUnitId).ToList());
        }

        /// <summary>
        /// The users granted the permission through one of their roles or by themselves, less
        /// those it is prohibited to.
        /// </summary>
        public IQueryable<UiUser> GetUsersWithPermission(string permission)
        {
            // The three subqueries are not run here; they compose into the returned query. A grant
            // through a role is taken only from role settings with IsGranted true.
            var roleIds = _rolePermissionRepository.GetAll().Where(p => p.Name == permission && p.IsGranted).Select(p => p.RoleId);
            var grantedUserIds = _userPermissionRepository.GetAll().Where(p => p.Name == permission && p.IsGranted).Select(p => p.UserId);
            var prohibitedUserIds = _userPermissionRepository.GetAll().Where(p => p.Name == permission && !p.IsGranted).Select(p => p.UserId);
            // A user's own prohibition wins over any grant. A user whose role grants the
            // permission but who has a user setting with IsGranted false is left out.
            return Users.Where(u => (u.Roles.Any(r => roleIds.Contains(r.RoleId)) || grantedUserIds.Contains(u.Id)) && !prohibitedUserIds.Contains(u.Id));
        }

        /// <summary>
        /// Gives null when the user does not exist or lacks the permission.
        /// </summary>
        public UiUser GetUserWithPermissionById(string permission, long userId) => GetUsersWithPermission(permission).FirstOrDefault(u => u.Id == userId);

        /// <summary>
        /// The people (no robot accounts) of the organization unit, by user name.
        /// </summary>
        public IQueryable<UiUser> GetNonRobotUsersOrderedByOrganizationUnitAndUserName(long organizationUnitId)
        {
            var userIds = UserOrganizationUnitRepository.GetAll().Where(uou => uou.OrganizationUnitId == organizationUnitId).Select(uou => uou.UserId);
            // No user is filtered out by unit. Ordering descending on the membership test puts the
            // unit's members first, then each group sorts by user name. With member "zed" and
            // non-member "amy", "zed" comes first.
            return Users.Where(u => u.Type != UserType.Robot)
                .OrderByDescending(u => userIds.Contains(u.Id))
                .ThenBy(u => u.UserName);
        }

        public async Task SetUsersToRole(int roleId, IEnumerable<long> addedUserIds, IEnumerable<long> removedUserIds)
        {
            // Current members are read once before any insert. Except skips ids already in the
            // role and yields each added id only once.
            var existing = GetUserIdsByRoleId(roleId);
            foreach (var userId in (addedUserIds ?? new long[0]).Except(existing))
            {
                // New links take the tenant of the current session, not of the user.
                await _userRoleRepository.InsertAsync(new UserRole(AbpSession.TenantId, userId, roleId));
            }

            // Removal runs after the inserts, so an id in both lists ends without the role. A null
            // list counts as empty.
            var removed = (removedUserIds ?? new long[0]).ToList();
            await _userRoleRepository.DeleteAsync(ur => ur.RoleId == roleId && removed.Contains(ur.UserId));
        }

        public async Task SetUsersToOrganizationUnit(long organizationUnitId, IEnumerable<long> addedUserIds, IEnumerable<long> removedUserIds)
        {
            // Additions run before removals, so an id in both lists is removed last. A null list
            // counts as empty.
            foreach (var userId in addedUserIds ?? new long[0])
            {
                await AddToOrganizationUnitAsync(userId, organizationUnitId);
            }

            foreach (var userId in removedUserIds ?? new long[0])
            {
                await RemoveFromOrganizationUnitAsync(userId, organizationUnitId);
            }
        }

        /// <summary>
        /// The body is plain text holding the caller's URL; SendEmailAsync addresses it to
        /// user.EmailAddress.
        /// </summary>
        public Task SendResetPasswordEmail(UiUser user, string resetPasswordUrl)
        {
            return SendEmailAsync(user, "Reset your password", $"To set a new password, open {resetPasswordUrl}");
        }

        public Task SendConfirmationEmail(UiUser user, string confirmationUrl)
        {
            return SendEmailAsync(user, "Confirm your e-mail address", $"To confirm your e-mail address, open {confirmationUrl}");
        }

        /// <summary>
        /// Sends through the SMTP server the tenant's mail settings name.
        /// </summary>
        private async Task SendEmailAsync(UiUser user, string subject, string body)
        {
            // Every setting is read for the user's tenant, not the session's.
            string Setting(string name) => SettingManager.GetSettingValue(name, user.TenantId);
            // A port setting that does not parse as an integer falls back to 25: "587" gives 587,
            // and an empty value gives 25.
            using (var client = new SmtpClient(Setting(EmailSettingNames.Smtp.Host), int.TryParse(Setting(EmailSettingNames.Smtp.Port), out var port) ? port : 25))
            using (var message = new MailMessage(Setting(EmailSettingNames.DefaultFromAddress), user.EmailAddress, subject, body))
            {
                var userName = Setting(EmailSettingNames.Smtp.UserName);
                // Credentials are attached only when an SMTP user name is configured.
                if (!string.IsNullOrEmpty(userName))
                {
                    // The stored password goes through the Unprotect extension, and a null setting
                    // stays null.
                    client.Credentials = new NetworkCredential(userName, Setting(EmailSettingNames.Smtp.Password)?.Unprotect());
                }

                // Both using blocks dispose the message and client once the send completes or
                // throws.
                await client.SendMailAsync(message);
            }
        }

        /// <summary>
        /// Joins all Identity errors with spaces into a single UserFriendlyException message.
        /// </summary>
        private static void CheckErrors(IdentityResult result)
        {
            if (!result.Succeeded)
            {
                throw new UserFriendlyException(string.Join(" ", result.Errors));
            }
        }
    }
}
