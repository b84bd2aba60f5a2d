/*
 * Declares four phase steps under one timestamp, each with an empty Run, so this migration changes
 * nothing in the environment in any phase. The constructors only forward the environment
 * parameters to their base classes.
 */
namespace UiPath.Migration.Migrations
{
    [MigrationTimestamp("201707141218421")]
    public sealed class Add_Quartz_DBLock_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Add_Quartz_DBLock_PreInitialize(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201707141218421")]
    public sealed class Add_Quartz_DBLock_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Add_Quartz_DBLock_PostInitialize(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201707141218421")]
    public sealed class Add_Quartz_DBLock_PreDeploy : PreDeployEnvironmentMigration
    {
        public Add_Quartz_DBLock_PreDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201707141218421")]
    public sealed class Add_Quartz_DBLock_PostDeploy : PostDeployEnvironmentMigration
    {
        public Add_Quartz_DBLock_PostDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        /// <summary>
        /// Empty as well, so web.config and the event log sources stay as the earlier migrations
        /// left them.
        /// </summary>
        public override void Run()
        {
        }
    }

}
