/*
 * Parallel key and value lists from the settings response, paired by index.
 */
using System.Collections.Generic;

namespace UiPath.Service.Orchestrator.Clients
{
	class Settings
	{
		public List<string> Keys { get; set; }
		public List<string> Values { get; set; }
	}
}
