using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Configuration.Startup;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.AspNet.Identity;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Users;
using UiPath.Core.Services.Users;

namespace UiPath.Core.Services.Authorization
{
    /// <summary>
    /// Signs users of the server's tenants in (user name or e-mail and password, or an external login),
    /// recording every attempt.
    /// </summary>
    public class LoginManager : AbpLogInManager<UiTenant, UiRole, UiUser>
    {
        public LoginManager(
            UserManager userManager,
            IMultiTenancyConfig multiTenancyConfig,
            IRepository<UiTenant> tenantRepository,
            IUnitOfWorkManager unitOfWorkManager,
            ISettingManager settingManager,
            IRepository<UserLoginAttempt, long> userLoginAttemptRepository)
            : base(userManager, multiTenancyConfig, tenantRepository, unitOfWorkManager, settingManager, userLoginAttemptRepository)
        {
        }

        /// <summary>
        /// No external authentication source is registered with the server, so
        /// <paramref name="tryExternalAuthentication"/> leaves the login to the users' own passwords.
        /// The attempt is saved on a connection of its own while the login's unit of work is open; a
        /// SQLite database takes one writer until commit, so the login has a unit of work of its own
        /// that is not transactional.
        /// </summary>
        [UnitOfWork(System.Transactions.TransactionScopeOption.RequiresNew, false)]
        public virtual Task<AbpLoginResult<UiTenant, UiUser>> LoginAsync(string userNameOrEmailAddress, string plainPassword, string tenancyName, bool shouldLockout, bool tryExternalAuthentication)
            => LoginAsync(userNameOrEmailAddress, plainPassword, tenancyName, shouldLockout);

        /// <summary>An external login (a robot's key) saves its attempt the same way.</summary>
        [UnitOfWork(System.Transactions.TransactionScopeOption.RequiresNew, false)]
        public override Task<AbpLoginResult<UiTenant, UiUser>> LoginAsync(UserLoginInfo login, string tenancyName = null)
            => base.LoginAsync(login, tenancyName);
    }
}
