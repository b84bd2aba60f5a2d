/*
 * One migration split across four sealed phase classes, each built from environment parameters
 * that its constructor passes to the base class. All four Run overrides are empty, so whichever
 * phase executes, its Run call makes no change.
 */
using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    /// <summary>
    /// The stamp 201708101737281 is repeated verbatim on each of the four classes.
    /// </summary>
    [MigrationTimestamp("201708101737281")]
    public sealed class Remove_Unused_Keys_PostDeploy : PostDeployEnvironmentMigration
    {
        public Remove_Unused_Keys_PostDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        /// <summary>
        /// The empty override does nothing and does not call a base Run.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708101737281")]
    public sealed class Remove_Unused_Keys_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Remove_Unused_Keys_PostInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708101737281")]
    public sealed class Remove_Unused_Keys_PreDeploy : PreDeployEnvironmentMigration
    {
        public Remove_Unused_Keys_PreDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708101737281")]
    public sealed class Remove_Unused_Keys_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Remove_Unused_Keys_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }
}
