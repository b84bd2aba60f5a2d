// Stands in for the Exceptionless client (not served): nothing is sent anywhere; settings read
// back the defaults given.
using System.Collections.Generic;

namespace Exceptionless
{
    public class ExceptionlessClient
    {
        public static ExceptionlessClient Default { get; } = new ExceptionlessClient();

        public ExceptionlessConfiguration Configuration { get; } = new ExceptionlessConfiguration();

        public void Startup(string apiKey = null) => Configuration.ApiKey = apiKey;

        public EventBuilder CreateFeatureUsage(string feature) => new EventBuilder(feature);

        public void SubmitFeatureUsage(string feature) => CreateFeatureUsage(feature).Submit();
    }

    public class ExceptionlessConfiguration
    {
        public string ApiKey { get; set; }
        public bool SessionsEnabled { get; private set; }
        public SettingsDictionary Settings { get; } = new SettingsDictionary();
        public void UseSessions(bool sendHeartbeats = true) => SessionsEnabled = true;
    }

    public class SettingsDictionary : Dictionary<string, string>
    {
        public bool GetBoolean(string name, bool defaultValue = false) =>
            TryGetValue(name, out var value) && bool.TryParse(value, out var result) ? result : defaultValue;
    }

    public class EventBuilder
    {
        public EventBuilder(string feature) => Feature = feature;
        public string Feature { get; }
        /// <summary>
        /// AddObject and SetProperty ignore their arguments here, and Submit sends nothing; the
        /// real builder attaches the data and queues the event for the server.
        /// </summary>
        public EventBuilder AddObject(object data, string name = null) => this;
        public EventBuilder SetProperty(string name, object value) => this;
        public void Submit()
        {
        }
    }
}
