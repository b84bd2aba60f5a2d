/*
 * Holds the three file paths that Migrator reads and writes. Each must be non-empty when
 * constructed, and the private setters keep them fixed afterwards.
 */
using System;

namespace UiPath.Migration
{
	public class MigrationOptions
	{
		public string WebConfigPath { get; private set; }
		public string MigrationHistoryPath { get; private set; }
		public string WdParametersPath { get; private set; }

		public MigrationOptions(string webConfigPath, string migrationHistoryPath, string wdParametersPath)
		{
			// An empty string also raises ArgumentNullException, not ArgumentException.
			if (string.IsNullOrEmpty(webConfigPath))
			{
				throw new ArgumentNullException("webConfigPath");
			}

			if (string.IsNullOrEmpty(migrationHistoryPath))
			{
				throw new ArgumentNullException("migrationHistoryPath");
			}

			if (string.IsNullOrEmpty(wdParametersPath))
			{
				throw new ArgumentNullException("wdParametersPath");
			}

			WebConfigPath = webConfigPath;
			MigrationHistoryPath = migrationHistoryPath;
			WdParametersPath = wdParametersPath;
		}
	}
}
