using System.IO;
using System.Reflection;

namespace UiPath.Core.Resources
{
    public static class ResourceUtils
    {
        /// <summary>
        /// The text of an embedded resource, or null when the assembly has no resource of that name.
        /// </summary>
        public static string GetTextEmbeddedResource(string resourceName, Assembly assembly)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
    }
}
