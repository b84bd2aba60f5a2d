/*
 * Adapts the Splat ILogger interface to System.Diagnostics.Trace. Every overload funnels into
 * Write(string, LogLevel), which drops messages below Level and picks the Trace method by level.
 */
using System.Diagnostics;
using System.Windows.Threading;
using Splat;

namespace UiPath.Workflow.Logging
{
    internal class InstallerLogger : ILogger
    {
        public LogLevel Level { get; set; }

        /// <summary>
        /// The exception is appended after a space; the Type argument in the other overloads is
        /// ignored.
        /// </summary>
        public void Write(System.Exception exception, string message, LogLevel logLevel) => Write(message + " " + exception, logLevel);

        public void Write(string message, System.Type type, LogLevel logLevel) => Write(message, logLevel);

        public void Write(System.Exception exception, string message, System.Type type, LogLevel logLevel) => Write(message + " " + exception, logLevel);

        public void Write(string message, LogLevel logLevel)
        {
            // Level is a minimum: with Level set to Warn, Debug and Info are dropped while Warn,
            // Error and Fatal pass.
            if (logLevel < Level)
            {
                return;
            }

            switch (logLevel)
            {
                case LogLevel.Debug:
                    Trace.WriteLine(message);
                    break;
                case LogLevel.Info:
                    Trace.TraceInformation(message);
                    break;
                case LogLevel.Warn:
                    Trace.TraceWarning(message);
                    break;
                case LogLevel.Error:
                    Trace.TraceError(message);
                    break;
                // Fatal goes through Trace.Fail, so listeners receive it as a failure rather than
                // an error; levels outside these cases are written nowhere.
                case LogLevel.Fatal:
                    Trace.Fail(message);
                    break;
            }
        }
    }
}
