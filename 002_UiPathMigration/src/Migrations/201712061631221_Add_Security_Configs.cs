/*
 * Declares pre-initialize, post-initialize, pre-deploy and post-deploy steps under one timestamp.
 * Every Run body is empty, so applying this migration leaves the environment unchanged in each
 * phase. The constructors only hand the environment parameters to their base classes.
 */
namespace UiPath.Migration.Migrations
{
    [MigrationTimestamp("201712061631221")]
    public sealed class Add_Security_Configs_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Add_Security_Configs_PreInitialize(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201712061631221")]
    public sealed class Add_Security_Configs_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Add_Security_Configs_PostInitialize(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201712061631221")]
    public sealed class Add_Security_Configs_PreDeploy : PreDeployEnvironmentMigration
    {
        public Add_Security_Configs_PreDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201712061631221")]
    public sealed class Add_Security_Configs_PostDeploy : PostDeployEnvironmentMigration
    {
        public Add_Security_Configs_PostDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        /// <summary>
        /// No web.config edit happens here, unlike the post-deploy steps that add nwebsec or
        /// binding redirects.
        /// </summary>
        public override void Run()
        {
        }
    }

}
