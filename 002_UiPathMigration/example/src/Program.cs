using System;
using Newtonsoft.Json;
using UiPath.Migration;

namespace UiPath.Migration.Example
{
	/// <summary>
	/// The installer's part: runs the migration stages on one site, or prints or sets the site's
	/// environment parameters.
	/// </summary>
	public static class Program
	{
		const string Usage = "usage: UiPath.Migration.Example.exe SITE WEB.CONFIG HISTORY PARAMETERS.XML [migrate | get | set JSON]";

		public static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			try
			{
				var migrator = new Migrator(args[0], new MigrationOptions(args[1], args[2], args[3]));
				var command = args.Length > 4 ? args[4] : "migrate";

				if (command == "migrate")
				{
					// The history is written last, so a stage that fails leaves its steps pending.
					migrator.RunPreDeployMigrations();
					migrator.RunPostDeployMigrations();
					migrator.RunConfigTransforms();
					migrator.RunPreInitializeMigrations();
					migrator.RunPostInitializeMigrations();
					migrator.UpdateMigrationHistory();
				}
				else if (command == "get")
				{
					Console.WriteLine(JsonConvert.SerializeObject(migrator.GetEnvironmentParameters(), Formatting.Indented));
				}
				else if (command == "set" && args.Length > 5)
				{
					// The JSON is laid over the current values, e.g. {"Redis":{"Server":"127.0.0.1"}}.
					var parameters = migrator.GetEnvironmentParameters();
					JsonConvert.PopulateObject(args[5], parameters);
					migrator.SetEnvironmentParameters(parameters);
					Console.WriteLine(JsonConvert.SerializeObject(migrator.GetEnvironmentParameters(), Formatting.Indented));
				}
				else
				{
					Console.Error.WriteLine(Usage);
					return 2;
				}

				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine($"Migration failed: {ex.Message}");
				return 1;
			}
		}
	}
}
