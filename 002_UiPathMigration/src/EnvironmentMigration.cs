/*
 * Sets the base for migrations. Each one gets the environment parameters and its own
 * MigrationUtilities, and implements Run. It derives from one of four phase classes. Migrator
 * finds the concrete subclasses of a phase, builds them through a constructor that takes
 * EnvironmentParameters, and calls Run.
 */
using System;
using UiPath.Migration.Parameters;

namespace UiPath.Migration
{
	public abstract class EnvironmentMigration
	{
		protected EnvironmentParameters environmentParameters;
		protected MigrationUtilities utilities;

		public abstract void Run();

		public EnvironmentMigration(EnvironmentParameters environmentParameters)
		{
			this.environmentParameters = environmentParameters;
			this.utilities = new MigrationUtilities();

		}

		protected void LogMessage(string message, MessageLevel level = MessageLevel.Info)
		{
			// The prefix is the runtime class name, e.g. "[AddFoo_PostDeploy]: (Info) done".
			Console.WriteLine($"[{GetType().Name}]: ({level.ToString()}) {message}");
		}
	}

	public abstract class PreDeployEnvironmentMigration : EnvironmentMigration
	{
		public PreDeployEnvironmentMigration(EnvironmentParameters environmentParameters)
			: base(environmentParameters) { }
	}

	public abstract class PostDeployEnvironmentMigration : EnvironmentMigration
	{
		public PostDeployEnvironmentMigration(EnvironmentParameters environmentParameters)
			: base(environmentParameters) { }
	}

    public abstract class PreInitializeEnvironmentMigration : EnvironmentMigration
    {
        public PreInitializeEnvironmentMigration(EnvironmentParameters environmentParameters)
            : base(environmentParameters) { }
    }

    public abstract class PostInitializeEnvironmentMigration : EnvironmentMigration
    {
        public PostInitializeEnvironmentMigration(EnvironmentParameters environmentParameters)
            : base(environmentParameters) { }
    }
}
