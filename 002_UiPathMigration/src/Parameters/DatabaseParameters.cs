/*
 * Holds the database connection string, located by the connection string entry named Default.
 */
using System.Security.Cryptography; 
using System.Security; 

namespace UiPath.Migration.Parameters 
{
	public class DatabaseParameters
	{
		[ConnectionString("Default")]
		public string ConnectionString
		{
			get;
			set;
		}
	}
}
