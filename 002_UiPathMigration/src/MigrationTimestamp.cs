/*
 * Attribute whose text Migrator uses to order and name migrations.
 */
using System;

namespace UiPath.Migration
{
	public class MigrationTimestamp : Attribute
	{
		public string Timestamp { get; set; }

		public MigrationTimestamp(string timestamp)
		{
			Timestamp = timestamp;
		}
	}
}
