/*
 * Moves the appSettings entry keyed EncryptionKey in the web config into a new secureAppSettings
 * element, and declares that element in configSections with the framework's AppSettingsSection
 * type. Only the post-deploy class does this work. It loads the file and looks up the nodes, then
 * returns early if the section is already declared. Otherwise it detaches the key, adds the
 * declaration and the element, re-attaches the key and saves. The other three phase classes have
 * empty Run bodies.
 */
using System.Xml;

using UiPath.Migration.Migrations.Utilities;
using UiPath.Migration.Parameters;

namespace UiPath.Migration.Migrations
{
    [MigrationTimestamp("201709261926361")]
    public sealed class Create_Secure_App_Settings_Section_PostDeploy : PostDeployEnvironmentMigration
    {
        public Create_Secure_App_Settings_Section_PostDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
            var webConfigDoc = new XmlDocument();
            // Load throws on a missing or malformed file before any change is made.
            webConfigDoc.Load(environmentParameters.Website.WebConfigPath);

            // If the root is not named configuration, every later lookup is null through the ?.
            // chain, nothing is declared or inserted, and the file is saved without edits.
            XmlNode configurationNode = webConfigDoc.SelectSingleNode("/configuration");
            XmlNode configSections = configurationNode?.SelectSingleNode("configSections");
            XmlNode oldGlobalAppSettings = configurationNode?.SelectSingleNode("appSettings");
            XmlNode encryptionKey = oldGlobalAppSettings?.SelectSingleNode("add[@key='EncryptionKey']");

            XmlNode secureAppSettingsSection = configSections?.SelectSingleNode("section[@name='secureAppSettings']");
            // If the section is already declared, no second declaration or element is created, so
            // running again does not duplicate it; the key then stays in appSettings.
            if (secureAppSettingsSection != null)
            {
                // The file is written back even though nothing was edited.
                webConfigDoc.Save(environmentParameters.Website.WebConfigPath);
                return;
            }

            // Detaching the key first means it is moved, not copied, into the new element below.
            encryptionKey?.ParentNode?.RemoveChild(encryptionKey);

            XmlElement section = webConfigDoc.CreateElement("section");
            section.SetAttribute("name", "secureAppSettings");
            section.SetAttribute("type", "System.Configuration.AppSettingsSection, System.Configuration, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");

            // If configSections is missing, the declaration stays detached but the element is
            // still inserted. If appSettings is missing as well, InsertAfter gets a null reference
            // node and puts the element first in configuration.
            configSections?.AppendChild(section);
            XmlElement secureAppSettingsElement = webConfigDoc.CreateElement("secureAppSettings");
            // The new element goes directly after appSettings; if appSettings is missing, after
            // configSections, which must stay the first child of configuration.
            configurationNode?.InsertAfter(secureAppSettingsElement, oldGlobalAppSettings ?? configSections);

            if (encryptionKey != null && secureAppSettingsElement != null)
            {
                secureAppSettingsElement.AppendChild(encryptionKey);
            }

            webConfigDoc.Save(environmentParameters.Website.WebConfigPath);
        }
    }

    [MigrationTimestamp("201709261926361")]
    public sealed class Create_Secure_App_Settings_Section_PostInitialize : PostInitializeEnvironmentMigration
    {
        public Create_Secure_App_Settings_Section_PostInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201709261926361")]
    public sealed class Create_Secure_App_Settings_Section_PreInitialize : PreInitializeEnvironmentMigration
    {
        public Create_Secure_App_Settings_Section_PreInitialize(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }

    [MigrationTimestamp("201709261926361")]
    public sealed class Create_Secure_App_Settings_Section_PreDeploy : PreDeployEnvironmentMigration
    {
        public Create_Secure_App_Settings_Section_PreDeploy(EnvironmentParameters environmentParameters)
        : base(environmentParameters)
        {
        }

        public override void Run()
        {
        }
    }
}
