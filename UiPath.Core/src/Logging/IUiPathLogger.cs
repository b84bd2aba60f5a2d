using System;
using Castle.Core.Logging;

namespace UiPath.Core.Logging
{
    /// <summary>
    /// The server's logger: its own messages, and the robots' log entries it stores.
    /// </summary>
    public interface IUiPathLogger : ILogger
    {
        /// <summary>
        /// Stores a robot's log entry with its context; the level is a LogLevel name (Info when
        /// none or unknown), the time now when none.
        /// </summary>
        void WriteLog(LogContextData context, string level, string message, DateTime? timeStamp);

        void Warn(Exception exception);

        void Error(Exception exception);
    }
}
