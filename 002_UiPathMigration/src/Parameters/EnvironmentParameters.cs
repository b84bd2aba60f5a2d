/*
 * Aggregates every settings group into one environment object and declares marker attributes that
 * say where each setting is stored: an XPath into the configuration file, an app setting key, a
 * connection string name or web deploy parameter names. The Parameters attribute marks properties
 * that hold a nested group rather than a single value. Create turns an object into this type by a
 * JSON round trip. AssignFrom copies values from another instance group by group, so a partially
 * filled source updates only the groups it carries.
 */
using System; 
using System.Collections.Generic; 
using System.Security.Cryptography; 
using System.Security; 
using Newtonsoft.Json; 

namespace UiPath.Migration.Parameters 
{
	public class EnvironmentParameters
	{
		[Parameters]
		public ClusterParameters Cluster { get; set; }

		[Parameters]
		public WebsiteParameters Website { get; set; }

		[Parameters]
		public DatabaseParameters Database { get; set; }

		[Parameters]
		public RedisParameters Redis { get; set; }

		[Parameters]
		public ElasticSearchParameters ElasticSearch { get; set; }

		[Parameters]
		public NuGetParameters NuGet { get; set; }

		[Parameters]
		public ApplicationParameters Application { get; set; }

		/// <summary>
		/// Every group starts non-null, so callers can set nested values directly after
		/// construction.
		/// </summary>
		public EnvironmentParameters()
		{
			Cluster = new ClusterParameters();
			Website = new WebsiteParameters();
			Database = new DatabaseParameters();
			Redis = new RedisParameters();
			ElasticSearch = new ElasticSearchParameters();
			NuGet = new NuGetParameters();
			Application = new ApplicationParameters();
		}

		/// <summary>
		/// A null group in the source leaves the matching group here untouched; for a non-null
		/// group every listed value is overwritten, even with null.
		/// </summary>
		public void AssignFrom(EnvironmentParameters parameters)
		{
			if (parameters.Application != null)
			{
				Application = Application ?? new ApplicationParameters();
				Application.EncryptionKey = parameters.Application.EncryptionKey;
			}

			if (parameters.Cluster != null)
			{
				Cluster = Cluster ?? new ClusterParameters();
				// Unlike the other groups, Cluster is replaced by a new instance rather than
				// updated in place, so references to the previous Cluster object no longer see
				// changes; SignalrSessionStore needs no copy because it is computed from the two
				// flags.
				Cluster = new ClusterParameters
				{
					LoadBalancingEnabled = parameters.Cluster.LoadBalancingEnabled,
					SessionStateConnectionString = parameters.Cluster.SessionStateConnectionString,
					UseRedisScaleout = parameters.Cluster.UseRedisScaleout,
					UseSQLServerScaleout = parameters.Cluster.UseSQLServerScaleout,

					MachineKey = parameters.Cluster.MachineKey == null ? null : new MachineKeySettings
					{
						Decryption = parameters.Cluster.MachineKey.Decryption,
						DecryptionKey = parameters.Cluster.MachineKey.DecryptionKey,
						Validation = parameters.Cluster.MachineKey.Validation,
						ValidationKey = parameters.Cluster.MachineKey.ValidationKey
					}
				};
			}

			if (parameters.Database != null)
			{
				Database = Database ?? new DatabaseParameters();
				Database.ConnectionString = parameters.Database.ConnectionString;
			}

			if (parameters.ElasticSearch != null)
			{
				ElasticSearch = ElasticSearch ?? new ElasticSearchParameters();
				ElasticSearch.Url = parameters.ElasticSearch.Url;
			}

			if (parameters.Website != null)
			{
				Website = Website ?? new WebsiteParameters();
				Website.WebsiteName = parameters.Website.WebsiteName;
			}

			if (parameters.NuGet != null)
			{
				NuGet = NuGet ?? new NuGetParameters();

				NuGet.Activities.ApiKey = parameters.NuGet.Activities.ApiKey;
				NuGet.Activities.Url = parameters.NuGet.Activities.Url;
				NuGet.Workflows.ApiKey = parameters.NuGet.Workflows.ApiKey;
				NuGet.Workflows.Url = parameters.NuGet.Workflows.Url;
			}

			if (parameters.Redis != null)
			{
				Redis = Redis ?? new RedisParameters();

				Redis.Server = parameters.Redis.Server;
				Redis.Port = parameters.Redis.Port;
				Redis.Password = parameters.Redis.Password;
			}
		}

		/// <summary>
		/// Serializes the argument and deserializes the text as this type, so members are matched
		/// by property name; for example, an anonymous object whose Database member holds a
		/// ConnectionString fills Database.ConnectionString.
		/// </summary>
		public static EnvironmentParameters Create(object parameters)
		{
			return JsonConvert.DeserializeObject<EnvironmentParameters>(JsonConvert.SerializeObject(parameters));
		}
	}

	public class ParameterLocatorAttribute : Attribute
	{
	}

	public class Parameters : Attribute
	{
	}

	public class WebConfigProperty : ParameterLocatorAttribute
	{
		public string XPath { get; set; }

		public WebConfigProperty(string xpath)
			: base()
		{
			this.XPath = xpath;
		}
	}

	public class AppSetting : ParameterLocatorAttribute
	{
		public string Key { get; set; }

		public AppSetting(string key)
		{
			this.Key = key;
		}
	}

	public class ConnectionString : ParameterLocatorAttribute
	{
		public string Name { get; set; }

		public ConnectionString(string name)
		{
			this.Name = name;
		}
	}

	/// <summary>
	/// Takes several names, so one property can be bound to more than one web deploy parameter.
	/// </summary>
	public class WebDeployParameter : ParameterLocatorAttribute
	{
		public IEnumerable<string> Names { get; set; }

		public WebDeployParameter(params string[] names)
		{
			this.Names = names;
		}
	}
}
