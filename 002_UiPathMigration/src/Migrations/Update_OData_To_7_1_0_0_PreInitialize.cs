/*
 * A single pre-initialize migration with an empty Run body; its stamp, 201707261431231, is earlier
 * than every other stamp in these migration files.
 */
using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    [MigrationTimestamp("201707261431231")]
    public sealed class Update_OData_To_7_1_0_0_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Update_OData_To_7_1_0_0_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {                        
        }
    }
}
