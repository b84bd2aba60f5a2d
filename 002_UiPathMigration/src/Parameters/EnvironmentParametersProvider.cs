/*
 * Reads and writes environment settings held in web.config and, when it exists, a Web Deploy
 * parameters file, by walking parameter objects with reflection. The constructor loads both XML
 * documents once into fields. Reads query the cached web.config document, and writes change it in
 * memory and save it back to the same path. GetEnvironmentParameters fills the [Parameters]-marked
 * sub-objects depth first, then each property with a locator attribute, and finally nulls out
 * sections whose key value is empty. SetEnvironmentParameters walks the same shape and writes each
 * attributed property into web.config, either directly or through the match XPaths of a Web Deploy
 * parameter.
 */
using System.IO;
using System.Xml;
using System.Linq;
using System.Reflection;
using System;
using System.Collections.Generic;

namespace UiPath.Migration.Parameters
{
    public class EnvironmentParametersProvider
    {
        /// <summary>
        /// Only ever copied into WebsiteParameters.WebsiteName; no lookup here uses it.
        /// </summary>
        private string _environmentName;
        private MigrationOptions _migrationOptions;
        /// <summary>
        /// Shared by every read and write; writes change this instance before saving, so a later
        /// read in the same provider sees an earlier write.
        /// </summary>
        private XmlDocument _webConfigDocument;
        /// <summary>
        /// Null when the Web Deploy parameters file is absent; both callers of the Web Deploy
        /// helpers check for null first, so that source is then skipped.
        /// </summary>
        private XmlDocument _wdParametersDocument;
        /// <summary>
        /// Used here only for the IsWebUrl check when deciding whether to derive the activities
        /// feed.
        /// </summary>
        private MigrationUtilities _utilities;

        #region Constructors

        public EnvironmentParametersProvider(string environmentName, MigrationOptions migrationOptions)
        {
            _environmentName = environmentName;
            _migrationOptions = migrationOptions;
            // This must follow the _migrationOptions assignment, because GetWebConfigPath reads
            // it; XmlDocument.Load throws here if web.config is missing or malformed.
            _webConfigDocument = GetWebConfigDocument();
            _wdParametersDocument = GetWDParametersDocument();
            _utilities = new MigrationUtilities();
        }

        #endregion

        #region Public

        public EnvironmentParameters GetEnvironmentParameters()
        {
            EnvironmentParameters parameters = new EnvironmentParameters();
            // Returns the same instance after filling it from the config sources.
            parameters = AssignValuesFromLocatorAttributes(parameters);
            // Website is built from options and the environment name, never from config, and
            // replaces whatever the reflection pass left there.
            parameters.Website = new WebsiteParameters()
            {
                WebConfigPath = GetWebConfigPath(),
                WebsiteName = _environmentName
            };

            // An empty key value marks a section as not configured, and the caller then sees null
            // instead of an object of empty strings. These checks dereference ElasticSearch, NuGet
            // and Redis, so those objects must exist before the reflection pass, which skips null
            // sections.
            if (string.IsNullOrEmpty(parameters.ElasticSearch.Url))
            {
                parameters.ElasticSearch = null;
            }

            if (string.IsNullOrEmpty(parameters.NuGet.Workflows.Url))
            {
                parameters.NuGet.Workflows = null;
            }

            if (string.IsNullOrEmpty(parameters.NuGet.Activities.Url))
            {
                parameters.NuGet.Activities = null;
            }

            // Derives an activities feed when none is configured and the workflows feed is
            // something IsWebUrl rejects, such as a folder path. For example, Workflows.Url
            // "D:\Feeds" gives "D:\Feeds/Activities", and "\\share\feeds/" gives
            // "\\share\feeds/Activities".
            if (parameters.NuGet.Activities == null &&
                parameters.NuGet.Workflows != null && 
                !string.IsNullOrEmpty(parameters.NuGet.Workflows.Url) && 
                !_utilities.IsWebUrl(parameters.NuGet.Workflows.Url))
            {
                string workflowsUrl = parameters.NuGet.Workflows.Url;
                parameters.NuGet.Activities = new ActivitiesNuGetServerSettings()
                {
                    Url = workflowsUrl.EndsWith("/") ? workflowsUrl + "Activities" : workflowsUrl + "/Activities",
                    ApiKey = NuGetParameters.GenerateApiKey()
                };
            }

            if (string.IsNullOrEmpty(parameters.Redis.Server))
            {
                parameters.Redis = null;
            }

            return parameters;
        }

