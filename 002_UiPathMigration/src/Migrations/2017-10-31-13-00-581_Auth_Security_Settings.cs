/*
 * Four sealed phase classes for one migration: post-deploy, post-initialize, pre-deploy and
 * pre-initialize. Each takes the environment parameters and passes them unchanged to its base
 * constructor, and each Run is an empty override, so running any phase produces no change.
 */
using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    /// <summary>
    /// All four classes carry the identical stamp 201710311300581, and their name suffixes match
    /// their base classes.
    /// </summary>
    [MigrationTimestamp("201710311300581")]
    public sealed class Add_Auth_Security_Settings_PostDeploy : PostDeployEnvironmentMigration
    {
        public Add_Auth_Security_Settings_PostDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        /// <summary>
        /// The empty override does no work and does not call a base Run.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201710311300581")]
    public sealed class Add_Auth_Security_Settings_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Add_Auth_Security_Settings_PostInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201710311300581")]
    public sealed class Add_Auth_Security_Settings_PreDeploy : PreDeployEnvironmentMigration
    {
        public Add_Auth_Security_Settings_PreDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201710311300581")]
    public sealed class Add_Auth_Security_Settings_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Add_Auth_Security_Settings_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }
}
