namespace UiPath.Application.Services
{
    using System.Linq;

    using Abp.Application.Services;
    using Abp.Authorization.Users;

    using AutoMapper;
    using AutoMapper.QueryableExtensions;

    using UiPath.Application.Dto.UserLoginAttempts;
    using UiPath.Application.Interfaces;
    using UiPath.Core.Model.Query;
    using UiPath.Core.Services;

    using IQueryResult = UiPath.Core.Model.QueryResult<UiPath.Application.Dto.UserLoginAttempts.UserLoginAttemptDto>;

    /// <summary>
    /// Application service for user login attempts.
    /// <br />
    /// Implements logic for user login attempts management.
    /// </summary>
    public class UserLoginAttemptsService : UiPathAppServiceBase, IUserLoginAttemptsService
    {
        /// <summary>
        /// Only read here: queries start from FindAll and are filtered to a single user per call.
        /// </summary>
        private readonly EntityManager<UserLoginAttempt> _loginsManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserLoginAttemptsService"/> class.
        /// </summary>
        /// <param name="loginsManager">Database entity manager for user login attempts.</param>
        public UserLoginAttemptsService(EntityManager<UserLoginAttempt> loginsManager)
        {
            this._loginsManager = loginsManager;
        }

        /// <inheritdoc/>
        public IQueryResult FindAllByUserId(long userId, IQueryOptions<UserLoginAttemptDto, long> queryOptions)
        {
            // The filter runs before projection, so the count below covers only this user's
            // attempts, not the whole table.
            var entityQuery = this._loginsManager.FindAll().Where(x => x.UserId == userId).ProjectTo<UserLoginAttemptDto>(null, queryOptions.GetExpandProperties());

            // The list and the count are built from one query, so paging in the options limits the
            // list while the count stays the total of matches.
            var dtos = queryOptions.GetList(entityQuery);

            var count = queryOptions.GetCount(entityQuery);

            // Times are normalized after loading, in memory, so the conversion never reaches the
            // database query.
            dtos.ForEach(login => login.CreationTime = Abp.Timing.Clock.Normalize(login.CreationTime));

            return new IQueryResult(dtos, count);
        }
    }
}