        /// <summary>
        /// ignoreWDDefinitions true sends every value straight to its web.config location even when
        /// a Web Deploy parameter maps the property. The result is the same instance that was
        /// passed in.
        /// </summary>
        public EnvironmentParameters SetEnvironmentParameters(EnvironmentParameters parameters, 
            bool ignoreWDDefinitions)
        {
            return SetEnvironmentParametersFromPoco(parameters, ignoreWDDefinitions) as EnvironmentParameters;
        }

        #endregion

        #region Private

        /// <summary>
        /// Recurses first into properties whose attribute type is exactly Parameters, skipping null
        /// ones, so a section nulled by GetEnvironmentParameters (for example Redis) writes
        /// nothing. Then it writes the leaf properties that carry a locator attribute.
        /// </summary>
        private object SetEnvironmentParametersFromPoco(object source, bool ignoreWDDefinitions)
        {
            Type sourceType = source.GetType();

            // IsSubclassOf matches derived attribute types only, not ParameterLocatorAttribute
            // itself; the query is lazy and runs when the second loop starts.
            IEnumerable<PropertyInfo> currentTypeProperties = sourceType
                .GetProperties().Where(p => p.GetCustomAttributes(true).Any(a => a.GetType()
                    .IsSubclassOf(typeof(ParameterLocatorAttribute))));

            // process all the innner classes first
            foreach (PropertyInfo property in sourceType.GetProperties()
                .Where(p => p.GetCustomAttributes(true).Any(a => a.GetType() == typeof(Parameters))))
            {
                object innerObject = property.GetValue(source);

                if (innerObject == null)
                {
                    continue;
                }

                SetEnvironmentParametersFromPoco(innerObject, ignoreWDDefinitions);
            }

            // iterate through the leaf properties of the coming in source
            foreach (PropertyInfo property in currentTypeProperties)
            {
                Type propertyType = property.PropertyType;
                object[] attributes = property.GetCustomAttributes(true);
                WebConfigProperty webConfigAttribute =
                    attributes.FirstOrDefault(a => a.GetType() == typeof(WebConfigProperty)) as WebConfigProperty;
                AppSetting appSettingAttribute =
                    attributes.FirstOrDefault(a => a.GetType() == typeof(AppSetting)) as AppSetting;
                ConnectionString connectionStringAttribute =
                    attributes.FirstOrDefault(a => a.GetType() == typeof(ConnectionString)) as ConnectionString;
                WebDeployParameter parameterAttribute =
                    attributes.FirstOrDefault(a => a.GetType() == typeof(WebDeployParameter)) as WebDeployParameter;

                // A property whose only locator attribute is a subclass other than these four is
                // left untouched.
                if (webConfigAttribute == null && appSettingAttribute == null && 
                    connectionStringAttribute == null && parameterAttribute == null)
                {
                    continue;
                }

                // get value
                object value = property.GetValue(source);
                string valueAsString = value == null ? null : value.ToString();

                // The Web Deploy route takes precedence. When it applies, the connection string,
                // app setting and XPath attributes on the same property are not written directly;
                // the parameter's match XPaths decide where the value lands.
                if (parameterAttribute != null && !ignoreWDDefinitions && _wdParametersDocument != null)
                {
                    // Writing uses only the first listed name, while reading tries every name in
                    // order.
                    SetWDParameterValue(parameterAttribute.Names.FirstOrDefault(), valueAsString);
                }
                else
                {
                    // set in web.config
                    if (connectionStringAttribute != null)
                    {
                        // These three writes are not exclusive, so a property with both AppSetting
                        // and WebConfigProperty is written to both places.
                        SetWebConfigConnectionString(connectionStringAttribute.Name, valueAsString);
                    }

                    if (appSettingAttribute != null)
                    {
                        SetWebConfigAppSetting(appSettingAttribute.Key, valueAsString);
                    }

                    if (webConfigAttribute != null)
                    {
                        SetWebConfigValue(webConfigAttribute.XPath, valueAsString);
                    }
                }
            }

