using System.IO;
using System.Linq;

namespace UiPath.Core.Extensions
{
    public static class FileNameExtensions
    {
        /// <summary>
        /// The name without the characters a file name or a Content-Disposition header cannot hold
        /// ("a/b:c.csv" gives "abc.csv").
        /// </summary>
        public static string SanitizeFileName(this string fileName)
            => new string(fileName.Where(c => !Path.GetInvalidFileNameChars().Contains(c) && c != '"' && c != '\\' && c != ':' && c != '*' && c != '?' && c != '<' && c != '>' && c != '|' && !char.IsControl(c)).ToArray());
    }
}
