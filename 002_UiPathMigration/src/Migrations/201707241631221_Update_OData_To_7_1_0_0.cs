namespace UiPath.Migration.Migrations
{
    /// <summary>
    /// The timestamp differs from the one in the file name, and the order follows the attribute.
    /// There is no pre-initialize phase for this step.
    /// </summary>
    [MigrationTimestamp("201707261431231")]
    public sealed class Update_OData_To_7_1_0_0_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Update_OData_To_7_1_0_0_PostInitialize(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201707261431231")]
    public sealed class Update_OData_To_7_1_0_0_PreDeploy : PreDeployEnvironmentMigration
    {
        public Update_OData_To_7_1_0_0_PreDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        /// <summary>
        /// Nothing is needed in this phase.
        /// </summary>
        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201707261431231")]
    public sealed class Update_OData_To_7_1_0_0_PostDeploy : PostDeployEnvironmentMigration
    {
        public Update_OData_To_7_1_0_0_PostDeploy(Parameters.EnvironmentParameters environmentParameters)
            : base(environmentParameters)
        {
        }

        public override void Run()
        {
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.OData.Edm", "31bf3856ad364e35", "0.0.0.0-7.1.0.0", "7.1.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.OData.Core", "31bf3856ad364e35", "0.0.0.0-7.1.0.0", "7.1.0.0");
            utilities.SetAssemblyBinding(environmentParameters.Website.WebConfigPath, "Microsoft.Spatial", "31bf3856ad364e35", "0.0.0.0-7.1.0.0", "7.1.0.0");
        }
    }
}
