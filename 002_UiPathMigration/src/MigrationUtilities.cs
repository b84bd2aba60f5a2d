/*
 * Helpers with no state for migration code. They grant directory permissions, resolve app-relative
 * paths, detect web URLs, run XPath with NLog namespace prefixes, and add or update assembly
 * binding redirects in a Web.config. Methods that take a file path load the file themselves.
 * SetAssemblyBinding saves back to the same file.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Web.XmlTransform;

namespace UiPath.Migration
{
	public class MigrationUtilities
	{
		public void GrantDirectoryRights(string directory, string username, FileSystemRights rights = FileSystemRights.FullControl)
		{
			if (directory.StartsWith("\\\\")) // don't grant rights to network shares
			{
				return;
			}

			// Container and object inheritance with PropagationFlags.None applies the rule to the
			// directory and everything below it. AddAccessRule merges it with the existing rules
			// instead of replacing them.
			var inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
			var propagationFlags = PropagationFlags.None;
			var acctype = AccessControlType.Allow;
			var rule = new FileSystemAccessRule(new System.Security.Principal.NTAccount(username), rights, inheritanceFlags, propagationFlags, acctype);
			var security = Directory.GetAccessControl(directory);
			security.AddAccessRule(rule);
			Directory.SetAccessControl(directory, security);
		}

		public string GetAbsolutePath(string path, string root)
		{
			if (string.IsNullOrEmpty(path))
			{
				return path;
			}

			var isNetworkShared = path.StartsWith("\\\\");
			var isRooted = Path.IsPathRooted(path);

			if (isNetworkShared || isRooted)
			{
				return path;
			}

			// Every "~/" or "~\" is removed, not only a leading one. For example,
			// "~/App_Data/Logs" with root "C:\site" becomes "C:\site\App_Data\Logs" once
			// GetFullPath normalizes the separators.
			var replacedPath = Regex.Replace(path, "~/|~\\\\", "");
			return Path.GetFullPath(Path.Combine(root, replacedPath));
		}

		public bool IsWebUrl(string url)
		{
			return Regex.IsMatch(url, "^(http|https)://");
		}

		public XmlNodeList SelectXml(string documentPath, string xpath)
		{
			var xmlDocument = new XmlDocument();
			xmlDocument.Load(documentPath);

			return SelectXml(xmlDocument, xpath);
		}

		public XmlNodeList SelectXml(XmlDocument document, string xpath)
		{
			// These prefixes let an XPath reach NLog elements, e.g. "//nlog:target". Other
			// namespaces need local-name(), as SetAssemblyBinding uses.
			var namespaceManager = new XmlNamespaceManager(document.NameTable);
			namespaceManager.AddNamespace("nlog", "http://www.nlog-project.org/schemas/NLog.xsd");
			namespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

			return document.SelectNodes(xpath, namespaceManager);
		}

		public void SetAssemblyBinding(string webConfigPath, string name, string publicKeyToken, string oldVersion, string newVersion, string culture = null)
		{
			var xmlDocument = new XmlDocument();
			xmlDocument.Load(webConfigPath);

			// local-name() ignores the asm.v1 namespace of binding elements. Only the first
			// assemblyIdentity with this name is used.
			var existingBinding = xmlDocument.SelectSingleNode(string.Format("/configuration/runtime/*[local-name()='assemblyBinding']/*[local-name()='dependentAssembly']/*[local-name()='assemblyIdentity'][@name='{0}']", name)) as XmlElement;

			if (existingBinding == null)
			{
				// New elements use the asm.v1 namespace and are appended to the first
				// assemblyBinding. That element and /configuration/runtime must already exist.
				var dependentAssembly = xmlDocument.CreateElement("dependentAssembly", "urn:schemas-microsoft-com:asm.v1");
				var bindingRedirect = xmlDocument.CreateElement("bindingRedirect", "urn:schemas-microsoft-com:asm.v1");
				bindingRedirect.SetAttribute("oldVersion", oldVersion);
				bindingRedirect.SetAttribute("newVersion", newVersion);
				existingBinding = xmlDocument.CreateElement("assemblyIdentity", "urn:schemas-microsoft-com:asm.v1");
				existingBinding.SetAttribute("name", name);
				existingBinding.SetAttribute("publicKeyToken", publicKeyToken);
				dependentAssembly.AppendChild(existingBinding);
				dependentAssembly.AppendChild(bindingRedirect);

				xmlDocument.SelectSingleNode("/configuration").SelectSingleNode("runtime").SelectSingleNode("*[local-name()='assemblyBinding']").AppendChild(dependentAssembly);
			}
			else
			{
				// An existing entry gets new versions on its sibling bindingRedirect, which must
				// exist. Its publicKeyToken stays as it was.
				var bindingRedirect = existingBinding.ParentNode.SelectSingleNode("*[local-name()='bindingRedirect']") as XmlElement;
				bindingRedirect.SetAttribute("oldVersion", oldVersion);
				bindingRedirect.SetAttribute("newVersion", newVersion);
			}

			// A null or empty culture leaves any existing culture attribute as it is.
			if (!string.IsNullOrEmpty(culture))
			{
				existingBinding.SetAttribute("culture", culture);
			}

			xmlDocument.Save(webConfigPath);
		}
	}
}
