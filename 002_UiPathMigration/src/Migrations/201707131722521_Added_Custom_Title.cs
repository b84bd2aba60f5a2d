/*
 * Declares pre-initialize, post-initialize, pre-deploy and post-deploy steps that share one
 * timestamp. Every Run body is empty, so applying any phase of this migration leaves the
 * environment and web.config unchanged. Each constructor only passes the environment parameters to
 * its base class.
 */
namespace UiPath.Migration.Migrations
{
    [MigrationTimestamp("201707131722521")]
    public sealed class Added_Custom_Title_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Added_Custom_Title_PreInitialize(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201707131722521")]
    public sealed class Added_Custom_Title_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Added_Custom_Title_PostInitialize(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201707131722521")]
    public sealed class Added_Custom_Title_PreDeploy : PreDeployEnvironmentMigration
    {
        public Added_Custom_Title_PreDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201707131722521")]
    public sealed class Added_Custom_Title_PostDeploy : PostDeployEnvironmentMigration
    {
        public Added_Custom_Title_PostDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        /// <summary>
        /// Unlike the Initial post-deploy step, this one writes no binding redirects or config
        /// sections.
        /// </summary>
        public override void Run()
        {
        }
    }

}
