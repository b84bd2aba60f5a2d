/*
 * A migration made of four sealed phase classes: post-deploy, post-initialize, pre-deploy and
 * pre-initialize. Each class only forwards the environment parameters to its base class, and each
 * Run override is empty, so none of the phases edits anything.
 */
using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    /// <summary>
    /// All four classes carry the same stamp, 201708101057211, and each name suffix matches its
    /// base class.
    /// </summary>
    [MigrationTimestamp("201708101057211")]
    public sealed class AddHelpUrl_PostDeploy : PostDeployEnvironmentMigration
    {
        public AddHelpUrl_PostDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        /// <summary>
        /// Empty, so this post-deploy step returns at once.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708101057211")]
    public sealed class AddHelpUrl_PostInitialize : PostInitializeEnvironmentMigration
    {
        public AddHelpUrl_PostInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708101057211")]
    public sealed class AddHelpUrl_PreDeploy : PreDeployEnvironmentMigration
    {
        public AddHelpUrl_PreDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201708101057211")]
    public sealed class AddHelpUrl_PreInitialize : PreInitializeEnvironmentMigration
    {
        public AddHelpUrl_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }
}
