/*
 * Finds the migration classes of one phase in the assembly, skips those named in the history file,
 * and runs the rest in timestamp order, each built with the current environment parameters. It
 * also applies the embedded Web.config transform of each pending migration and appends the pending
 * names to history. Each public run method re-reads parameters and history, and none of them
 * writes history. So UpdateMigrationHistory belongs after the runs: calling it earlier makes later
 * runs skip migrations that never ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UiPath.Migration.Parameters;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections;
using Microsoft.Web.XmlTransform;

namespace UiPath.Migration
{
	public class Migrator
	{
		/// <summary>
		/// Maps each phase base type to the class-name suffix it expects. It is used both to build
		/// expected class names from history entries and to strip the suffix when naming a
		/// migration.
		/// </summary>
		static Dictionary<Type, string> _migrationTypesPostfixes = new Dictionary<Type, string>()
		{
			{ typeof(PreDeployEnvironmentMigration), "PreDeploy" },
			{ typeof(PostDeployEnvironmentMigration), "PostDeploy" },
			{ typeof(PreInitializeEnvironmentMigration), "PreInitialize" },
			{ typeof(PostInitializeEnvironmentMigration), "PostInitialize" },
		};

		private string _environmentName;
		private MigrationOptions _options;
		private EnvironmentParameters _environmentParameters;
		/// <summary>
		/// History entries, trimmed and with duplicates removed, re-read by InitializeEnvironment
		/// on each public run.
		/// </summary>
		private IEnumerable<string> _appliedMigrationNames;

		public Migrator(string environmentName, MigrationOptions options)
		{
			_environmentName = environmentName;
			_options = options;
		}

		private void InitializeEnvironment()
		{
			_environmentParameters = GetEnvironmentParameters();
			_appliedMigrationNames = GetAppliedMigrationNames();
		}

		public EnvironmentParameters GetEnvironmentParameters()
		{
			var provider = new EnvironmentParametersProvider(_environmentName, _options);
			var parameters = provider.GetEnvironmentParameters();

			// The path from the options replaces the stored one, but only when a Website section
			// exists.
			if (!string.IsNullOrEmpty(_options.WebConfigPath) && parameters.Website != null)
			{
				parameters.Website.WebConfigPath = _options.WebConfigPath;
			}

			return parameters;
		}

		public EnvironmentParameters SetEnvironmentParameters(EnvironmentParameters parameters, bool ignoreWDDefinitions = false)
		{
			var provider = new EnvironmentParametersProvider(_environmentName, _options);
			return provider.SetEnvironmentParameters(parameters, ignoreWDDefinitions);
		}

		public EnvironmentParameters SetEnvironmentParameters(Hashtable parameters, bool ignoreWDDefinitions = false)
		{
			// The given values are applied over the stored parameters with AssignFrom, and the
			// combined object is written back.
			var newValues = EnvironmentParameters.Create(parameters);
			var originalValues = GetEnvironmentParameters();

			originalValues.AssignFrom(newValues);

			var provider = new EnvironmentParametersProvider(_environmentName, _options);
			return provider.SetEnvironmentParameters(originalValues, ignoreWDDefinitions);
		}

		public void RunPreDeployMigrations()
		{
			RunMigrations<PreDeployEnvironmentMigration>();
		}

		public void RunPostDeployMigrations()
		{
			RunMigrations<PostDeployEnvironmentMigration>();
		}

		public void RunPreInitializeMigrations()
		{
			RunMigrations<PreInitializeEnvironmentMigration>();
		}

		public void RunPostInitializeMigrations()
		{
			RunMigrations<PostInitializeEnvironmentMigration>();
		}

		public void RunConfigTransforms()
		{
			InitializeEnvironment();

			if (_environmentParameters.Website == null)
			{
				LogMessage("Skipping Web.config migration");
				return;
			}

			var webConfigPath = !string.IsNullOrEmpty(_options.WebConfigPath) ? _options.WebConfigPath : _environmentParameters.Website.WebConfigPath;

			if (!File.Exists(webConfigPath))
			{
				var message = $"No Web.config file found at path {webConfigPath}";
				LogMessage(message, MessageLevel.Error);
				throw new Exception(message);
			}

			var migrationNames = GetMigrationNames();

			if (!migrationNames.Any())
			{
				LogMessage("No Web.config migrations to run. Everything up to date!");
			}

			var assembly = Assembly.GetExecutingAssembly();

			foreach (var migrationName in migrationNames)
			{
				LogMessage($"Running config transform for migration {migrationName}");

				// Each pending migration must embed this resource. For example, "123_AddFoo" needs
				// "UiPath.Migration.Migrations._123_AddFoo.ConfigTransform.config". A missing
				// resource gives a null stream and an exception.
				var configTransformFile = $"UiPath.Migration.Migrations._{migrationName}.ConfigTransform.config";
				Stream stream = null;
				try
				{
					stream = assembly.GetManifestResourceStream(configTransformFile);
				}
				catch (Exception ex)
				{
					var message = $"Error while loading config transform file for migration {migrationName}. Exception: {ex.Message}";
					LogMessage(message, MessageLevel.Error);
					throw;
				}

				if (stream == null)
				{
					var message = $"Error while loading config transform file for migration {migrationName}. Stream is null.";
					LogMessage(message, MessageLevel.Error);
					throw new Exception(message);
				}

				using (var doc = new XmlTransformableDocument())
				{
					// The file is reloaded for each migration, so each transform applies on top of
					// what the one before it saved.
					doc.Load(webConfigPath);

					var logger = new ConfigXmlTransformationLogger(
						(message) =>
						{
							var fullMessage = $"Error while applying config transform for migration {migrationName}. Exception: {message}";
							LogMessage(fullMessage, MessageLevel.Error);
							throw new Exception(fullMessage);
						});

					using (var xmlTransformation = new XmlTransformation(stream, logger))
					{
						// A false result ends the loop, and the transforms already saved by
						// earlier migrations stay in the file.
						if (!xmlTransformation.Apply(doc))
						{
							stream.Dispose();

							var message = $"XML transform operation failed for migration {migrationName}";
							LogMessage(message, MessageLevel.Error);
							throw new Exception(message);
						}

						doc.Save(webConfigPath);
					}
				}

				stream.Dispose();
			}
		}

		public void UpdateMigrationHistory()
		{
			InitializeEnvironment();

			var migrationNames = GetMigrationNames();

			// A missing file is created empty. The pending names are then appended one per line in
			// sorted order, so names already in history are not added again.
			if (!File.Exists(_options.MigrationHistoryPath))
			{
				File.WriteAllText(_options.MigrationHistoryPath, string.Empty);
			}

			File.AppendAllLines(_options.MigrationHistoryPath, migrationNames);
		}

		private void RunMigrations<TMigration>()
			where TMigration : EnvironmentMigration
		{
			InitializeEnvironment();

			var migrations = GetMigrations<TMigration>();

			if (!migrations.Any())
			{
				LogMessage("No migrations to run. Everything up to date!");
			}

			// Migrations run one after another. RunMigration rethrows, so one failure stops the
			// rest of this phase.
			foreach (var migration in migrations)
			{
				RunMigration(migration);
			}
		}

		private void RunMigration(EnvironmentMigration migration)
		{
			try
			{
				migration.Run();
			}
			catch (Exception ex)
			{
				// The log uses the timestamped name, e.g. "123_AddFoo", and the original exception
				// is rethrown unchanged.
				LogMessage($"Error running migration {GetMigrationTimestampedName(migration)}: {ex.Message}. Stack trace: {ex.StackTrace}", MessageLevel.Error);
				throw;
			}
		}

		private IEnumerable<string> GetAppliedMigrationNames()
		{
			var result = new List<string>();

			// A missing path setting is an error, but a missing file means nothing has been
			// applied yet.
			if (string.IsNullOrEmpty(_options.MigrationHistoryPath))
			{
				throw new Exception("Cannot find migration history file");
			}

			if (!File.Exists(_options.MigrationHistoryPath))
			{
				return result;
			}

			// Only empty lines are skipped.
			foreach (var line in File.ReadAllLines(_options.MigrationHistoryPath).Where(l => !string.IsNullOrEmpty(l)))
			{
				result.Add(line.Trim());
			}

			return result.Distinct();
		}

		private IEnumerable<TEnvironmentMigration> GetMigrations<TEnvironmentMigration>()
			where TEnvironmentMigration : EnvironmentMigration
		{
			var result = new List<TEnvironmentMigration>();

			// Each history entry becomes an expected class name: "123_AddFoo" becomes
			// "AddFoo_PostDeploy" for the PostDeploy phase. The timestamp plays no part in the
			// match, and a migration of any phase counts as applied once its base name is in
			// history. Null means no history, so nothing is filtered out.
			var appliedMigrationTypes = (_appliedMigrationNames != null && _appliedMigrationNames.Any() ? _appliedMigrationNames
				.Select(m => StripMigrationTimestamp(m))
				.Select(m => $"{m}_{GetMigrationTypePostfix<TEnvironmentMigration>()}") : null);

			// Matching uses the simple class name within the assembly that defines the phase type.
			// Every candidate needs a MigrationTimestamp, or the sort throws
			// NullReferenceException. Timestamps sort as text, so "9" comes after "10" unless
			// their lengths are equal.
			var migrationTypes = Assembly.GetAssembly(typeof(TEnvironmentMigration)).GetTypes()
				.Where(t => t.IsClass
							&& !t.IsAbstract
							&& t.IsSubclassOf(typeof(TEnvironmentMigration))
							&& (appliedMigrationTypes == null || !appliedMigrationTypes.Contains(t.Name)))
							.OrderBy(t => t.GetCustomAttribute<MigrationTimestamp>().Timestamp).ToList();

			foreach (var migrationType in migrationTypes)
			{
				var migration = InstantiateMigration<TEnvironmentMigration>(migrationType);

				result.Add(migration);
			}

			return result;
		}

		private IEnumerable<string> GetMigrationNames()
		{
			// Pending names come only from PostDeploy classes, so a migration enters history only
			// through its PostDeploy class.
			var names = GetMigrations<PostDeployEnvironmentMigration>().Select(m => GetMigrationTimestampedName(m));

			return names.OrderBy(m => m).ToList();
		}

		private TEnvironmentMigration InstantiateMigration<TEnvironmentMigration>(Type migrationType)
			where TEnvironmentMigration : EnvironmentMigration
		{
			var constructorArguments = new object[] { _environmentParameters };
			// Activator needs a public constructor that takes EnvironmentParameters, or it throws
			// MissingMethodException.
			return (TEnvironmentMigration)Activator.CreateInstance(migrationType, constructorArguments);
		}

		private string GetMigrationTypePostfix<TEnvironmentMigration>()
			where TEnvironmentMigration : EnvironmentMigration
		{
			var migrationType = typeof(TEnvironmentMigration);

			// Only the four phase base types are accepted. Passing EnvironmentMigration itself
			// throws, listing "_PreDeploy, _PostDeploy, _PreInitialize, _PostInitialize".
			if (!_migrationTypesPostfixes.ContainsKey(migrationType))
			{
				var possiblePostfixes = _migrationTypesPostfixes.Values.Select(v => $"_{v}");
				throw new Exception($"Invalid postfix for migration type {migrationType}. The type must end with one of the following: {string.Join(", ", possiblePostfixes)}");
			}

			return _migrationTypesPostfixes[migrationType];
		}

		private string GetMigrationTimestampedName(EnvironmentMigration migration)
		{
			// Builds "_PreDeploy$|_PostDeploy$|_PreInitialize$|_PostInitialize$", so class
			// "AddFoo_PostDeploy" with timestamp "123" gives "123_AddFoo".
			var migrationTypePostfixes = _migrationTypesPostfixes.Values.Select(p => $"_{p}$");
			var migrationTypePostfixStripPattern = string.Join("|", migrationTypePostfixes);

			var migrationType = migration.GetType();

			var migrationName = Regex.Replace(migrationType.Name, migrationTypePostfixStripPattern, "");
			var timestamp = migrationType.GetCustomAttribute<MigrationTimestamp>().Timestamp;

			return $"{timestamp}_{migrationName}";
		}

		private string StripMigrationTimestamp(string migrationTimestampedName)
		{
			// Removes leading digits and one underscore, so "123_AddFoo" becomes "AddFoo". A
			// timestamp with non-digits stays, and the expected class name then includes it.
			return Regex.Replace(migrationTimestampedName, @"^\d+_", "");
		}

		private string GetMigrationHistoryFilePath()
		{
			return _options.MigrationHistoryPath;
		}

		private void LogMessage(string message, MessageLevel level = MessageLevel.Info)
		{
			Console.WriteLine($"[{GetType().Name}]: ({level.ToString()}) {message}");
		}
	}
}