            return source;
        }

        private WebsiteParameters GetIISParameters()
        {
            return new WebsiteParameters()
            {
                WebConfigPath = GetWebConfigPath(),
                WebsiteName = _environmentName
            };
        }

        /// <summary>
        /// Overwrites each locator-attributed property with the value found in config, after
        /// filling the nested [Parameters] objects the same way. Null nested objects are skipped
        /// and stay null.
        /// </summary>
        private TObject AssignValuesFromLocatorAttributes<TObject>(TObject source) where TObject : class
        {
            Type sourceType = source.GetType();

            IEnumerable<PropertyInfo> currentTypeProperties = sourceType
                .GetProperties().Where(p => p.GetCustomAttributes(true).Any(a => a.GetType()
                    .IsSubclassOf(typeof(ParameterLocatorAttribute))));

            // set all the innner classes first
            foreach (PropertyInfo property in sourceType.GetProperties()
                .Where(p => p.GetCustomAttributes(true).Any(a => a.GetType() == typeof(Parameters))))
            {
                object innerObject = property.GetValue(source);

                if (innerObject == null)
                {
                    continue;
                }

                // The recursion returns the same instance, so SetValue stores back the reference
                // the property already holds.
                object updatedInnerObject = this.AssignValuesFromLocatorAttributes(innerObject);
                property.SetValue(source, updatedInnerObject);
            }

            // set the current object
            foreach (PropertyInfo property in currentTypeProperties)
            {
                object value = GetParameterValueFromProperty(property, source);

                property.SetValue(source, value);
            }

            return source;
        }

        /// <summary>
        /// Resolves the public property by name and defers to the PropertyInfo overload.
        /// </summary>
        private object GetParameterValueFromProperty(string propertyName, object source)
        {
            PropertyInfo prop = source.GetType().GetProperty(propertyName);
            return GetParameterValueFromProperty(prop, source);
        }

        /// <summary>
        /// Sources are tried in the order connection string, app setting, XPath, then Web Deploy
        /// parameter, and the first non-null result wins. An empty string counts as found. For
        /// example, an appSettings entry with value="" stops the search before the Web Deploy
        /// lookup.
        /// </summary>
        private object GetParameterValueFromProperty(PropertyInfo property, object source)
        {
            Type propertyType = property.PropertyType;
            Object[] attributes = property.GetCustomAttributes(true);
            WebConfigProperty webConfigAttribute =
                attributes.FirstOrDefault(a => a.GetType() == typeof(WebConfigProperty)) as WebConfigProperty;
            AppSetting appSettingAttribute =
                attributes.FirstOrDefault(a => a.GetType() == typeof(AppSetting)) as AppSetting;
            ConnectionString connectionStringAttribute =
                attributes.FirstOrDefault(a => a.GetType() == typeof(ConnectionString)) as ConnectionString;
            WebDeployParameter parameterAttribute =
                attributes.FirstOrDefault(a => a.GetType() == typeof(WebDeployParameter)) as WebDeployParameter;

            // get the current value of the property
            object value = property.GetValue(source);
            // get the value (as string) from the various sources
            string valueAsString = null;
            bool valueSet = false;

            if (connectionStringAttribute != null)
            {
                valueAsString = GetWebConfigConnectionString(connectionStringAttribute.Name);
                valueSet = valueAsString != null;
            }

