/*
 * Removes the appSettings entry whose key is Robots.HighDensity.Enabled from the web config, but
 * only when its value is exactly the string false, and then writes the file back. The post-deploy
 * class does this work. The pre-initialize, pre-deploy and post-initialize classes share its stamp
 * and have empty Run bodies.
 */
using System.Xml;

using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

using static System.Console;

namespace UiPath.Migration.Migrations
{
    [MigrationTimestamp("201711271946561")]
    public sealed class Remove_RobotsHighDensity_PostDeploy : PostDeployEnvironmentMigration
    {
        public Remove_RobotsHighDensity_PostDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
            var webConfigDoc = new XmlDocument();
            webConfigDoc.Load(environmentParameters.Website.WebConfigPath);

            // A root not named configuration leaves every lookup null, so no node is removed.
            XmlNode configurationNode = webConfigDoc.SelectSingleNode("/configuration");
            XmlNode appSettings = configurationNode?.SelectSingleNode("appSettings");
            // Both attributes must match. An entry whose value is true, or False in another case,
            // is kept, since XPath string comparison is case-sensitive. Only the first matching
            // entry is removed.
            XmlNode highDensityNode = appSettings?.SelectSingleNode("add[@key='Robots.HighDensity.Enabled' and @value='false']");
            if(highDensityNode != null)
            {
                highDensityNode.ParentNode?.RemoveChild(highDensityNode);
            }

            // The file is saved whether or not a node was removed.
            webConfigDoc.Save(environmentParameters.Website.WebConfigPath);
        }
    }

    [MigrationTimestamp("201711271946561")]
    public sealed class Remove_RobotsHighDensity_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Remove_RobotsHighDensity_PostInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201711271946561")]
    public sealed class Remove_RobotsHighDensity_PreDeploy : PreDeployEnvironmentMigration
    {
        public Remove_RobotsHighDensity_PreDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201711271946561")]
    public sealed class Remove_RobotsHighDensity_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Remove_RobotsHighDensity_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }
}
