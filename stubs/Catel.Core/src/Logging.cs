// Stands in for Catel.Core's logging and type cache (Catel is not served for net48): log
// listeners write to a file; the type cache only keeps the assembly filters it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

        /// <summary>
        /// This logger's TargetType is always null, and its messages only raise
        /// LogManager.LogMessage without reaching the listeners added through AddListener; a Catel
        /// logger from GetCurrentClassLogger carries the calling class's type and writes to those
        /// listeners.
        /// </summary>
        private class Log : ILog
        {
            private readonly string _name;
            public Log(string name) => _name = name;
            private void Write(LogEvent logEvent, string message) => LogMessage?.Invoke(this, new LogMessageEventArgs(_name, logEvent, message));
            public void Debug(string message) => Write(LogEvent.Debug, message);
            public void Info(string message) => Write(LogEvent.Info, message);
            public void Warning(string message) => Write(LogEvent.Warning, message);
            public void Error(string message) => Write(LogEvent.Error, message);
            public Type TargetType => null;
            public object Tag { get; set; }
        }

        private static readonly List<ILogListener> Listeners = new List<ILogListener>();

        public static void AddListener(ILogListener listener)
        {
            lock (Listeners) Listeners.Add(listener);
        }

        public static void RemoveListener(ILogListener listener)
        {
            lock (Listeners) Listeners.Remove(listener);
        }

        public static IEnumerable<ILogListener> GetListeners()
        {
            lock (Listeners) return Listeners.ToArray();
        }
    }

    /// <summary>
    /// Unlike Catel's FileLogListener, this class does not derive from LogListenerBase, so it
    /// cannot be added to LogManager, and Write appends each message to the file at once.
    /// </summary>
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
    public static class AssemblyExtensions
    {
        public static string Title(this Assembly assembly) =>
            assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? assembly.GetName().Name;

        public static string Copyright(this Assembly assembly) =>
            assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
    }

    public static class AssemblyHelper
    {
        /// <summary>The program's assembly; under a test host (no entry assembly), the calling one.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Assembly GetEntryAssembly() => Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
    }

    public static class TypeCache
    {
        public static List<Func<Assembly, bool>> ShouldIgnoreAssemblyEvaluators { get; } = new List<Func<Assembly, bool>>();

        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        /// <summary>Registers the types of the loaded assemblies (or of one) that no evaluator ignores.</summary>
        public static void InitializeTypes(Assembly assembly = null, bool forceFullInitialization = false)
        {
            foreach (var candidate in assembly != null ? new[] { assembly } : AppDomain.CurrentDomain.GetAssemblies())
            {
                if (candidate.IsDynamic || ShouldIgnoreAssemblyEvaluators.Exists(ignore => ignore(candidate)))
                    continue;
                Type[] types;
                try { types = candidate.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                lock (Types)
                    foreach (var type in types)
                        if (type?.FullName != null)
                            Types[type.FullName] = type;
            }
        }

        public static Type GetType(string fullName)
        {
            lock (Types) return Types.TryGetValue(fullName, out var type) ? type : null;
        }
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

        public LogMessageEventArgs(ILog log, string message, LogEvent logEvent, object extraData, LogData logData, DateTime time)
            : this(log?.TargetType?.FullName, logEvent, message)
        {
            Log = log;
            ExtraData = extraData;
            LogData = logData;
            Time = time;
        }

        public string Logger { get; }
        public LogEvent LogEvent { get; }
        public string Message { get; }
        public ILog Log { get; }
        public object ExtraData { get; }
        public LogData LogData { get; }
        public DateTime Time { get; } = DateTime.Now;
    }

    public class LogData : Dictionary<string, object>
    {
    }

    /// <summary>A logger for a type; its messages reach the listeners LogManager holds.</summary>
    public class Log : ILog
    {
        public Log(Type targetType) => TargetType = targetType;

        public Type TargetType { get; }
        public object Tag { get; set; }

        private void Write(LogEvent logEvent, string message)
        {
            foreach (var listener in LogManager.GetListeners().OfType<LogListenerBase>())
                listener.RaiseLogMessage(this, message, logEvent, null, null, DateTime.Now);
        }

        public void Debug(string message) => Write(LogEvent.Debug, message);
        public void Info(string message) => Write(LogEvent.Info, message);
        public void Warning(string message) => Write(LogEvent.Warning, message);
        public void Error(string message) => Write(LogEvent.Error, message);
    }

    public interface ILogListener
    {
        bool IgnoreCatelLogging { get; set; }
        event EventHandler<LogMessageEventArgs> LogMessage;
    }

    /// <summary>A listener raising LogMessage for each message it does not ignore.</summary>
    public abstract class LogListenerBase : ILogListener
    {
        protected LogListenerBase(bool resolvePublicStatics = false)
        {
        }

        /// <summary>
        /// The flag is stored but never checked here; in Catel it keeps messages from Catel's own
        /// loggers away from the listener.
        /// </summary>
        public bool IgnoreCatelLogging { get; set; }

        public event EventHandler<LogMessageEventArgs> LogMessage;

        protected virtual bool ShouldIgnoreLogMessage(ILog log, string message, LogEvent logEvent, object extraData, LogData logData, DateTime time) => false;

        public void RaiseLogMessage(ILog log, string message, LogEvent logEvent, object extraData, LogData logData, DateTime time)
        {
            if (ShouldIgnoreLogMessage(log, message, logEvent, extraData, logData, time))
                return;
            var e = new LogMessageEventArgs(log, message, logEvent, extraData, logData, time);
            Write(e);
            LogMessage?.Invoke(this, e);
        }

        protected virtual void Write(LogMessageEventArgs e)
        {
        }
    }

    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        Type TargetType { get; }
        object Tag { get; set; }
    }
}
