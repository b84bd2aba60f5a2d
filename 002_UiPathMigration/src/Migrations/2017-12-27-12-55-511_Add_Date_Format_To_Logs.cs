/*
 * One migration expressed as four sealed classes, each deriving from the base for its phase. The
 * constructors only pass the environment parameters to the base, and all four Run bodies are
 * empty, so executing any phase of this migration leaves the environment untouched.
 */
using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    /// <summary>
    /// The stamp 201712271255511 is the same on all four classes; each name suffix matches its base
    /// class.
    /// </summary>
    [MigrationTimestamp("201712271255511")]
    public sealed class Add_Date_Format_To_Logs_PostDeploy : PostDeployEnvironmentMigration
    {
        public Add_Date_Format_To_Logs_PostDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        /// <summary>
        /// Empty; this step neither edits anything nor calls a base Run.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201712271255511")]
    public sealed class Add_Date_Format_To_Logs_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Add_Date_Format_To_Logs_PostInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201712271255511")]
    public sealed class Add_Date_Format_To_Logs_PreDeploy : PreDeployEnvironmentMigration
    {
        public Add_Date_Format_To_Logs_PreDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201712271255511")]
    public sealed class Add_Date_Format_To_Logs_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Add_Date_Format_To_Logs_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }
}
