using System;
using Newtonsoft.Json;

namespace UiPath.Service.Orchestrator.Core
{
    // ReSharper disable once ClassNeverInstantiated.Global
    // must be public for JSON deserialization
    public class LogData
    {
        public LogData(string msg, Guid robotKey)
        {
            Message = msg;
            RobotKey = robotKey;
        }
        
        [JsonConstructor]
        protected LogData()
        {
        }

        [JsonProperty]
        public string Message { get; protected set; }

        // ReSharper disable once UnusedAutoPropertyAccessor.Global 
        // must be public for JSON deserialization
        [JsonProperty]
        public Guid RobotKey { get; protected set; }
    }
}
