/*
 * Stores application settings as XML in a file named after the entry assembly inside the product
 * folder, serving as a SettingsProvider for the .NET settings system. The file is loaded lazily
 * into one cached XmlDocument that reads and writes share, and a missing, unreadable or rootless
 * file is replaced in memory by a blank document. A property with a SettingsManageabilityAttribute
 * is kept under globalSettings and any other under userSettings. Changes reach disk only when
 * SetPropertyValues or Reset saves.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using UiPath.Configuration;

namespace UiPath.Workflow.Configuration
{
    public sealed class UserSettingsProvider : SettingsProvider, IApplicationSettingsProvider
    {
        /// <summary>
        /// Layout kept in the file: a settings root holding userSettings and globalSettings
        /// sections, each with setting elements whose text is the serialized value.
        /// </summary>
        const string _rootNodeName = @"settings";
        const string _localSettingsNodeName = @"userSettings";
        const string _globalSettingsNodeName = @"globalSettings";

        const string _className = "UserSettingsProvider";

        string _dummyAppName;
        XmlDocument _settingsFile;

        /// <summary>
        /// Recomputed on each use; for an entry assembly named MyApp the file is MyApp.settings in
        /// the product folder.
        /// </summary>
        string _filePath => Path.Combine(UserConfiguration.ProductFolder, string.Format("{0}.settings", ApplicationName));

        XmlDocument _rootDocument
        {
            get
            {
                // Loaded once and cached. If Load throws, the error is traced and the empty
                // XmlDocument fails the root check below, so it too ends up as a blank document.
                if (_settingsFile == null )
                {
                    try
                    {
                        _settingsFile = new XmlDocument();
                        _settingsFile.Load(_filePath);
                    }
                    catch(Exception e)
                    {
                        Trace.TraceError(e.ToString());
                    }

                    if (_settingsFile?.SelectSingleNode(_rootNodeName) != null)
                        return _settingsFile;

                    // The replacement lives only in memory; the disk copy is overwritten at the
                    // next save.
                    _settingsFile = GetBlankXmlDocument();
                }

                return _settingsFile;
            }
        }

        public override string ApplicationName
        {
            // The name is read from the entry assembly each time; a value assigned through the
            // setter goes to _dummyAppName and does not change the file path.
            get { return Assembly.GetEntryAssembly().GetName().Name; }
            set { _dummyAppName = value; }
        }

        public override string Name
        {
            get { return _className; }
        }

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            // Registers under the fixed class name, whatever name the caller passes.
            base.Initialize(Name, config);
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // All values are applied to the cached document first, so the file is written once per
            // call; a failed save is traced and the changes stay in memory.
            foreach (SettingsPropertyValue pv in collection)
                SetValue(pv);

            try
            {
                _rootDocument.Save(_filePath);
            }
            catch(Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            var values = new SettingsPropertyValueCollection();

            foreach (SettingsProperty setting in collection)
            {
                try
                {
                    // A property whose lookup throws is traced and left out of the returned
                    // collection instead of failing the whole read.
                    values.Add(new SettingsPropertyValue(setting) { SerializedValue = GetValue(setting) });
                }
                catch(Exception e)
                {
                    Trace.TraceWarning(e.ToString());
                }
            }

            return values;
        }

        void SetValue(SettingsPropertyValue propertyValue)
        {
            XmlNode settingsNode = IsGlobal(propertyValue.Property)
                ? GetSettingsNode(_globalSettingsNodeName)
                : GetSettingsNode(_localSettingsNodeName);
            // Matches the setting element whose name attribute equals the property name; a null
            // serialized value is written as empty text.
            XmlNode settingNode = settingsNode.SelectSingleNode(string.Format("setting[@name='{0}']", propertyValue.Name));
            
            if (settingNode != null)
                settingNode.InnerText = propertyValue.SerializedValue?.ToString() ?? string.Empty;
            else
            {
                settingNode = _rootDocument.CreateElement("setting");
                XmlAttribute attribute = _rootDocument.CreateAttribute("name");
                attribute.Value = propertyValue.Name;
                settingNode.Attributes.Append(attribute);
                settingNode.InnerText = propertyValue.SerializedValue?.ToString() ?? string.Empty;
                settingsNode.AppendChild(settingNode);
            }
        }

        string GetValue(SettingsProperty property)
        {
            XmlNode settingsNode = IsGlobal(property)
                ? GetSettingsNode(_globalSettingsNodeName)
                : GetSettingsNode(_localSettingsNodeName);

            XmlNode node = settingsNode.SelectSingleNode(string.Format("setting[@name='{0}']", property.Name));

            // A setting absent from the file yields the property's default as a string, or an
            // empty string when it has no default.
            return node == null ? property.DefaultValue?.ToString() ?? string.Empty : node.InnerText;
        }

        /// <summary>
        /// The attribute's presence alone decides; its manageability value is not checked.
        /// </summary>
        static bool IsGlobal(SettingsProperty property)
        {
            foreach (DictionaryEntry attribute in property.Attributes)
            {
                if (attribute.Value is SettingsManageabilityAttribute)
                    return true;
            }

            return false;
        }

        XmlNode GetSettingsNode(string name)
        {
            XmlNode settingsRootNode = _rootDocument.SelectSingleNode(_rootNodeName);
            XmlNode settingsNode = settingsRootNode.SelectSingleNode(name);

            // Sections are created on demand and reach disk only at the next save.
            if (settingsNode == null)
            {
                settingsNode = _rootDocument.CreateElement(name);
                settingsRootNode.AppendChild(settingsNode);
            }

            return settingsNode;
        }

        static XmlDocument GetBlankXmlDocument()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", string.Empty));
            doc.AppendChild(doc.CreateElement(_rootNodeName));

            return doc;
        }

        public void Reset(SettingsContext context)
        {
            // Clearing the sections goes through _rootDocument, which loads _settingsFile before
            // the save below uses the field directly.
            GetSettingsNode(_localSettingsNodeName).RemoveAll();
            GetSettingsNode(_globalSettingsNodeName).RemoveAll();

            try
            {
                _settingsFile.Save(_filePath);
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.ToString());
            }
        }

        public SettingsPropertyValue GetPreviousVersion(SettingsContext context, SettingsProperty property)
        {
            // The returned value holds nothing read from the file.
            return new SettingsPropertyValue(property);
        }

        public void Upgrade(SettingsContext context, SettingsPropertyCollection properties)
        {
        }
    }
}
