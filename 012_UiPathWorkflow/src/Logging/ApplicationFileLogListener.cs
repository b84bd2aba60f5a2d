/*
 * Writes Catel file log output to a path whose environment variables, such as %APPDATA%, are
 * expanded first.
 */
using Catel.Logging;
using System;

namespace UiPath.Workflow.Logging
{
    public class ApplicationFileLogListener : FileLogListener
    {
        protected override string DetermineFilePath(string filePath)
        {
            return Environment.ExpandEnvironmentVariables(filePath);
        }
    }
}
