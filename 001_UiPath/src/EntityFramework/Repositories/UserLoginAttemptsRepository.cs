/*
 * Stores login attempts selectively. InsertAsync always inserts unsuccessful attempts, while
 * successful ones are inserted only when a UserId is set and the user name or email does not end
 * with "@" followed by the robot provider name.
 */
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.EntityFramework;
using UiPath.Authorization;
using UiPath.Core.Interfaces.Repositories;

namespace UiPath.EntityFramework.Repositories
{
    public class UserLoginAttemptsRepository : UiPathRepositoryBase<UserLoginAttempt>, IUserLoginAttemptsRepository
    {
        public UserLoginAttemptsRepository(IDbContextProvider<UiPathDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        public override Task<UserLoginAttempt> InsertAsync(UserLoginAttempt entity)
        {
            if (entity.Result != AbpLoginResultType.Success)
            {
                return base.InsertAsync(entity);
            }

            if (entity.UserId != null && !entity.UserNameOrEmailAddress.EndsWith($"@{UiPathAuthorizationProvider.RobotProvider}"))
            {
                return base.InsertAsync(entity);
            }

            // A skipped successful attempt inserts nothing and returns a completed task whose
            // result is null, so callers must not rely on getting an entity back.
            return Task.FromResult<UserLoginAttempt>(null);
        }
    }
}
