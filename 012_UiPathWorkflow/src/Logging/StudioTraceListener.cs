/*
 * Trace listener that forwards System.Diagnostics trace output to this class's Catel logger. Plain
 * writes go in at debug level, and trace events and data at the level that matches their event
 * type.
 */
using System.Diagnostics;
using Catel.Logging;

namespace UiPath.Workflow.Logging
{
    public class StudioTraceListener : TraceListener
    {
        private ILog _studioLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Write and WriteLine both log the message as its own debug entry.
        /// </summary>
        public override void Write(string message)
        {
            _studioLogger.Debug(message);
        }

        public override void WriteLine(string message)
        {
            _studioLogger.Debug(message);
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            LogObject(eventType, data);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            LogObject(eventType, message);
        }

        /// <summary>
        /// Only Error, Information, Verbose and Warning are forwarded; Critical and the activity
        /// events such as Start and Stop are dropped. When this listener is registered,
        /// Trace.TraceInformation, TraceWarning and TraceError calls reach it through TraceEvent.
        /// </summary>
        private void LogObject(TraceEventType eventType, object data)
        {
            switch (eventType)
            {
                case TraceEventType.Error:
                    _studioLogger.Error(data.ToString());
                    break;
                case TraceEventType.Information:
                    _studioLogger.Info(data.ToString());
                    break;
                case TraceEventType.Verbose:
                    _studioLogger.Debug(data.ToString());
                    break;
                case TraceEventType.Warning:
                    _studioLogger.Warning(data.ToString());
                    break;
            }
        }
    }
}
