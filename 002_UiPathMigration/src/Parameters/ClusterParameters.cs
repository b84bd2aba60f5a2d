/*
 * Groups the cluster settings: the load-balancer flags, the session state SQL connection string
 * and a nested machine key group. It also derives which SignalR scaleout store is in use from the
 * two scaleout flags.
 */
using System.Security.Cryptography; 
using System.Security; 

namespace UiPath.Migration.Parameters 
{
	public class ClusterParameters
	{
		[AppSetting("LoadBalancer.Enabled")]
		public bool LoadBalancingEnabled
		{
			get;
			set;
		}

		[AppSetting("LoadBalancer.UseRedis")]
		public bool UseRedisScaleout
		{
			get;
			set;
		}

		[AppSetting("LoadBalancer.UseSqlServer")]
		public bool UseSQLServerScaleout
		{
			get;
			set;
		}

		[WebConfigProperty("//configuration/system.web/sessionState/@sqlConnectionString")]
		[WebDeployParameter("sessionStateSqlConnectionString")]
		public string SessionStateConnectionString
		{
			get;
			set;
		}

		[Parameters]
		public MachineKeySettings MachineKey
		{
			get;
			set;
		}

		public SignalrSessionStoreType? SignalrSessionStore
		{
			get
			{
				// SQL Server is checked first, so when both flags are true the result is
				// SQLServer; when neither is set the result is null.
				if (UseSQLServerScaleout)
					return SignalrSessionStoreType.SQLServer;

				if (UseRedisScaleout)
					return SignalrSessionStoreType.Redis;

				return default(SignalrSessionStoreType?);
			}
		}
	}
}
