/*
 * Four sealed migration classes, one for each of the post-deploy, post-initialize, pre-deploy and
 * pre-initialize phases. Each constructor only passes the environment parameters on to its phase
 * base class, and every Run body is empty, so executing any of these phases leaves files and
 * settings unchanged.
 */
using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    /// <summary>
    /// Each of the four classes repeats the stamp 201709111822571, and each derives from the base
    /// class named by its suffix.
    /// </summary>
    [MigrationTimestamp("201709111822571")]
    public sealed class Add_Database_Buffering_Wrapper_PostDeploy : PostDeployEnvironmentMigration
    {
        public Add_Database_Buffering_Wrapper_PostDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        /// <summary>
        /// Nothing runs here; no base Run is called.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201709111822571")]
    public sealed class Add_Database_Buffering_Wrapper_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Add_Database_Buffering_Wrapper_PostInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201709111822571")]
    public sealed class Add_Database_Buffering_Wrapper_PreDeploy : PreDeployEnvironmentMigration
    {
        public Add_Database_Buffering_Wrapper_PreDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201709111822571")]
    public sealed class Add_Database_Buffering_Wrapper_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Add_Database_Buffering_Wrapper_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }
}
