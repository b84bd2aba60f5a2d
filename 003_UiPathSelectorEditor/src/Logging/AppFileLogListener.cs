using Catel.Logging;
using System.Diagnostics.CodeAnalysis;
using static System.Environment;

namespace UiPath.SelectorEditor.Logging
{
    /// <summary>
    /// The file log listener.
    /// </summary>
    public class AppFileLogListener : FileLogListener
    {
        #region Methods

        /// <summary>
        /// Determines the path to the file and generates the file path automatically if needed.
        /// </summary>
        /// <param name="filePath">The filePath.</param>
        /// <returns>The path to use.</returns>
        protected override string DetermineFilePath(string filePath)
        {
            // Expands %NAME% variables, for example "%TEMP%\app.log" becomes the full temp path.
            // Unknown variables stay as written. The base class is not called, so its own path
            // generation is skipped.
            return ExpandEnvironmentVariables(filePath);
        }

        #endregion
    }
}
