/*
 * Turns trace output into JSON log objects. JsonFormatterTraceListener receives trace and write
 * calls, drops null data and events its Filter rejects, and passes the rest to JsonLogProcessor.
 * JsonLogProcessor builds a JObject with message, level, log type, local time stamp and a new
 * fingerprint GUID, then merges in pairs from each registered provider. JsonLogFormatter turns
 * that object into the returned string, and SetTraceFilter replaces the Filter according to a
 * LogLevel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using UiPath.Shared;

namespace UiPath.Models.Logging
{
    public class JsonLogProcessor
    {
        public JObject ProcessLog(object logEntry, TraceEventType traceType, string source)
        {
            var messageObj = new JObject();

            // NOTE: activity logs + all string messages must be sent as is, other messages need to be serialized with JsonNET
            var finalEntry = logEntry;
            // Non-string entries go through JObject.FromObject, which throws if the value does not
            // serialize to a JSON object, such as an int or an array.
            if (!(logEntry is string))
                finalEntry = JObject.FromObject(logEntry);

            // Only these two sources are tagged User; any other, including the null source from
            // Write and WriteLine, gets Default.
            var isUserControlledLog = source == TraceSourceNames.WorkflowUser || source == TraceSourceNames.ConsoleOutput;

            messageObj.Add(new JProperty(SharedResources.MessageKey, finalEntry));
            // Critical is written as Fatal; any other event type keeps its enum name, so Warning
            // becomes "Warning".
            messageObj.Add(new JProperty(SharedResources.LevelKey, traceType == TraceEventType.Critical ? "Fatal" : traceType.ToString()));
            messageObj.Add(new JProperty(SharedResources.LogTypeKey, isUserControlledLog ? "User" : "Default"));
            messageObj.Add(new JProperty(SharedResources.TimeStampKey, DateTime.Now));
            messageObj.Add(new JProperty(SharedResources.FingerprintKey, Guid.NewGuid()));

            // The indexer assigns rather than adds, so a later provider overwrites an earlier
            // one's key, and a provider key such as "message" replaces the built-in field.
            foreach (var provider in ExtraInformationProviders)
            {
                foreach(var keyValuePair in provider.GetExtraInformation())
                {
                    // A value that fails to serialize is replaced by an empty string; exceptions
                    // from GetExtraInformation itself are not caught here.
                    try
                    {
                        messageObj[keyValuePair.Key] = JToken.FromObject(keyValuePair.Value);
                    }
                    catch
                    {
                        messageObj[keyValuePair.Key] = string.Empty; // Add an empty string value, so that the grid UI doesn't become off-synch
                    }

                }
            }
            
            return messageObj;
        }

        public IList<IExtraInformationProvider> ExtraInformationProviders { get; private set; } = new List<IExtraInformationProvider>();
    }

    public class JsonFormatterTraceListener : TraceListener
    {
        protected JsonLogProcessor LogProcessor { get; private set; } = new JsonLogProcessor();
        private readonly JsonLogFormatter _logFormatter = new JsonLogFormatter();

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            ProcessLogMessage(eventCache, source, eventType, data);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            ProcessLogMessage(eventCache, source, eventType, message);
        }

        public override void Write(string message)
        {
            TraceEvent(new TraceEventCache(), null, TraceEventType.Verbose, 0, message);
        }

        /// <summary>
        /// Write and WriteLine both log as Verbose with no source; an Information filter masks out
        /// the Verbose bit, so with the default mapping from SetTraceFilter these lines are
        /// dropped.
        /// </summary>
        public override void WriteLine(string message)
        {
            TraceEvent(new TraceEventCache(), null, TraceEventType.Verbose, 0, message);
        }

        public void WriteLineWithSource(string message, string source)
        {
            TraceEvent(new TraceEventCache(), source, TraceEventType.Verbose, 0, message);
        }

        protected virtual string ProcessLogMessage(TraceEventCache cache, string source, TraceEventType eventType, object data)
        {
            // Null data returns an empty string before the filter or processor runs.
            if (data == null)
                return string.Empty;

            if (Filter != null && Filter.ShouldTrace(cache, source, eventType, 0, null, null, data, null) == false)
                return string.Empty;

            return _logFormatter.Format(LogProcessor.ProcessLog(data, eventType, source));
        }

        /// <summary>
        /// Verbose and Trace map to Verbose; Warning, Error, Critical and Off map directly; every
        /// other level, including Information, Info, Warn and Fatal, falls to Information.
        /// </summary>
        public void SetTraceFilter(Models.LogLevel logLevel)
        {
            switch (logLevel)
            {
                case Models.LogLevel.Verbose:
                case Models.LogLevel.Trace:
                    Filter = new EventTypeFilter(SourceLevels.Verbose);
                    break;
                case Models.LogLevel.Warning:
                    Filter = new EventTypeFilter(SourceLevels.Warning);
                    break;
                case Models.LogLevel.Error:
                    Filter = new EventTypeFilter(SourceLevels.Error);
                    break;
                case Models.LogLevel.Critical:
                    Filter = new EventTypeFilter(SourceLevels.Critical);
                    break;
                case Models.LogLevel.Off:
                    Filter = new EventTypeFilter(SourceLevels.Off);
                    break;
                default:
                    Filter = new EventTypeFilter(SourceLevels.Information);
                    break;
            }
        }
    }

}
