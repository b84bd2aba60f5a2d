/*
 * Catel log listener that forwards job log entries. WriteMessage finds the registered
 * OutputLogger, maps the entry's level to a Catel LogEvent and raises the message under a Log
 * whose target type is OutputLogger. ShouldIgnoreLogMessage lets only such messages through, so
 * other logging does not reach this listener.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using UiPath.Models;

namespace UiPath.Workflow.Logging
{
    public class OutputLogger : LogListenerBase
    {
        public OutputLogger()
            : base(resolvePublicStatics: true)
        {
        }

        /// <summary>
        /// Accepts only messages from a Log that targets OutputLogger, which in this file means the
        /// ones WriteMessage creates.
        /// </summary>
        protected override bool ShouldIgnoreLogMessage(ILog log, string message, LogEvent logEvent, object extraData, LogData logData, DateTime time)
        {
            return log == null || log.TargetType != typeof(OutputLogger);
        }

        public static void WriteMessage(LogEventArgs log)
        {
            try
            {
                // Without a registered OutputLogger, the message is silently dropped.
                OutputLogger listener = LogManager.GetListeners().OfType<OutputLogger>().FirstOrDefault();
                if (listener != null)
                {
                    LogEvent logLevel = LogEvent.Debug;
                    // Fatal and Error both become Error, and any level not listed becomes Debug.
                    switch (log.Level)
                    {
                        case LogLevel.Fatal:
                        case LogLevel.Error:
                            logLevel = LogEvent.Error;
                            break;
                        case LogLevel.Warn:
                            logLevel = LogEvent.Warning;
                            break;
                        case LogLevel.Info:
                            logLevel = LogEvent.Info;
                            break;
                        default:
                            logLevel = LogEvent.Debug;
                            break;
                    }

                    // The full formatted text travels as "Details" and is passed both as extra
                    // data and as log data, while the short message serves as both the message and
                    // the tag.
                    var logData = new LogData { { "Details", log.FormattedMessage } };

                    listener.RaiseLogMessage(new Log(typeof(OutputLogger)) { Tag = log.ShortMessage }, log.ShortMessage, logLevel, logData, logData, log.Timestamp);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.ToString());
            }
        }
    }
}
