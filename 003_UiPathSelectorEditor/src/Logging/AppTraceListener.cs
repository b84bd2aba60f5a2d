/*
 * Forwards System.Diagnostics trace output to a Catel logger created for this class. Plain Write
 * and WriteLine calls are always logged at Debug level. TraceData and TraceEvent go through
 * LogObject, which picks the Catel level from the trace event type.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.SelectorEditor.Logging
{
    /// <summary>
    /// The raw trace listener.
    /// </summary>
    public class AppTraceListener : TraceListener
    {
        private Catel.Logging.ILog _studioLogger = Catel.Logging.LogManager.GetCurrentClassLogger();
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
        /// Maps Error, Information, Verbose and Warning to Catel's Error, Info, Debug and Warning.
        /// The switch has no default, so any other event type, such as Critical, Start or Stop, is
        /// not logged at all.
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
