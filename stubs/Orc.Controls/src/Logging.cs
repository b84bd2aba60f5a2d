// Stands in for Orc.Controls (not served): the log viewer's entries and its listener, which keeps
// every entry it is given.
using System;
using System.Collections.Generic;
using Catel.Logging;
using Orc.Controls.Logging;

namespace Orc.Controls.Logging
{
    public class LogEntry
    {
        public LogEntry(LogMessageEventArgs e)
        {
            Log = e.Log;
            Message = e.Message;
            LogEvent = e.LogEvent;
            ExtraData = e.ExtraData;
            Data = e.LogData;
            Time = e.Time;
        }

        public ILog Log { get; }
        public string Message { get; }
        public LogEvent LogEvent { get; }
        public object ExtraData { get; }
        public LogData Data { get; }
        public DateTime Time { get; }
    }

    public class LogViewerLogListener : LogListenerBase
    {
        private readonly List<LogEntry> _entries = new List<LogEntry>();

        protected override void Write(LogMessageEventArgs e)
        {
            lock (_entries) _entries.Add(new LogEntry(e));
        }

        public IEnumerable<LogEntry> GetLogEntries()
        {
            lock (_entries) return _entries.ToArray();
        }
    }
}

namespace Orc.Controls
{
    public class LogEntryDoubleClickEventArgs : EventArgs
    {
        public LogEntryDoubleClickEventArgs(LogEntry logEntry) => LogEntry = logEntry;

        public LogEntry LogEntry { get; }
    }
}
