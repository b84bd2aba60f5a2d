/*
 * Wraps another status service. GetStatus first runs the Redis connection test and then returns
 * the wrapped service's status task, so the Redis check always runs before the inner check.
 */
using System.Threading.Tasks;
using UiPath.Web.Communication;
using UiPath.Application.Interfaces;

namespace UiPath.Application.Services
{
    public class RedisStatusService : IStatusService
    {
        private readonly IRedisManager _redisManager;
        private readonly IStatusService _decorated;

        public RedisStatusService(IStatusService decorated, IRedisManager redisManager)
        {
            _redisManager = redisManager;
            _decorated = decorated;
        }

        public Task GetStatus()
        {
            // This call is not awaited or inspected; only the wrapped service's task is returned.
            _redisManager.TestRedisConnection();
            return _decorated.GetStatus();
        }
    }
}
