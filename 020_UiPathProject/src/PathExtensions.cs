using System;
using System.IO;

namespace UiPath.Project
{
    /// <summary>
    /// Path comparisons of the project and source-control code: full paths, case-insensitive,
    /// trailing separators ignored.
    /// </summary>
    public static class PathExtensions
    {
        private static string Normalize(string path) =>
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static bool IsPathEqual(this string path, string other) =>
            path != null && other != null && string.Equals(Normalize(path), Normalize(other), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when <paramref name="path"/> lies under <paramref name="basePath"/> (not the same path).
        /// </summary>
        public static bool IsPathBaseOf(this string basePath, string path) =>
            basePath != null && path != null &&
            Normalize(path).StartsWith(Normalize(basePath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
