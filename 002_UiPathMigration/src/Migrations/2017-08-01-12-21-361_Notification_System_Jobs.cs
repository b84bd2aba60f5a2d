/*
 * Four sealed migration classes, one for each phase: pre-initialize, pre-deploy, post-deploy and
 * post-initialize. Each constructor hands its environment parameters straight to its phase base
 * class, and each Run override has an empty body, so none of the four phases makes a change when
 * it runs.
 */
using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    /// <summary>
    /// The four classes share the stamp 201708011221361 character for character; only the
    /// class-name suffix and the base class tell them apart.
    /// </summary>
    [MigrationTimestamp("201708011221361")]
    public sealed class Add_Notification_System_Jobs_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Add_Notification_System_Jobs_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        /// <summary>
        /// The empty override does no work, and it does not call a base Run either.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708011221361")]
    public sealed class Add_Notification_System_Jobs_PreDeploy : PreDeployEnvironmentMigration
    {
        public Add_Notification_System_Jobs_PreDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708011221361")]
    public sealed class Add_Notification_System_Jobs_PostDeploy : PostDeployEnvironmentMigration
    {
        public Add_Notification_System_Jobs_PostDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }


    [MigrationTimestamp("201708011221361")]
    public sealed class Add_Notification_System_Jobs_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Add_Notification_System_Jobs_PostInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

}