            if (!valueSet && appSettingAttribute != null)
            {
                valueAsString = GetWebConfigAppSetting(appSettingAttribute.Key);
                valueSet = valueAsString != null;
            }

            if (!valueSet && webConfigAttribute != null)
            {
                valueAsString = GetWebConfigValue(webConfigAttribute.XPath);
                valueSet = valueAsString != null;
            }

            if (!valueSet && parameterAttribute != null && _wdParametersDocument != null)
            {
                valueAsString = GetWDParameterValue(parameterAttribute.Names);
                valueSet = valueAsString != null;
            }

            // update the value to be assigned to the property
            if (propertyType == typeof(string))
            {
                value = valueAsString;
            }

            if (propertyType == typeof(int) && !string.IsNullOrEmpty(valueAsString))
            {
                // int.Parse uses the current culture and throws FormatException for text such as
                // "abc", or OverflowException when the number is out of range.
                value = int.Parse(valueAsString);
            }

            if (propertyType == typeof(bool) && !string.IsNullOrEmpty(valueAsString))
            {
                // The comparison ignores case, so "True" gives true, while "1" or "yes" gives
                // false.
                value = valueAsString.ToLowerInvariant() == "true";
            }

            return value;
        }

        #region WebConfig

        private XmlDocument GetWebConfigDocument()
        {
            string path = GetWebConfigPath();
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        private string GetWebConfigPath()
        {
            return _migrationOptions.WebConfigPath;
        }

        #endregion
        #region Web Deploy Parameters

        /// <summary>
        /// A missing file yields null, which turns off both Web Deploy reads and writes for this
        /// provider.
        /// </summary>
        private XmlDocument GetWDParametersDocument()
        {
            if (!File.Exists(_migrationOptions.WdParametersPath))
            {
                return null;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(_migrationOptions.WdParametersPath);
            return doc;
        }

        #endregion
        #region Read and write values

        /// <summary>
        /// Binds only the nlog and xsi prefixes, so any other prefix in an XPath from an attribute
        /// or a Web Deploy match throws XPathException. The XPath should select an attribute or
        /// text node. XmlElement.Value is null, so an XPath that selects an element reads as not
        /// found.
        /// </summary>
        private string GetWebConfigValue(string xpath)
        {
            XmlNamespaceManager manager = new XmlNamespaceManager(_webConfigDocument.NameTable);
            manager.AddNamespace("nlog", "http://www.nlog-project.org/schemas/NLog.xsd");
            manager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            XmlNode targetNode = _webConfigDocument.SelectSingleNode(xpath, manager);

            if (targetNode == null)
            {
                return null;
            }

            return targetNode.Value;
        }

        /// <summary>
        /// XPaths that match nothing are skipped. No nodes are created, so a missing appSettings
        /// key is not added. The document is saved once after all pairs, even when nothing matched.
        /// </summary>
        private void SetWebConfigValues(IDictionary<string, string> values)
        {
            XmlNamespaceManager manager = new XmlNamespaceManager(_webConfigDocument.NameTable);
            manager.AddNamespace("nlog", "http://www.nlog-project.org/schemas/NLog.xsd");
            manager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

            foreach (KeyValuePair<string, string> pair in values) {
                string xpath = pair.Key;
                string value = pair.Value;
                XmlNode targetNode = _webConfigDocument.SelectSingleNode(xpath, manager);

                if (targetNode != null)
                {
                    // The target must be a node that holds a value, such as an attribute;
                    // assigning Value on an element throws InvalidOperationException.
                    targetNode.Value = value;
                }
            }

            string path = GetWebConfigPath();
            _webConfigDocument.Save(path);
        }

        /// <summary>
        /// Each single write saves the whole file, so writing five properties saves web.config five
        /// times.
        /// </summary>
        private void SetWebConfigValue(string xpath, string value)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add(xpath, value);
            SetWebConfigValues(values);
        }

        private string GetWebConfigAppSetting(string key)
        {
            // The key is placed inside single quotes without escaping, so it must not contain a
            // quote. For example, "NuGet.Packages.Path" gives
            // //configuration/appSettings/add[@key='NuGet.Packages.Path']/@value.
            string xpath = string.Format("//configuration/appSettings/add[@key='{0}']/@value", key);
            return GetWebConfigValue(xpath);
        }

        private void SetWebConfigAppSetting(string key, string value)
        {
            string xpath = string.Format("//configuration/appSettings/add[@key='{0}']/@value", key);
            SetWebConfigValue(xpath, value);
        }

        private string GetWebConfigConnectionString(string name)
        {
            // Reads the connectionString attribute of the add element whose name matches; the same
            // quoting rule as for app settings applies.
            string xpath = string.Format("//configuration/connectionStrings/add[@name='{0}']/@connectionString", name);
            return GetWebConfigValue(xpath);
        }

        private void SetWebConfigConnectionString(string name, string connectionString)
        {
            string xpath = string.Format("//configuration/connectionStrings/add[@name='{0}']/@connectionString", name);
            SetWebConfigValue(xpath, connectionString);
        }

        /// <summary>
        /// Looks at parameterEntry elements of kind XmlFile whose scope text equals the given
        /// pattern literally; XPath does not treat it as a regex. Names are tried in order, and the
        /// first entry of the first matching name decides. The result is the web.config value at
        /// the entry's match XPath, or the parameter's defaultValue when that value is missing or
        /// empty. Null is returned only when no name has an entry, and a missing defaultValue gives
        /// "".
        /// </summary>
        private string GetWDParameterValue(IEnumerable<string> parameterNames)
        {
            XmlNodeList entriesForWebConfig = _wdParametersDocument.SelectNodes("//parameters/parameter/parameterEntry[@kind='XmlFile' and @scope='obj\\\\Release\\\\Package\\\\PackageTmp\\\\Web\\.config$']");

            foreach (string parameterName in parameterNames)
            {
                foreach (XmlElement parameterEntry in entriesForWebConfig)
                {
                    // The XPath shape guarantees that the parent is the parameter element that
                    // holds the name and defaultValue.
                    XmlElement parameter = parameterEntry.ParentNode as XmlElement;
                    string currentParameterName = parameter.GetAttribute("name");

                    if (currentParameterName == parameterName)
                    {
                        string match = parameterEntry.GetAttribute("match");
                        string defaultValue = parameter.GetAttribute("defaultValue");
                        string value = GetWebConfigValue(match);
                        return string.IsNullOrEmpty(value) ? defaultValue : value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A parameter can have several entries, and each one's match XPath receives the value; a
        /// null or empty value writes the defaultValue instead. Two entries with the same match
        /// would make Dictionary.Add throw ArgumentException.
        /// </summary>
        private void SetWDParameterValue(string name, string value)
        {
            XmlNodeList entriesForWebConfig = _wdParametersDocument.SelectNodes("//parameters/parameter/parameterEntry[@kind='XmlFile' and @scope='obj\\\\Release\\\\Package\\\\PackageTmp\\\\Web\\.config$']");
            Dictionary<string, string> values = new Dictionary<string, string>();

            foreach (XmlElement parameterEntry in entriesForWebConfig)
            {
                XmlElement parameter = parameterEntry.ParentNode as XmlElement;
                string currentName = parameter.GetAttribute("name");

                if (currentName == name)
                {
                    string match = parameterEntry.GetAttribute("match");
                    string defaultValue = parameter.GetAttribute("defaultValue");
                    values.Add(match, string.IsNullOrEmpty(value) ? defaultValue : value);
                }
            }

            // All matched locations are saved in a single write; when the name matches nothing,
            // the document is still saved.
            SetWebConfigValues(values);
        }

        #endregion

        #endregion
    }
}
