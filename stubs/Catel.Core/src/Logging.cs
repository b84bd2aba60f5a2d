// Stands in for Catel.Core's logging and type cache (Catel is not served for net48): log
// listeners write to a file; the type cache only keeps the assembly filters it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Catel.Logging
{
    /// <summary>Every logger's messages are raised through LogMessage.</summary>
    public static class LogManager
    {
        public static bool IgnoreCatelLogging { get; set; }

        public static event EventHandler<LogMessageEventArgs> LogMessage;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ILog GetCurrentClassLogger() =>
            new Log(new System.Diagnostics.StackFrame(1).GetMethod()?.DeclaringType?.FullName);

        private class Log : ILog
        {
            private readonly string _name;
            public Log(string name) => _name = name;
            private void Write(LogEvent logEvent, string message) => LogMessage?.Invoke(this, new LogMessageEventArgs(_name, logEvent, message));
            public void Debug(string message) => Write(LogEvent.Debug, message);
            public void Info(string message) => Write(LogEvent.Info, message);
            public void Warning(string message) => Write(LogEvent.Warning, message);
            public void Error(string message) => Write(LogEvent.Error, message);
        }
    }

    public class FileLogListener
    {
        private string _filePath;

        /// <summary>The file written to; set through DetermineFilePath.</summary>
        public string FilePath
        {
            get => _filePath;
            set => _filePath = DetermineFilePath(value);
        }

        protected virtual string DetermineFilePath(string filePath) => filePath;

        public void Write(string message) => File.AppendAllText(FilePath, message + Environment.NewLine);
    }
}

namespace Catel.Reflection
{
    public static class TypeCache
    {
        public static List<Func<Assembly, bool>> ShouldIgnoreAssemblyEvaluators { get; } = new List<Func<Assembly, bool>>();
    }
}

namespace Catel.Logging
{
    public enum LogEvent { Debug, Info, Warning, Error }

    public class LogMessageEventArgs : EventArgs
    {
        public LogMessageEventArgs(string logger, LogEvent logEvent, string message)
        {
            Logger = logger;
            LogEvent = logEvent;
            Message = message;
        }

        public string Logger { get; }
        public LogEvent LogEvent { get; }
        public string Message { get; }
    }

    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }
}
