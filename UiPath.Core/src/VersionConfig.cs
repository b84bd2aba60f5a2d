using System;
using System.IO;
using System.Reflection;

namespace UiPath.Core
{
    /// <summary>
    /// The server's version and build date, from the core assembly.
    /// </summary>
    public static class VersionConfig
    {
        public static string ProductVersion => typeof(VersionConfig).Assembly.GetName().Version.ToString();

        public static DateTime BuildDate => File.GetLastWriteTimeUtc(typeof(VersionConfig).Assembly.Location);
    }
}
