using System;
using Newtonsoft.Json.Linq;
using UiPath.Shared;

namespace UiPath.Models
{
    /// <summary>
    /// A log record the service sends to a client: the JSON record JsonLogProcessor builds, or a
    /// plain text.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(DateTime timestamp, string message, LogLevel level)
        {
            Timestamp = timestamp;
            ShortMessage = message;
            FormattedMessage = message;
            Level = level;
        }

        public LogEventArgs(string logMessage) : this(DateTime.Now, logMessage, LogLevel.Info)
        {
            try
            {
                var record = JObject.Parse(logMessage);
                ShortMessage = record.Value<string>(SharedResources.MessageKey) ?? record[SharedResources.MessageKey]?.ToString(Newtonsoft.Json.Formatting.None);
                Timestamp = record.Value<DateTime?>(SharedResources.TimeStampKey) ?? Timestamp;
                Level = FromRecordLevel(record.Value<string>(SharedResources.LevelKey));
            }
            catch (Exception)
            {
                // not a JSON record: the text is the message
            }
        }

        public DateTime Timestamp { get; }
        public string ShortMessage { get; }
        public string FormattedMessage { get; }
        public LogLevel Level { get; }

        /// <summary>
        /// The record holds the TraceEventType name ("Fatal" for Critical).
        /// </summary>
        private static LogLevel FromRecordLevel(string level)
        {
            switch (level)
            {
                case "Fatal": case "Critical": return LogLevel.Fatal;
                case "Error": return LogLevel.Error;
                case "Warning": return LogLevel.Warn;
                case "Information": return LogLevel.Info;
                default: return LogLevel.Trace;
            }
        }
    }
}
