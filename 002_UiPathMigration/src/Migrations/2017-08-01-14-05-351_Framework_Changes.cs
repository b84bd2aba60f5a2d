/*
 * One migration declared as four sealed classes, each deriving from a different phase base:
 * pre-initialize, pre-deploy, post-deploy and post-initialize. The constructors only forward the
 * environment parameters to the base, and every Run body is empty, so running any phase leaves the
 * environment as it was.
 */
using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    /// <summary>
    /// Each of the four classes repeats the stamp 201708011405351, and the suffix in each class
    /// name matches the base class it derives from.
    /// </summary>
    [MigrationTimestamp("201708011405351")]
    public sealed class Change_Framework_Version_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Change_Framework_Version_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        /// <summary>
        /// No work here, and the base Run is never called.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708011405351")]
    public sealed class Change_Framework_Version_PreDeploy : PreDeployEnvironmentMigration
    {
        public Change_Framework_Version_PreDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708011405351")]
    public sealed class Change_Framework_Version_PostDeploy : PostDeployEnvironmentMigration
    {
        public Change_Framework_Version_PostDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }


    [MigrationTimestamp("201708011405351")]
    public sealed class Change_Framework_Version_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Change_Framework_Version_PostInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

}
