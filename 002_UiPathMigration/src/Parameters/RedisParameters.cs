/*
 * Maps the load-balancer Redis settings to appSettings keys and Web Deploy parameters. Port keeps
 * 6379 when no source yields a value.
 */
namespace UiPath.Migration.Parameters
{
    public class RedisParameters
    {
        [AppSetting("LoadBalancer.Redis.Server")]
        [WebDeployParameter("loadBalancerRedisServer")]
        public string Server { get; set; }

        [AppSetting("LoadBalancer.Redis.Password")]
        [WebDeployParameter("loadBalancerRedisPassword")]
        public string Password { get; set; }

        [AppSetting("LoadBalancer.Redis.Port")]
        [WebDeployParameter("loadBalancerRedisPort")]
        public int Port { get; set; } = 6379;
    }
}
