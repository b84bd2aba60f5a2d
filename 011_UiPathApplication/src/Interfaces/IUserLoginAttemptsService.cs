/*
 * Returns paged login attempts for one user id with query options.
 */
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Application.Dto.UserLoginAttempts;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;

namespace UiPath.Application.Interfaces
{
    public interface IUserLoginAttemptsService : IApplicationService, ITransientDependency
    {
        QueryResult<UserLoginAttemptDto> FindAllByUserId(long userId, IQueryOptions<UserLoginAttemptDto, long> queryOptions);
    }
}
