/*
 * Holds the Elasticsearch URL, located by an XPath to the uri attribute of a nested NLog target in
 * the configuration.
 */
using System.Security.Cryptography; 
using System.Security; 

namespace UiPath.Migration.Parameters 
{
	public class ElasticSearchParameters
	{
		[WebConfigProperty("//configuration/nlog:nlog/nlog:targets/nlog:target[@name='robotElasticBuffer']/nlog:target[@name='robotElastic']/@uri")]
		public string Url
		{
			get;
			set;
		}

	}
}
