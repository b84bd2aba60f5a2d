/*
 * Four phase classes share one stamp, and only the post-deploy class acts. Its Run hands the
 * utilities helper the web config path from the environment parameters, together with an assembly
 * identity and two version strings. The pre-initialize, pre-deploy and post-initialize Run bodies
 * are empty, so those phases change nothing.
 */
using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    [MigrationTimestamp("201708071416071")]
    public sealed class Add_Redis_Session_State_PostDeploy : PostDeployEnvironmentMigration
    {
        public Add_Redis_Session_State_PostDeploy(EnvironmentParameters environmentParameters)
        :base(environmentParameters)
        {
        }

        public override void Run()
        {
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "StackExchange.Redis.StrongName", "c219ff1ca8c2ce46", "0.0.0.0-1.2.1.0", "1.2.1.0", "neutral");
        }
    }

    [MigrationTimestamp("201708071416071")]
    public sealed class Add_Redis_Session_State_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Add_Redis_Session_State_PostInitialize(EnvironmentParameters environmentParameters)
        :base(environmentParameters)
        {
        }

        /// <summary>
        /// This phase has an empty body and makes no change.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708071416071")]
    public sealed class Add_Redis_Session_State_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Add_Redis_Session_State_PreInitialize(EnvironmentParameters environmentParameters)
        :base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708071416071")]
    public sealed class Add_Redis_Session_State_PreDeploy : PreDeployEnvironmentMigration
    {
        public Add_Redis_Session_State_PreDeploy(EnvironmentParameters environmentParameters)
        :base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }
}
